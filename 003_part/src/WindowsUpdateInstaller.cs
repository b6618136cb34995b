/*
 * Installs a signed Windows update in place. Main takes five arguments: a manifest path, an
 * archive path, the install folder and two process ids. It verifies the manifest against the
 * installed build and checks the archive's size and hash. It then extracts the archive into a
 * sibling stage folder and confirms the extracted build matches the release. Next it waits for
 * both processes to exit and swaps the stage folder for the install folder, rolling back if the
 * new build fails to start. Every failure becomes one error dialog and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

/// <summary>
/// Self-contained verified updater for the stable Windows release.
/// </summary>
static class WindowsUpdateInstaller {
    /// <summary>
    /// Waits up to 60 seconds, and Require throws if the process is still running. GetProcessById
    /// throws ArgumentException when no process has that id, which is treated as already exited.
    /// </summary>
    static void Wait(int pid) {
        try {
            using (Process p = Process.GetProcessById(pid)) {
                WindowsUpdateManifest.Require(p.WaitForExit(60000), "برنامه هنوز بسته نشده است؛ از Tray خروج کامل بزنید.");
            }
        }
        catch (ArgumentException) {
            // The desktop process has already exited.
        }
    }
    internal static void Extract(string archive, string stage) {
        using (FileStream input = File.OpenRead(archive)) Extract(input, stage);
    }
    /// <summary>
    /// Each entry is fully checked before anything is written for it. The ZipArchive is opened with
    /// leaveOpen true, so the caller keeps ownership of the stream.
    /// </summary>
    internal static void Extract(Stream archive, string stage) {
        Directory.CreateDirectory(stage);
        // The trailing separator makes the prefix check reject siblings: for root
        // "C:\x\app.stage-1\", a destination "C:\x\app.stage-1b\f" does not match.
        string root = Path.GetFullPath(stage) + Path.DirectorySeparatorChar;
        long total = 0;
        HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (ZipArchive zip = new ZipArchive(archive, ZipArchiveMode.Read, true)) {
            WindowsUpdateManifest.Require(zip.Entries.Count > 0 && zip.Entries.Count <= 5000, "بستهٔ نصب بیش از اندازه است.");
            foreach (ZipArchiveEntry entry in zip.Entries) {
                string name = entry.FullName;
                // The name must be relative and forward-slash only, under 240 characters, with no
                // "." or ".." segment. Names are compared case-insensitively, so "A.exe" and
                // "a.exe" count as duplicates.
                WindowsUpdateManifest.Require(name.Length > 0 && name.Length < 240 && !name.Contains('\\') && !name.Contains(':') && !name.StartsWith("/") && name.Split('/').All(x => x != ".." && x != ".") && names.Add(name), "مسیر فایل بسته مجاز نیست.");
                int attr = entry.ExternalAttributes;
                // The upper 16 bits hold the Unix mode, where file type 0xA000 is a symbolic link;
                // 0x400 in the low bits is the Windows reparse-point attribute.
                WindowsUpdateManifest.Require((attr >> 16 & 0xF000) != 0xA000 && (attr & 0x400) == 0, "پیوند در بستهٔ نصب مجاز نیست.");
                string top = name.Split('/')[0];
                // Because && binds tighter than ||, the no-slash rule applies only to .exe and
                // .dll files. For example, "data/app.so" passes, "tool.dll" passes, and
                // "bin/x.exe" fails.
                WindowsUpdateManifest.Require(top == "data" || top == "xray" || top == "licenses" || top == "native_assets.json" || !name.Contains('/') && (top.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || top.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)), "فایل خارج از ساختار برنامه است.");
                string destination = Path.GetFullPath(Path.Combine(stage, name));
                WindowsUpdateManifest.Require(destination.StartsWith(root, StringComparison.OrdinalIgnoreCase), "مسیر نصب از پوشهٔ برنامه خارج می‌شود.");
                // The sum uses the declared lengths and throws OverflowException rather than
                // wrapping. Each entry may declare at most 512 MiB, and the running total at most
                // 2 GiB.
                total = checked(total + entry.Length);
                WindowsUpdateManifest.Require(entry.Length <= 536870912L && total <= 2147483648L, "حجم بازشدهٔ بسته بیش از اندازه است.");
                if (name.EndsWith("/")) Directory.CreateDirectory(destination);
                else {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // FileMode.CreateNew throws if the destination already exists.
                    using (Stream source = entry.Open()) using (FileStream output = new FileStream(destination, FileMode.CreateNew)) {
                        byte[] buffer = new byte[65536]; long copied = 0; int read;
                        // The real decompressed bytes are counted, and copying stops as soon as
                        // they exceed the declared length. The check after the loop then requires
                        // the count to match that length exactly.
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0) { copied += read; WindowsUpdateManifest.Require(copied <= entry.Length, "حجم فایل بسته معتبر نیست."); output.Write(buffer, 0, read); }
                        WindowsUpdateManifest.Require(copied == entry.Length, "فایل بسته ناقص است.");
                    }
                }
            }
        }
        string[] required = {"zalviNex.exe","zalvinex-desktop.exe","zalvinex-recovery.exe","zalvinex-update.exe","zalvinex-maintenance.exe","zalvinexcore.exe","sing-box.exe","zalvinex-network.dll","flutter_windows.dll","data/icudtl.dat","data/app.so","data/flutter_assets/AssetManifest.bin","xray/geoip.dat","xray/geosite.dat"};
        foreach (string name in required) WindowsUpdateManifest.Require(File.Exists(Path.Combine(stage, name)), "بستهٔ ویندوز ناقص است.");
        // The main executable's FilePrivatePart serves as the build number, which Main later
        // compares with the signed build.
        var version = FileVersionInfo.GetVersionInfo(Path.Combine(stage, "zalviNex.exe"));
        WindowsUpdateManifest.Require(version.FilePrivatePart > 0, "نسخهٔ فایل اجرایی معتبر نیست.");
    }

    /// <summary>
    /// The old folder is renamed to a backup with a UTC timestamp and a random suffix. The rename
    /// is retried on IOException up to 20 times, 500 ms apart (about 10 seconds), while files are
    /// still locked. If moving the stage folder in or launching it fails, any partly placed target
    /// is moved aside as ".failed-". The backup is then moved back and relaunched, and the original
    /// exception is rethrown. The backup is left in place after a successful swap.
    /// </summary>
    internal static void Swap(string target, string stage, Func<string, bool> launch) {
        string backup = target + ".previous-" + DateTime.UtcNow.ToString("yyyyMMddTHHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        for (int attempt = 0; ; attempt++) {
            try { Directory.Move(target, backup); break; }
            catch (IOException) {
                if (attempt >= 19) throw;
                Thread.Sleep(500);
            }
        }
        try {
            Directory.Move(stage, target);
            WindowsUpdateManifest.Require(launch(target), "نسخهٔ تازه شروع نشد.");
        } catch {
            if (Directory.Exists(target)) Directory.Move(target, target + ".failed-" + Guid.NewGuid().ToString("N"));
            Directory.Move(backup, target); launch(target);
            throw;
        }
    }
    /// <summary>
    /// A launch counts as successful only if a process started and is still running after 1.5
    /// seconds. An exit within that window makes Swap roll back.
    /// </summary>
    static bool Launch(string target) {
        using (Process p = Process.Start(new ProcessStartInfo(Path.Combine(target, "zalviNex.exe")) { UseShellExecute = true, WorkingDirectory = target }))
            return p != null && !p.WaitForExit(1500);
    }
    /// <summary>
    /// Serializes with any other holder of the named mutex for up to 60 seconds; an abandoned mutex
    /// counts as acquired. It rejects a reparse point on the target, on every ancestor up to the
    /// root, and on the executable. It returns false without swapping when the installed build is
    /// already at or above the given build, for example after another run updated it first.
    /// </summary>
    internal static bool SwapPortable(string target, string stage, long build, Func<string, bool> launch, string mutexName = @"Local\zalviNex.Portable.Prepare") {
        using (Mutex portableMutex = new Mutex(false, mutexName)) {
            bool locked = false;
            try {
                try { locked = portableMutex.WaitOne(60000); } catch (AbandonedMutexException) { locked = true; }
                WindowsUpdateManifest.Require(locked, "آماده‌سازی نسخهٔ پرتابل هنوز مشغول است؛ دوباره تلاش کنید.");
                for (string part = Path.GetFullPath(target); part != null; part = Path.GetDirectoryName(part))
                    WindowsUpdateManifest.Require((File.GetAttributes(part) & FileAttributes.ReparsePoint) == 0, "مسیر برنامه نباید پیوند یا پوشهٔ هدایت‌شده باشد.");
                string executable = Path.Combine(target, "zalviNex.exe");
                WindowsUpdateManifest.Require((File.GetAttributes(executable) & FileAttributes.ReparsePoint) == 0, "فایل اجرایی برنامه نباید پیوند باشد.");
                int current = FileVersionInfo.GetVersionInfo(executable).FilePrivatePart;
                if (current >= build) return false;
                Swap(target, stage, launch);
                return true;
            } finally { if (locked) portableMutex.ReleaseMutex(); }
        }
    }
    [STAThread]
    static int Main(string[] args) {
        try {
            WindowsUpdateManifest.Require(args.Length == 5, "درخواست نصب معتبر نیست.");
            string manifestPath = Path.GetFullPath(args[0]), archiveArg = Path.GetFullPath(args[1]);
            // Trimming the separator lets the stage and backup names, built by appending a suffix,
            // land beside the folder rather than inside it.
            string target = Path.GetFullPath(args[2]).TrimEnd(Path.DirectorySeparatorChar);
            WindowsUpdateManifest.Require(target != Path.GetPathRoot(target).TrimEnd(Path.DirectorySeparatorChar) && File.Exists(Path.Combine(target, "zalviNex.exe")) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) == 0, "پوشهٔ برنامه معتبر نیست.");
            int current = FileVersionInfo.GetVersionInfo(Path.Combine(target, "zalviNex.exe")).FilePrivatePart;
            // The installed build is passed as both current and highest, so the release may not be
            // older. The next check then requires it to be strictly newer.
            WindowsRelease release = WindowsUpdateManifest.Verify(File.ReadAllText(manifestPath), current, current, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            WindowsUpdateManifest.Require(release.Build > current, "نسخهٔ تازه‌تر برای نصب وجود ندارد.");
            string stage = target + ".stage-" + Guid.NewGuid().ToString("N");
            // FileShare.Read stops other writers while the file is open. Hashing and extraction
            // share this one stream, so the bytes that were hashed are the bytes that get
            // extracted.
            using (FileStream archive = new FileStream(archiveArg, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                WindowsUpdateManifest.VerifyArchive(archive, release);
                Extract(archive, stage);
            }
            WindowsUpdateManifest.Require(FileVersionInfo.GetVersionInfo(Path.Combine(stage, "zalviNex.exe")).FilePrivatePart == release.Build, "نسخهٔ فایل با انتشار تطابق ندارد.");
            // The process ids are parsed here, and a bad value throws into the catch below.
            // Waiting comes after verification and staging, so the running application stays up
            // through those steps.
            Wait(int.Parse(args[3]));
            Wait(int.Parse(args[4]));
            string portableApp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "zalviNex", "Portable", "App");
            // Only the fixed portable location under LocalApplicationData uses the mutex-guarded
            // swap with the build recheck.
            if (string.Equals(target, portableApp, StringComparison.OrdinalIgnoreCase)) {
                SwapPortable(target, stage, release.Build, Launch);
            } else {
                Swap(target, stage, Launch);
            }
            return 0;
        } catch (Exception) {
            MessageBox.Show("نصب به‌روزرسانی انجام نشد. نسخهٔ قبلی و پوشهٔ پشتیبان را نگه دارید و دوباره تلاش کنید.", "به‌روزرسانی جی‌سرویس", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
}
