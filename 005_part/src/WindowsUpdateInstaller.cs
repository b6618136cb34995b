/*
 * Installs a verified Windows update. Main checks the arguments and the existing install, has the
 * manifest and archive verified, and extracts the archive into a sibling stage folder under strict
 * path, type and size limits. It then writes "ready" to standard output and waits for "install" on
 * standard input. Next it waits for the two given processes to exit and swaps folders by renaming,
 * keeping the old folder as a backup and rolling back if the new executable does not keep running.
 * Portable installs serialize the swap with a named mutex and skip the check that the install
 * folder holds only package files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal static class WindowsUpdateInstaller {
    /// <summary>
    /// Message used for every failure in RequirePackageContents, where the existing folder holds
    /// something the new package would not replace.
    /// </summary>
    private const string SharedFolder = "به‌روزرسانی خودکار فقط در پوشهٔ اختصاصی جی‌سرویس انجام می‌شود؛ نسخهٔ ZIP را در پوشه‌ای جدا باز و اجرا کن.";
    [DllImport("shell32.dll")] private static extern void SHChangeNotify(uint eventId, uint flags, IntPtr item1, IntPtr item2);
    /// <summary>
    /// Makes the shell reload icons after a swap. A missing or failing ie4uinit run is ignored, so
    /// the shell notification is always sent.
    /// </summary>
    internal static void RefreshIcons() {
        try {
            string ie4uinit = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "ie4uinit.exe");
            using (Process refresh = Process.Start(new ProcessStartInfo(ie4uinit, "-show") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden })) { }
        } catch (Win32Exception) { } catch (IOException) { }
        SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
    }

    internal static void Extract(string archive, string stage) {
        using (FileStream stream = File.OpenRead(archive)) Extract(stream, stage);
    }

    /// <summary>
    /// Checks every archive entry before writing it and fails on the first violation, leaving any
    /// already written files in the stage for the caller to delete. The archive stream is left open
    /// (the leaveOpen argument) because Main owns it.
    /// </summary>
    internal static void Extract(Stream archive, string stage) {
        Directory.CreateDirectory(stage);
        string root = Path.GetFullPath(stage) + Path.DirectorySeparatorChar;
        long bytes = 0;
        // Names are compared case-insensitively because Windows paths are, so "A.dll" and "a.dll"
        // count as a duplicate.
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (ZipArchive input = new ZipArchive(archive, ZipArchiveMode.Read, true)) {
            WindowsUpdateManifest.Require(input.Entries.Count > 0 && input.Entries.Count <= 5000, "بستهٔ نصب بیش از اندازه است.");
            foreach (ZipArchiveEntry entry in input.Entries) {
                string name = entry.FullName;
                // Rejects backslashes, drive colons, absolute names, "." or ".." segments and
                // repeated names. For example "data/../x.exe" fails on its ".." segment.
                WindowsUpdateManifest.Require(name.Length > 0 && name.Length < 240 && !name.Contains('\\') && !name.Contains(':') && !name.StartsWith("/") && !name.Split('/').Any(x => x == ".." || x == ".") && names.Add(name), "مسیر فایل بسته مجاز نیست.");
                int attrs = entry.ExternalAttributes;
                // The upper 16 bits hold the Unix mode, where 0xA000 marks a symbolic link. Bit
                // 0x400 is the Windows reparse-point attribute.
                WindowsUpdateManifest.Require(((attrs >> 16) & 0xF000) != 0xA000 && (attrs & 0x400) == 0, "پیوند در بستهٔ نصب مجاز نیست.");
                string top = name.Split('/')[0];
                // Only data, xray and licenses subtrees, native_assets.json, and .exe or .dll
                // files at the top level are allowed. "readme.txt" or "bin/a.exe" fail.
                WindowsUpdateManifest.Require(top == "data" || top == "xray" || top == "licenses" || top == "native_assets.json" || !name.Contains('/') && (top.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || top.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)), "فایل خارج از ساختار برنامه است.");
                string destination = Path.GetFullPath(Path.Combine(stage, name));
                // A second containment check on the resolved path, against root, which ends in a
                // separator so a sibling such as "stage2" does not match.
                WindowsUpdateManifest.Require(destination.StartsWith(root, StringComparison.OrdinalIgnoreCase), "مسیر نصب از پوشهٔ برنامه خارج می‌شود.");
                // checked makes an overflowing sum throw instead of wrapping past the 2 GiB total
                // limit below.
                bytes = checked(bytes + entry.Length);
                WindowsUpdateManifest.Require(entry.Length <= 512L * 1024 * 1024 && bytes <= 2147483648L, "حجم بازشدهٔ بسته بیش از اندازه است.");
                // Entries ending in "/" are directory records and have no content to copy.
                if (name.EndsWith("/")) { Directory.CreateDirectory(destination); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                // CreateNew throws if the file already exists, so nothing in the stage is
                // overwritten.
                using (Stream source = entry.Open()) using (FileStream target = new FileStream(destination, FileMode.CreateNew)) {
                    byte[] buffer = new byte[65536];
                    long written = 0;
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0) {
                        written += read;
                        // Counts the bytes actually decompressed, so an entry cannot write more
                        // than its declared Length. The check after the loop also rejects one that
                        // writes less.
                        WindowsUpdateManifest.Require(written <= entry.Length, "حجم فایل بسته معتبر نیست.");
                        target.Write(buffer, 0, read);
                    }
                    WindowsUpdateManifest.Require(written == entry.Length, "فایل بسته ناقص است.");
                }
            }
        }
        string[] required = {"zalviNex.exe", "zalvinex-desktop.exe", "zalvinex-recovery.exe", "zalvinex-update.exe", "zalvinex-maintenance.exe", "zalvinexcore.exe", "sing-box.exe", "zalvinex-network.dll", "flutter_windows.dll", "data/icudtl.dat", "data/app.so", "data/flutter_assets/AssetManifest.bin", "xray/geoip.dat", "xray/geosite.dat"};
        foreach (string name in required) WindowsUpdateManifest.Require(File.Exists(Path.Combine(stage, name)), "بستهٔ ویندوز ناقص است.");
        FileVersionInfo version = FileVersionInfo.GetVersionInfo(Path.Combine(stage, "zalviNex.exe"));
        // A zero private version part is treated as invalid. Main later compares this part with
        // the release build.
        WindowsUpdateManifest.Require(version.FilePrivatePart > 0, "نسخهٔ فایل اجرایی معتبر نیست.");
    }

    private static void RequireLocalPath(string directory) {
        // Walks from the full path up to the root, where GetDirectoryName returns null, and
        // requires that no level is a reparse point such as a junction or symbolic link.
        for (string current = Path.GetFullPath(directory); current != null; current = Path.GetDirectoryName(current)) {
            WindowsUpdateManifest.Require((File.GetAttributes(current) & FileAttributes.ReparsePoint) == 0, "مسیر برنامه نباید پیوند یا پوشهٔ هدایت‌شده باشد.");
        }
    }

    /// <summary>
    /// Requires every entry of the existing install to have a same-named counterpart of the same
    /// kind in the stage, so the rename-based swap cannot drop foreign files. The only exception is
    /// a top-level native_assets.json.
    /// </summary>
    private static void RequirePackageContents(string directory, string stage, bool topLevel) {
        foreach (string source in Directory.EnumerateFileSystemEntries(directory)) {
            FileAttributes attributes = File.GetAttributes(source);
            WindowsUpdateManifest.Require((attributes & FileAttributes.ReparsePoint) == 0, SharedFolder);
            string name = Path.GetFileName(source);
            string replacement = Path.Combine(stage, name);
            if ((attributes & FileAttributes.Directory) != 0) {
                WindowsUpdateManifest.Require(Directory.Exists(replacement), SharedFolder);
                RequirePackageContents(source, replacement, false);
            } else {
                WindowsUpdateManifest.Require(File.Exists(replacement) || topLevel && name.Equals("native_assets.json", StringComparison.OrdinalIgnoreCase), SharedFolder);
            }
        }
    }

    internal static void RequireDedicatedInstall(string target, string stage) {
        RequireLocalPath(target);
        RequirePackageContents(target, stage, true);
    }

    /// <summary>
    /// A process that has already exited makes GetProcessById throw ArgumentException, which counts
    /// as done. A process still alive after 60 seconds fails the update.
    /// </summary>
    private static void Wait(int pid) {
        try {
            using (Process process = Process.GetProcessById(pid))
                WindowsUpdateManifest.Require(process.WaitForExit(60000), "برنامه هنوز بسته نشده است؛ از Tray خروج کامل بزنید.");
        } catch (ArgumentException) { }
    }

    internal static void Swap(string target, string stage, Func<string, bool> launch, Action validateTarget = null) {
        // The backup name gets a UTC timestamp plus six hex characters from a GUID, so repeated
        // updates do not collide. The backup is left in place after success.
        string backup = target + ".previous-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        // Runs validateTarget before each attempt and tries the move up to 20 times, 500 ms apart
        // (about 9.5 s of sleeping), because files may still be locked right after the processes
        // exit. The last IOException is rethrown.
        for (int attempt = 0; ; attempt++) {
            if (validateTarget != null) validateTarget();
            try {
                Directory.Move(target, backup);
                break;
            } catch (IOException) {
                if (attempt >= 19) throw;
                Thread.Sleep(500);
            }
        }
        try {
            Directory.Move(stage, target);
            WindowsUpdateManifest.Require(launch(target), "نسخهٔ تازه شروع نشد.");
        } catch {
            if (Directory.Exists(target)) Directory.Move(target, target + ".failed-" + Guid.NewGuid().ToString("N"));
            Directory.Move(backup, target);
            launch(target);
            throw;
        }
        RefreshIcons();
    }

    /// <summary>
    /// Succeeds only if the started process is still running after 1.5 seconds, so an immediate
    /// crash triggers the rollback in Swap.
    /// </summary>
    private static bool Launch(string target) {
        using (Process process = Process.Start(new ProcessStartInfo(Path.Combine(target, "zalviNex.exe")) { UseShellExecute = true, WorkingDirectory = target }))
            return process != null && !process.WaitForExit(1500);
    }

    internal static bool SwapPortable(string target, string stage, long build, Func<string, bool> launch, string mutexName = @"Local\zalviNex.Portable.Prepare") {
        using (Mutex mutex = new Mutex(false, mutexName)) {
            bool acquired = false;
            try {
                try { acquired = mutex.WaitOne(60000); }
                catch (AbandonedMutexException) { acquired = true; }
                WindowsUpdateManifest.Require(acquired, "آماده‌سازی نسخهٔ پرتابل هنوز مشغول است؛ دوباره تلاش کنید.");
                RequireLocalPath(target);
                string executable = Path.Combine(target, "zalviNex.exe");
                WindowsUpdateManifest.Require((File.GetAttributes(executable) & FileAttributes.ReparsePoint) == 0, "فایل اجرایی برنامه نباید پیوند باشد.");
                int current = FileVersionInfo.GetVersionInfo(executable).FilePrivatePart;
                // Returns false without swapping when the installed build is already at least as
                // new.
                if (current >= build) return false;
                Swap(target, stage, launch);
                return true;
            } finally {
                if (acquired) mutex.ReleaseMutex();
            }
        }
    }

    [STAThread]
    private static int Main(string[] args) {
        string stage = null;
        bool shown = false;
        using (StreamWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true }) {
            try {
                // Expected arguments: manifest path, archive path, install folder, client and
                // service process ids, and a number passed on to Verify.
                WindowsUpdateManifest.Require(args.Length == 6, "درخواست نصب معتبر نیست.");
                string manifestPath = Path.GetFullPath(args[0]);
                string archivePath = Path.GetFullPath(args[1]);
                string target = Path.GetFullPath(args[2]).TrimEnd(Path.DirectorySeparatorChar);
                string executable = Path.Combine(target, "zalviNex.exe");
                // The trimmed target must not be a drive root. For example "C:\" becomes "C:",
                // which equals its own trimmed root and is rejected.
                WindowsUpdateManifest.Require(target != Path.GetPathRoot(target).TrimEnd(Path.DirectorySeparatorChar) && File.Exists(executable), "پوشهٔ برنامه معتبر نیست.");
                RequireLocalPath(target);
                WindowsUpdateManifest.Require((File.GetAttributes(executable) & FileAttributes.ReparsePoint) == 0, "فایل اجرایی برنامه نباید پیوند باشد.");
                int clientProcess = int.Parse(args[3]), serviceProcess = int.Parse(args[4]);
                WindowsUpdateManifest.Require(clientProcess > 0 && serviceProcess > 0 && clientProcess != serviceProcess, "شناسهٔ پردازش‌های برنامه معتبر نیست.");
                int currentBuild = FileVersionInfo.GetVersionInfo(executable).FilePrivatePart;
                WindowsRelease release = WindowsUpdateManifest.Verify(File.ReadAllText(manifestPath), currentBuild, long.Parse(args[5]), DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                WindowsUpdateManifest.Require(release.Build > currentBuild, "نسخهٔ تازه‌تر برای نصب وجود ندارد.");
                // The stage sits beside the target, so the later Directory.Move calls rename
                // within one volume.
                stage = target + ".stage-" + Guid.NewGuid().ToString("N");
                using (FileStream archive = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    WindowsUpdateManifest.VerifyArchive(archive, release);
                    // The archive is verified and extracted from the same open stream, opened with
                    // FileShare.Read so other processes cannot write to it in between.
                    Extract(archive, stage);
                }
                WindowsUpdateManifest.Require(FileVersionInfo.GetVersionInfo(Path.Combine(stage, "zalviNex.exe")).FilePrivatePart == release.Build, "نسخهٔ فایل با انتشار تطابق ندارد.");
                string portableTarget = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "zalviNex", "Portable", "App");
                bool portable = string.Equals(target, portableTarget, StringComparison.OrdinalIgnoreCase);
                if (!portable) RequireDedicatedInstall(target, stage);
                // Handshake with the caller. Any reply other than "install" exits with 1, and the
                // finally block removes the stage.
                output.WriteLine("ready");
                if (Console.ReadLine() != "install") return 1;
                // From here on errors go to a message box instead of standard output, since the
                // caller may no longer be reading it.
                shown = true;
                Wait(clientProcess);
                Wait(serviceProcess);
                // Expiry is checked again because waiting for the processes can take up to two
                // minutes.
                WindowsUpdateManifest.Require(release.Expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds(), "اطلاعات انتشار منقضی شده است.");
                if (portable) SwapPortable(target, stage, release.Build, Launch); else Swap(target, stage, Launch, () => { RequireDedicatedInstall(target, stage); WindowsUpdateManifest.Require(FileVersionInfo.GetVersionInfo(executable).FilePrivatePart < release.Build, "نسخهٔ تازه‌تر برای نصب وجود ندارد."); });
                return 0;
            } catch (Exception error) {
                // Exceptions of type InvalidOperationException pass their own message through. Any
                // other exception gets a generic message about disk space and folder access.
                string message = error is InvalidOperationException ? error.Message : "آماده‌سازی نصب انجام نشد؛ فضای خالی و دسترسی پوشهٔ برنامه را بررسی کن.";
                if (!shown) { try { output.WriteLine(message); } catch (IOException) { } } else MessageBox.Show(message, "به‌روزرسانی جی‌سرویس", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                if (stage != null) {
                    try {
                        // After a successful swap the stage was renamed away, so this only deletes
                        // leftovers. A stage that has become a reparse point is not followed or
                        // deleted.
                        if (Directory.Exists(stage) && (File.GetAttributes(stage) & FileAttributes.ReparsePoint) == 0) Directory.Delete(stage, true);
                    } catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            return 1;
        }
    }
}
