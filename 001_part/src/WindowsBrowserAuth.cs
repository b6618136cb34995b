/*
 * Implements a PKCE-style browser sign-in round trip for a Windows desktop app, and manages the
 * per-user URL protocol registration that sends the browser's callback back to the executable.
 * NewPending creates a dictionary holding a random verifier, a random state and an expiry.
 * Challenge hashes that verifier for the outgoing request, and BindRequest attaches the server's
 * request id to the same dictionary. ExchangeArguments later checks the callback URI against that
 * dictionary and returns the fields needed to redeem the code. AuthorizationUrl screens a sign-in
 * URL before it is opened, and Register, RegisterIfMissing and UnregisterIfOwned read and write
 * the protocol key. Every failed check throws InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using System.Runtime.InteropServices;

/// <summary>Fail-closed helpers for the fixed browser-authentication protocol.</summary>
internal static class WindowsBrowserAuth {
  /// <summary>
  /// Relative to HKEY_CURRENT_USER; the launch command lives under this key's shell\open\command
  /// subkey.
  /// </summary>
  private const string ProtocolPath = "Software\\Classes\\zalvinex";
  /// <summary>
  /// Written beside the protocol values so a later Register can recognise a registration it wrote
  /// itself, even when the stored executable path differs.
  /// </summary>
  private const string OwnershipName = "zalviNexBrowserAuth";
  private const string OwnershipValue = "1";
  private const string CallbackBase = "zalvinex://auth/callback";
  /// <summary>
  /// The shell replaces %1 with the callback URI; CommandExecutable requires this exact suffix
  /// after the closing quote.
  /// </summary>
  private const string CallbackArguments = " --auth-callback \"%1\"";
  /// <summary>
  /// Seconds a pending request stays valid. NewPending adds it to now, and ExchangeArguments also
  /// refuses an expiry further ahead than this.
  /// </summary>
  private const int Lifetime = 300;

  [DllImport("shell32.dll")]
  private static extern void SHChangeNotify(uint eventId, uint flags, IntPtr item1, IntPtr item2);

  private static void Require(bool valid, string message) {
    if (!valid) throw new InvalidOperationException(message);
  }

  /// <summary>
  /// Gives null for a null dictionary, a missing key or a non-string value, so the callers'
  /// validators see null instead of throwing.
  /// </summary>
  private static string Text(IDictionary<string, object> data, string key) {
    object value;
    return data != null && data.TryGetValue(key, out value) ? value as string : null;
  }

  private static bool HasControl(string value) {
    foreach (char ch in value) if (Char.IsControl(ch)) return true;
    return false;
  }

  /// <summary>
  /// Length must be 1..maximum, and only ASCII letters, digits, '_' and '-' are allowed, plus '.'
  /// when dots is set; the explicit ranges keep non-ASCII letters out.
  /// </summary>
  private static bool Token(string value, int maximum, bool dots) {
    if (String.IsNullOrEmpty(value) || value.Length > maximum) return false;
    foreach (char ch in value) {
      bool letter = (ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z');
      bool digit = ch >= '0' && ch <= '9';
      bool separator = ch == '_' || ch == '-' || (dots && ch == '.');
      if (!letter && !digit && !separator) return false;
    }
    return true;
  }

  private static bool Nonce(string value) {
    // 43 is the unpadded base64url length of 32 bytes (44 base64 characters minus one '='), so
    // only values shaped like RandomNonce output pass.
    return value != null && value.Length == 43 && Token(value, 43, false);
  }

  private static void Provider(string provider) {
    Require(provider == "site" || provider == "telegram",
      "روش ورود معتبر نیست.");
  }

  private static void Intent(string intent) {
    Require(intent == "login" || intent == "register", "نوع درخواست ورود معتبر نیست.");
  }

  private static string Base64Url(byte[] bytes) {
    // Switches to the URL-safe alphabet and drops padding; for example, 32 bytes give 44
    // characters ending in one '=', trimmed to 43.
    return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
  }

  private static string RandomNonce() {
    byte[] bytes = new byte[32];
    using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider()) {
      random.GetBytes(bytes);
    }
    return Base64Url(bytes);
  }

  /// <summary>Create one private PKCE request with five-minute expiry.</summary>
  internal static Dictionary<string, object> NewPending(string provider,
      string intent, long now) {
    Provider(provider);
    Intent(intent);
    // The upper bound keeps now + Lifetime from overflowing long.
    Require(now >= 0 && now <= Int64.MaxValue - Lifetime, "زمان درخواست ورود معتبر نیست.");
    return new Dictionary<string, object> {
      {"verifier", RandomNonce()}, {"state", RandomNonce()},
      {"provider", provider}, {"intent", intent}, {"expires_at", now + Lifetime}
    };
  }

  /// <summary>RFC 7636 S256 challenge derived from the native private verifier.</summary>
  internal static string Challenge(IDictionary<string, object> pending) {
    string verifier = Text(pending, "verifier");
    // Hashes the ASCII bytes of the verifier text with SHA-256 and base64url-encodes the 32-byte
    // digest, which is the S256 transform.
    Require(Nonce(verifier), "درخواست ورود معتبر نیست.");
    using (SHA256 sha = SHA256.Create()) {
      return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
    }
  }

  /// <summary>Bind the browser bootstrap response to the existing native request.</summary>
  internal static void BindRequest(IDictionary<string, object> pending,
      string requestId) {
    // Both nonces are rechecked, so only a dictionary shaped like NewPending's output can be
    // bound.
    Require(pending != null && Nonce(Text(pending, "verifier"))
      && Nonce(Text(pending, "state")), "درخواست ورود معتبر نیست.");
    Require(Token(requestId, 1800, true), "شناسهٔ درخواست ورود معتبر نیست.");
    object existing;
    // Rebinding with the same id is allowed, but a different second id is refused, so one pending
    // request is never tied to two server requests.
    Require(!pending.TryGetValue("request_id", out existing)
      || Object.Equals(existing, requestId), "درخواست ورود قبلاً متصل شده است.");
    pending["request_id"] = requestId;
  }

  private static string DecodeQueryPart(string value) {
    // Before unescaping, every '%' must be followed by two hex digits; for example 'a%2' is
    // refused and 'a%2F' passes.
    for (int i = 0; i < value.Length; i++) {
      if (value[i] == '%') {
        Require(i + 2 < value.Length && Uri.IsHexDigit(value[i + 1])
          && Uri.IsHexDigit(value[i + 2]), "نشانی پاسخ ورود معتبر نیست.");
        i += 2;
      }
    }
    string decoded = Uri.UnescapeDataString(value);
    // Checked after decoding, because escapes such as %0A become control characters only at this
    // point.
    Require(!HasControl(decoded), "نشانی پاسخ ورود معتبر نیست.");
    return decoded;
  }

  /// <summary>Parse exactly the specified duplicate-free query members.</summary>
  private static Dictionary<string, string> Query(string query, params string[] names) {
    Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
    // Split keeps empty pieces, so 'a=1&&b=2' yields three pairs, and the empty one then fails the
    // '=' check.
    string[] pairs = query.Split('&');
    // The exact count combined with the membership and duplicate test means each named member
    // appears exactly once and nothing else appears.
    Require(pairs.Length == names.Length, "پارامترهای پاسخ ورود معتبر نیست.");
    foreach (string pair in pairs) {
      int equal = pair.IndexOf('=');
      // equal > 0 refuses both a pair without '=' and a pair with an empty name.
      Require(equal > 0, "پارامترهای پاسخ ورود معتبر نیست.");
      string key = DecodeQueryPart(pair.Substring(0, equal));
      string value = DecodeQueryPart(pair.Substring(equal + 1));
      Require(Array.IndexOf(names, key) >= 0 && !result.ContainsKey(key)
        && value.Length > 0, "پارامترهای پاسخ ورود معتبر نیست.");
      result.Add(key, value);
    }
    return result;
  }

  /// <summary>Validate a Windows callback against the pending native request.</summary>
  internal static Dictionary<string, object> ExchangeArguments(string uri,
      IDictionary<string, object> pending, long now) {
    object expiry = null;
    Require(pending != null && pending.TryGetValue("expires_at", out expiry),
      "درخواست ورود منقضی شده است.");
    // Only a boxed int or long is accepted, so a string or double expiry is refused before
    // conversion.
    Require(expiry is int || expiry is long, "زمان درخواست ورود معتبر نیست.");
    long expires = Convert.ToInt64(expiry, CultureInfo.InvariantCulture);
    // now must fall inside the window. With expires 1300, now 1000..1299 pass; now 1300 is
    // expired, and now 999 leaves a gap of 301, which is over Lifetime.
    Require(now >= 0 && expires > now && expires - now <= Lifetime,
      "درخواست ورود منقضی شده است.");
    Provider(Text(pending, "provider"));
    Intent(Text(pending, "intent"));
    string verifier = Text(pending, "verifier");
    string state = Text(pending, "state");
    string requestId = Text(pending, "request_id");
    // A request id must already be present, so BindRequest has to run before a callback can be
    // accepted.
    Require(Nonce(verifier) && Nonce(state) && Token(requestId, 1800, true),
      "درخواست ورود معتبر نیست.");
    Require(!String.IsNullOrEmpty(uri) && uri.Length <= 8192 && !HasControl(uri)
      && uri.IndexOf('#') < 0, "نشانی پاسخ ورود معتبر نیست.");
    int marker = uri.IndexOf('?');
    // The raw text before '?' must equal the callback base ordinally, so case variants, extra path
    // segments or a port fail before Uri parsing normalises them.
    Require(marker == CallbackBase.Length && String.Equals(
      uri.Substring(0, marker), CallbackBase, StringComparison.Ordinal),
      "نشانی پاسخ ورود معتبر نیست.");
    Uri parsed;
    // The parsed form is checked as well: scheme, host and path must match, and user info, port
    // and fragment must be absent.
    Require(Uri.TryCreate(uri, UriKind.Absolute, out parsed)
      && parsed.Scheme == "zalvinex" && parsed.Host == "auth"
      && parsed.AbsolutePath == "/callback" && parsed.UserInfo.Length == 0
      && parsed.Port == -1 && parsed.Fragment.Length == 0,
      "نشانی پاسخ ورود معتبر نیست.");
    // The query must hold exactly these three names, each once, in any order.
    Dictionary<string, string> result = Query(uri.Substring(marker + 1),
      "request_id", "code", "state");
    Require(Token(result["request_id"], 1800, true) && Token(result["code"], 1800, true)
      && Nonce(result["state"]), "پارامترهای پاسخ ورود معتبر نیست.");
    // State and request id must match the pending values ordinally. In the result, only code comes
    // from the URI; every other field comes from pending.
    Require(String.Equals(result["state"], state, StringComparison.Ordinal)
      && String.Equals(result["request_id"], requestId, StringComparison.Ordinal),
      "پاسخ ورود متعلق به این درخواست نیست.");
    return new Dictionary<string, object> {
      {"request_id", requestId}, {"code", result["code"]},
      {"code_verifier", verifier}, {"state", state}
    };
  }

  /// <summary>Allow only the known HTTPS identity for the selected provider.</summary>
  internal static string AuthorizationUrl(IDictionary<string, object> data, string provider) {
    Provider(provider);
    // Telegram reads its own key from the server data; the only other allowed provider reads
    // authorize_url.
    string key = provider == "telegram" ? "telegram_authorize_url" : "authorize_url";
    string url = Text(data, key);
    Require(!String.IsNullOrEmpty(url) && url.Length <= 8192 && !HasControl(url)
      && url.IndexOf('\\') < 0 && url.IndexOf('#') < 0, "نشانی ورود معتبر نیست.");
    Uri parsed;
    Require(Uri.TryCreate(url, UriKind.Absolute, out parsed) && parsed.Scheme == "https"
      && parsed.UserInfo.Length == 0 && parsed.Fragment.Length == 0,
      "نشانی ورود معتبر نیست.");
    string host = provider == "telegram" ? "t.me" : "panel.zalvinex.example";
    // When '://' is missing, IndexOf gives -1 and authority becomes 2, which the authority >= 3
    // test refuses.
    int authority = url.IndexOf("://", StringComparison.Ordinal) + 3;
    // The host text runs from the authority up to the first '/' or '?' and must equal the fixed
    // host ignoring case, so any port written there makes it differ.
    int path = url.IndexOfAny(new[] {'/', '?'}, authority);
    Require(authority >= 3 && path > authority && String.Equals(
      url.Substring(authority, path - authority), host,
      StringComparison.OrdinalIgnoreCase), "نشانی ورود معتبر نیست.");
    int marker = url.IndexOf('?', path);
    string route = url.Substring(path, (marker < 0 ? url.Length : marker) - path);
    // A Telegram link needs a query containing only start, whose value is a dot-free token of at
    // most 64 characters.
    if (provider == "telegram") {
      Require(String.Equals(route, "/zalviNexRoBot", StringComparison.OrdinalIgnoreCase)
        && marker >= 0, "نشانی ورود تلگرام معتبر نیست.");
      Dictionary<string, string> query = Query(url.Substring(marker + 1), "start");
      Require(Token(query["start"], 64, false), "نشانی ورود تلگرام معتبر نیست.");
    } else {
      Require(route == "/app/authorize" || route == "/register", "نشانی ورود سایت معتبر نیست.");
      // The site query is not split; this call only applies DecodeQueryPart's escape and
      // control-character checks, throwing on failure, and its result is discarded.
      if (marker >= 0) DecodeQueryPart(url.Substring(marker + 1));
    }
    return url;
  }

  /// <summary>A registry command must use a fully qualified path.</summary>
  private static bool Absolute(string path) {
    // Accepts drive paths such as C:\x or C:/x and UNC paths \\server\share\...; the \\?\ and \\.\
    // prefixes, drive-relative C:x and rooted \x all fail.
    if (String.IsNullOrEmpty(path)) return false;
    if (path.Length >= 3 && Char.IsLetter(path[0]) && path[1] == ':'
      && (path[2] == '\\' || path[2] == '/')) return true;
    if (!path.StartsWith("\\\\", StringComparison.Ordinal)
      || path.StartsWith("\\\\?\\", StringComparison.Ordinal)
      || path.StartsWith("\\\\.\\", StringComparison.Ordinal)) return false;
    string root = Path.GetPathRoot(path);
    if (String.IsNullOrEmpty(root)) return false;
    // A root of \\server\share splits into '', '', 'server', 'share', so exactly four parts with a
    // non-empty server and share are required.
    string[] parts = root.TrimEnd('\\').Split('\\');
    return parts.Length == 4 && parts[2].Length > 0 && parts[3].Length > 0;
  }

  private static string Executable(string home) {
    // Quotes and '%' are refused so the home can neither end the quoted executable early nor carry
    // environment-variable syntax into the command.
    Require(!String.IsNullOrWhiteSpace(home) && !HasControl(home)
      && home.IndexOfAny(new[] {'"', '%'}) < 0 && Absolute(home),
      "پوشهٔ برنامه برای ورود مرورگری معتبر نیست.");
    // GetFullPath collapses '..' and mixed separators, so later comparisons work on a normalised
    // path.
    return Path.GetFullPath(Path.Combine(home, "zalviNex.exe"));
  }

  /// <summary>Build the one fixed current-user verified protocol command.</summary>
  internal static string BuildCommand(string home) {
    // Yields the quoted full executable path followed by CallbackArguments; CommandExecutable
    // parses this shape back.
    return "\"" + Executable(home) + "\"" + CallbackArguments;
  }

  /// <summary>Recognize only this exact executable and callback argument shape.</summary>
  private static string CommandExecutable(string command) {
    // Any command that does not start with a quote, or that contains control characters, is not
    // recognised and yields null.
    if (String.IsNullOrEmpty(command) || HasControl(command) || command[0] != '"') {
      return null;
    }

    int closing = command.IndexOf('"', 1);
    if (closing < 1 || !String.Equals(command.Substring(closing + 1),
        CallbackArguments, StringComparison.Ordinal)) {
      return null;
    }

    string executable = command.Substring(1, closing - 1);
    // Path exceptions from GetFileName or GetFullPath become null, so a malformed registry value
    // simply fails to match.
    try {
      if (!Absolute(executable) || executable.IndexOfAny(new[] {'"', '%'}) >= 0
          || !String.Equals(Path.GetFileName(executable), "zalviNex.exe",
          StringComparison.OrdinalIgnoreCase)) {
        return null;
      }
      return Path.GetFullPath(executable);
    } catch (ArgumentException) {
      return null;
    } catch (NotSupportedException) {
      return null;
    } catch (PathTooLongException) {
      return null;
    }
  }

  /// <summary>Whether a registered command is exactly the fixed command for this home.</summary>
  internal static bool MatchesCommand(string home, string command) {
    // An invalid home throws in Executable, while an unrecognised command gives null and therefore
    // false.
    return String.Equals(Executable(home), CommandExecutable(command),
      StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>Older current-user registrations were owned by this same command shape.</summary>
  internal static bool CanReplaceRegistration(string home, string command, object ownership) {
    // A command of the correct shape pointing at a different executable may still be replaced when
    // the ownership value is present, for example after the app has moved directories.
    return MatchesCommand(home, command)
      || (Object.Equals(ownership, OwnershipValue) && CommandExecutable(command) != null);
  }

  /// <summary>Register only a missing protocol; never replace another installation.</summary>
  internal static void RegisterIfMissing(string home) {
    // Any existing key stops the call, whoever wrote it; only an absent key leads on to Register.
    using (RegistryKey protocol = Registry.CurrentUser.OpenSubKey(ProtocolPath, false)) {
      if (protocol != null) return;
    }
    Register(home);
  }

  /// <summary>Create or refresh the zalviNex-owned current-user URL protocol.</summary>
  internal static void Register(string home) {
    string command = BuildCommand(home);
    // The executable file must exist before anything is written.
    Require(File.Exists(Executable(home)), "فایل برنامه برای ورود مرورگری در دسترس نیست.");
    // Opened writable so that an approved existing registration can be overwritten in place.
    using (RegistryKey existing = Registry.CurrentUser.OpenSubKey(ProtocolPath, true)) {
      if (existing != null) {
        using (RegistryKey oldCommand = existing.OpenSubKey("shell\\open\\command", false)) {
          // DoNotExpandEnvironmentNames returns the stored text unexpanded, so a %VAR% command is
          // compared literally and then fails the '%' check.
          object previous = oldCommand == null ? null : oldCommand.GetValue(
            null, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
          Require(CanReplaceRegistration(home, previous as string,
            existing.GetValue(OwnershipName)), "پروتکل ورود به برنامهٔ دیگری تعلق دارد؛ تنظیم آن تغییر نکرد.");
        }
        WriteRegistration(existing, command);
        return;
      }
    }
    // CreateSubKey also opens a key that already exists, so ownership is checked again on whatever
    // key it returns.
    using (RegistryKey protocol = Registry.CurrentUser.CreateSubKey(ProtocolPath)) {
      Require(protocol != null, "ثبت ورود مرورگری ویندوز انجام نشد.");
      using (RegistryKey previousCommand = protocol.OpenSubKey("shell\\open\\command", false)) {
        object previous = previousCommand == null ? null : previousCommand.GetValue(
          null, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // A newly created key has no command subkey and passes; an existing command must still be
        // replaceable.
        Require(previousCommand == null || CanReplaceRegistration(home, previous as string,
          protocol.GetValue(OwnershipName)), "پروتکل ورود به برنامهٔ دیگری تعلق دارد؛ تنظیم آن تغییر نکرد.");
      }
      WriteRegistration(protocol, command);
    }
  }

  private static void WriteRegistration(RegistryKey protocol, string command) {
    // The empty "URL Protocol" value marks the key as a URL protocol for the shell; the ownership
    // marker is written alongside it.
    protocol.SetValue(null, "URL:zalviNex Protocol", RegistryValueKind.String);
    protocol.SetValue("URL Protocol", "", RegistryValueKind.String);
    protocol.SetValue(OwnershipName, OwnershipValue, RegistryValueKind.String);
    using (RegistryKey open = protocol.CreateSubKey("shell\\open\\command")) {
      Require(open != null, "ثبت ورود مرورگری ویندوز انجام نشد.");
      open.SetValue(null, command, RegistryValueKind.String);
    }
    // Notifies the shell after the keys are written.
    SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
  }

  /// <summary>Remove only an exactly owned stale protocol; never remove another app's.</summary>
  internal static bool UnregisterIfOwned(string home) {
    // Called only for its validation, so an invalid home throws before the registry is read.
    Executable(home);
    using (RegistryKey protocol = Registry.CurrentUser.OpenSubKey(ProtocolPath, false)) {
      if (protocol == null) return false;
      // This key is opened outside a using block, so the finally clause disposes it.
      RegistryKey command = protocol.OpenSubKey("shell\\open\\command", false);
      try {
        // Only an exact command match for this home qualifies; the ownership value alone is not
        // enough here.
        if (command == null || !MatchesCommand(home, command.GetValue(
            null, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string)) return false;
      } finally {
        if (command != null) command.Dispose();
      }
    }
    // Deletes the whole protocol tree after the read-only handle is closed; passing false means a
    // missing key is not an error.
    Registry.CurrentUser.DeleteSubKeyTree(ProtocolPath, false);
    return true;
  }
}
