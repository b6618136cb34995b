/*
 * Self-checks the command building, parsing and state reporting of WindowsStartup using literal
 * strings only, without touching the registry. Check counts each passing assertion and throws
 * InvalidOperationException named after the case on the first failure, so Run either returns the
 * pass total or stops at the failing case. Match drives Matches through its out flag, and State
 * drives the three result keys of Describe.
 */
using System;
using System.Collections.Generic;

/// <summary>Dependency-free contracts for the fixed current-user startup command.</summary>
internal static class WindowsStartupTests {
  /// <summary>
  /// Reset at the start of Run so that each run reports its own count.
  /// </summary>
  private static int Passed;

  private static void Check(bool value, string name) {
    if (!value) throw new InvalidOperationException(name);
    Passed++;
    Console.WriteLine("PASS " + name);
  }

  private static void Match(string home, string command, bool enabled,
      bool tray, string name) {
    bool trayEnabled;
    bool matched = WindowsStartup.Matches(home, command, out trayEnabled);
    // Both the match result and the tray flag must equal the expectations.
    Check(matched == enabled && trayEnabled == tray, name);
  }

  /// <summary>
  /// command is typed object so that non-string registry values can be passed, as the integer case
  /// does.
  /// </summary>
  private static void State(string home, object command, bool enabled,
      bool tray, bool elsewhere, string name) {
    Dictionary<string, object> result = WindowsStartup.Describe(home, command);
    // Object.Equals compares boxed bools by value, so each key must hold a bool with the expected
    // value.
    Check(Object.Equals(result["enabled"], enabled)
      && Object.Equals(result["startInTray"], tray)
      && Object.Equals(result["configuredElsewhere"], elsewhere), name);
  }

