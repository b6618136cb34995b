/*
 * Manages a per-user Windows Run registry value and .lnk shortcuts that launch the program's
 * executable from a given install folder. Executable checks the folder and derives the one
 * expected executable path. BuildCommand writes that path quoted, with an optional tray flag, and
 * Matches parses a stored command to decide whether it points at that same file. Status and Set
 * read or change the Run value and report through Describe, which tells "enabled for this install"
 * apart from a value written by some other command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

static class WindowsStartup
{
    const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "zalviNex";
    const string TrayArgument = "--start-in-tray";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern IntPtr CommandLineToArgvW(string command, out int count);
    [DllImport("kernel32.dll", ExactSpelling = true)]
    static extern IntPtr LocalFree(IntPtr pointer);

    /// <summary>
    /// Accepts only fully rooted paths: a UNC root starting with two backslashes, or a drive root
    /// such as "C:\" or "C:/". A drive-relative "C:foo" has root "C:" of length 2 and is rejected,
    /// and "\foo" is rejected because its root is a single backslash.
    /// </summary>
    static bool Absolute(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var root = Path.GetPathRoot(path);
        return !string.IsNullOrEmpty(root) && (root.StartsWith(@"\\", StringComparison.Ordinal) ||
            (root.Length >= 3 && root[1] == ':' && (root[2] == '\\' || root[2] == '/')));
    }

    static string Executable(string home)
    {
        // Quotes, line breaks and NUL are refused because the result is wrapped in quotes inside a
        // one-line Run command, where an embedded quote would split the argument.
        if (!Absolute(home) || home.IndexOfAny(new[] { '"', '\r', '\n', '\0' }) >= 0)
            throw new ArgumentException("پوشهٔ برنامه برای راه‌اندازی ویندوز معتبر نیست.", "home");
        return Path.GetFullPath(Path.Combine(home, "zalviNex.exe"));
    }

    internal static string BuildCommand(string home, bool startInTray)
    {
        return "\"" + Executable(home) + "\"" + (startInTray ? " " + TrayArgument : "");
    }

    internal static bool Matches(string home, string command, out bool startInTray)
    {
        var expected = Executable(home);
        startInTray = false;
        if (string.IsNullOrWhiteSpace(command) || command.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) return false;
        int count;
        // CommandLineToArgvW splits with the quoting rules Windows uses at launch, so
        // "\"C:\App\x.exe\" --start-in-tray" gives two arguments. The block it returns must be
        // released with LocalFree, which the finally does on every path.
        var parts = CommandLineToArgvW(command.Trim(), out count);
        if (parts == IntPtr.Zero) throw new InvalidOperationException("خواندن فرمان راه‌اندازی ویندوز انجام نشد.");
        try
        {
            if (count == 0) return false;
            var executable = Marshal.PtrToStringUni(Marshal.ReadIntPtr(parts));
            // Argument zero is compared after normalization and without regard to case, since
            // Windows paths ignore case. Malformed paths count as "not this install" rather than
            // escaping to the caller.
            try { if (!Absolute(executable) || !string.Equals(Path.GetFullPath(executable), expected, StringComparison.OrdinalIgnoreCase)) return false; }
            catch (ArgumentException) { return false; }
            catch (NotSupportedException) { return false; }
            catch (PathTooLongException) { return false; }
            // The tray flag counts at any position after the executable; other arguments are
            // ignored.
            for (var index = 1; index < count; index++)
            {
                if (string.Equals(Marshal.PtrToStringUni(Marshal.ReadIntPtr(parts, index * IntPtr.Size)), TrayArgument, StringComparison.Ordinal))
                    startInTray = true;
            }
            return true;
        }
        finally { LocalFree(parts); }
    }

    /// <summary>
    /// A missing value gives all three flags false. A value that is not a string, or a string for
    /// another executable, gives enabled false and configuredElsewhere true.
    /// </summary>
    internal static Dictionary<string, object> Describe(string home, object command)
    {
        var startInTray = false;
        var matched = command is string && Matches(home, (string)command, out startInTray);
        return new Dictionary<string, object>
        {
            { "enabled", matched },
            { "startInTray", matched && startInTray },
            { "configuredElsewhere", command != null && !matched }
        };
    }

    internal static Dictionary<string, object> Status(string home)
    {
        using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunPath, false))
            return Describe(home, run == null ? null : run.GetValue(ValueName));
    }

    /// <summary>
    /// Disabling deletes the value only when it Matches this install, so an entry pointing
    /// elsewhere survives. The result is read back from the registry rather than assumed.
    /// </summary>
    internal static Dictionary<string, object> Set(string home, bool enabled, bool startInTray)
    {
        var command = BuildCommand(home, startInTray);
        if (enabled)
        {
            using (var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunPath))
            {
                if (run == null) throw new InvalidOperationException("ذخیرهٔ راه‌اندازی ویندوز انجام نشد.");
                run.SetValue(ValueName, command, Microsoft.Win32.RegistryValueKind.String);
            }
        }
        else
        {
            using (var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunPath, true))
            {
                bool ignored;
                if (run != null && Matches(home, run.GetValue(ValueName) as string, out ignored)) run.DeleteValue(ValueName, false);
            }
        }
        return Status(home);
    }

    /// <summary>
    /// Removal looks at two link names and deletes each only if its target is this executable.
    /// Creation needs the executable to exist. The plain link path is returned either way.
    /// </summary>
    internal static string Shortcut(string home, string directory, bool remove)
    {
        var executable = Executable(home);
        if (!Absolute(directory) || !Directory.Exists(directory)) throw new ArgumentException("پوشهٔ میان‌بر در دسترس نیست.");
        var folder = Path.GetFullPath(directory);
        var path = Path.Combine(folder, "zalviNex.lnk");
        if (remove)
        {
            if (File.Exists(path)) UpdateShortcut(path, executable, true);
            var localized = Path.Combine(folder, "جی‌سرویس.lnk");
            if (File.Exists(localized)) UpdateShortcut(localized, executable, true);
        }
        else
        {
            if (!File.Exists(executable)) throw new InvalidOperationException("فایل برنامه در دسترس نیست.");
            UpdateShortcut(path, executable, false);
        }
        return path;
    }

    /// <summary>
    /// Uses the WScript.Shell COM object through late binding. CreateShortcut opens an existing
    /// link or starts a new one in memory, and nothing reaches disk until Save. The finally
    /// releases both COM objects even when a call throws.
    /// </summary>
    static void UpdateShortcut(string path, string executable, bool remove)
    {
        object shell = null, shortcut = null;
        try
        {
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            shortcut = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path });
            var type = shortcut.GetType();
            if (remove)
            {
                var target = type.InvokeMember("TargetPath", BindingFlags.GetProperty, null, shortcut, null) as string;
                if (string.Equals(target, executable, StringComparison.OrdinalIgnoreCase)) File.Delete(path);
                return;
            }
            type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { executable });
            type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { Path.GetDirectoryName(executable) });
            type.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { executable + ",0" });
            type.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new object[] { ValueName });
            type.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
        }
        finally
        {
            if (shortcut != null) Marshal.FinalReleaseComObject(shortcut);
            if (shell != null) Marshal.FinalReleaseComObject(shell);
        }
    }
}
