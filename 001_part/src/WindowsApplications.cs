/*
 * Builds and checks lists of Windows executable paths for per-application rules. GetApps gathers
 * candidates from the App Paths registry keys in the user and machine hives, under both 64- and
 * 32-bit views, and from the main modules of running processes. It returns up to 512 existing .exe
 * entries, each with a display name. Validate takes a caller-supplied list and turns it into
 * distinct full paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

internal static class WindowsApplications {
    internal static string[] Validate(object value) {
        var items = WindowsOwner.List(value);
        // Lists longer than 256 are rejected before any path is examined.
        WindowsOwner.Require(items.Length <= 256, "حداکثر ۲۵۶ برنامه انتخاب کنید.");
        return items.Select(item => {
            var path = item as string;
            // A path must be a string that is rooted, no longer than 32760 characters and ends in
            // .exe in any case. After slashes are turned into backslashes it must not start with
            // two backslashes, so network paths such as //server/a.exe are refused.
            WindowsOwner.Require(path != null && path.Length <= 32760 && Path.IsPathRooted(path) && !path.Replace('/', '\\').StartsWith("\\\\") && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase), "مسیر فایل اجرایی برنامه معتبر نیست.");
            // Duplicates are removed after full-path normalization and compared without case, so
            // C:\A.exe and c:\a.exe collapse to one entry.
            return Path.GetFullPath(path);
        }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }
    internal static Dictionary<string, object> GetApps() {
        var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var hive in new[] { Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryHive.LocalMachine }) {
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 }) {
                using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
                using (var appPaths = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths")) {
                    if (appPaths == null) { continue; }
                    // The default value of each App Paths subkey holds the executable path.
                    // Surrounding quotes are trimmed and environment variables expanded before the
                    // path is collected.
                    foreach (var name in appPaths.GetSubKeyNames()) { using (var app = appPaths.OpenSubKey(name)) { var path = app == null ? null : app.GetValue(null) as string; if (path != null) { candidates.Add(Environment.ExpandEnvironmentVariables(path.Trim('"'))); } } }
                }
            }
        }
        foreach (var process in Process.GetProcesses()) {
            using (process) {
                // Reading MainModule can throw for protected or exited processes, and those
                // processes are skipped.
                try { if (process.MainModule != null) { candidates.Add(process.MainModule.FileName); } }
                catch (Win32Exception) { } catch (InvalidOperationException) { }
            }
        }
        var values = new List<object>();
        // Candidates are sorted case-insensitively and cut at 512 before the existence check, so
        // fewer than 512 items may come back.
        foreach (var path in candidates.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).Take(512)) {
            if (!File.Exists(path) || !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) { continue; }
            string name = Path.GetFileNameWithoutExtension(path);
            // The product name from the file's version info replaces the file name when it is not
            // blank.
            try { var product = FileVersionInfo.GetVersionInfo(path).ProductName; if (!string.IsNullOrWhiteSpace(product)) { name = product; } }
            catch (IOException) { } catch (Win32Exception) { }
            values.Add(WindowsOwner.Obj("name", name, "packageName", path));
        }
        return WindowsOwner.Obj("items", values);
    }
}