  internal static int Run() {
    Passed = 0;
    // One home contains a space, showing that the executable path is quoted either way.
    string ordinary = WindowsStartup.BuildCommand(@"C:\Apps\zalviNex", false);
    string traySource = WindowsStartup.BuildCommand(@"C:\Program Files\zalviNex", true);
    Check(ordinary == @"""C:\Apps\zalviNex\zalviNex.exe""",
      "startup always quotes the current executable");
    Check(traySource == @"""C:\Program Files\zalviNex\zalviNex.exe"" --start-in-tray",
      "startup tray command has one fixed argument");
    // A trailing separator on the home must produce the same command as the home without it.
    Check(WindowsStartup.BuildCommand(@"C:\Apps\zalviNex\", false) == ordinary,
      "startup accepts a home directory trailing separator");

    // Accepted shapes follow: case differences, an unquoted path without spaces, surrounding
    // whitespace, '..' segments, forward slashes and extra arguments.
    Match(@"C:\Apps\zalviNex", ordinary, true, false,
      "startup windowed command roundtrip");
    Match(@"C:\Apps\zalviNex", WindowsStartup.BuildCommand(@"C:\Apps\zalviNex", true), true, true,
      "startup tray command roundtrip");
    Match(@"C:\Apps\zalviNex",
      @"""c:\APPS\ZALVINEX\ZALVINEX.EXE"" --start-in-tray", true, true,
      "startup executable comparison is case insensitive");
    Match(@"C:\Apps\zalviNex", @"C:\Apps\zalviNex\zalviNex.exe", true, false,
      "startup recognizes an unquoted executable without spaces");
    Match(@"C:\Program Files\zalviNex",
      "  \"C:\\Program Files\\zalviNex\\zalviNex.exe\"\t\"--start-in-tray\"  ",
      true, true, "startup parses quoted flags and surrounding whitespace");
    Match(@"C:\Apps\zalviNex",
      @"""C:\Apps\zalviNex\sub\..\zalviNex.exe""", true, false,
      "startup normalizes executable path components");
    Match(@"C:\Apps\zalviNex", @"""C:/Apps/zalviNex/zalviNex.exe""",
      true, false, "startup normalizes Windows path separators");
    Match(@"C:\Apps\zalviNex",
      @"""C:\Apps\zalviNex\zalviNex.exe"" --other=fixture --start-in-tray",
      true, true, "startup recognizes its executable with another application argument");
    // A flag embedded inside one quoted argument does not count, so the executable still matches
    // but tray stays false.
    Match(@"C:\Apps\zalviNex",
      @"""C:\Apps\zalviNex\zalviNex.exe"" ""--other --start-in-tray""",
      true, false, "startup does not mistake a flag inside another argument");
    // Flag matching is case-sensitive, unlike the case-insensitive path comparison above.
    Match(@"C:\Apps\zalviNex",
      @"""C:\Apps\zalviNex\zalviNex.exe"" --START-IN-TRAY",
      true, false, "startup flag case matches the native argument contract");

    // Rejected shapes follow: other directories, suffixes, wrapper commands, relative names,
    // control characters, and absent or blank values.
    Match(@"C:\Apps\zalviNex", @"""C:\Other\zalviNex.exe"" --start-in-tray",
      false, false, "startup rejects another installation");
    Match(@"C:\Apps\zalviNex", @"""C:\Apps\zalviNex-old\zalviNex.exe""", false,
      false, "startup rejects another directory with a matching prefix");
    Match(@"C:\Apps\zalviNex", @"""C:\Apps\zalviNex\zalviNex.exe.bad""",
      false, false, "startup rejects an executable suffix");
    Match(@"C:\Apps\zalviNex",
      @"""C:\Windows\System32\cmd.exe"" /c ""C:\Apps\zalviNex\zalviNex.exe""",
      false, false, "startup does not own a wrapper command");
    Match(@"C:\Apps\zalviNex", @"zalviNex.exe --start-in-tray", false, false,
      "startup does not guess a relative executable search path");
    // An unquoted path containing a space is refused even though its text names the right
    // executable.
    Match(@"C:\Program Files\zalviNex",
      @"C:\Program Files\zalviNex\zalviNex.exe", false, false,
      "startup does not trust an ambiguous unquoted path with spaces");
    Match(@"C:\Apps\zalviNex", "\"C:\\Apps\\zalviNex\\zalviNex.exe\"\n--start-in-tray",
      false, false, "startup rejects multiline registry data");
    Match(@"C:\Apps\zalviNex", "\"C:\\Apps\\zalviNex\\zalviNex.exe\"\0--start-in-tray",
      false, false, "startup rejects embedded null registry data");
    Match(@"C:\Apps\zalviNex", null, false, false,
      "startup tolerates an absent registry command");
    Match(@"C:\Apps\zalviNex", " ", false, false,
      "startup tolerates an empty registry command");

    // configuredElsewhere is expected true only when some value exists that is not this
    // installation's command.
    State(@"C:\Apps\zalviNex", null, false, false, false,
      "startup absent state is disabled without another installation");
    State(@"C:\Apps\zalviNex", WindowsStartup.BuildCommand(@"C:\Apps\zalviNex", true),
      true, true, false, "startup state reports its tray configuration");
    State(@"C:\Apps\zalviNex", @"""C:\Other\zalviNex.exe""", false, false, true,
      "startup state identifies a value configured elsewhere");
    State(@"C:\Apps\zalviNex", 1, false, false, true,
      "startup state does not own a non-string registry value");
    // Covers relative, drive-relative, root-relative and quote-containing homes; each must make
    // BuildCommand throw ArgumentException.
    string[] bad = {
      @"Apps\zalviNex", @"C:Apps\zalviNex", @"\Apps\zalviNex", @"C:\Apps\""bad"};
    foreach (string home in bad) {
      bool rejected = false;
      // Any other exception type escapes the catch and ends Run.
      try { WindowsStartup.BuildCommand(home, false); }
      catch (ArgumentException) { rejected = true; }
      Check(rejected, "startup rejects a non-absolute or invalid home");
    }
    Console.WriteLine("PASS Windows startup command tests: " + Passed
      + "; registry settings were not accessed");
    return Passed;
  }
}
