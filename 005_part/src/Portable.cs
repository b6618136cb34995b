/*
 * Unpacks an app archive embedded in this executable into a per-user folder, launches it, and also
 * checks signed Windows release envelopes. WindowsUpdateManifest decodes a JSON envelope, matches
 * the embedded certificate against a pinned SHA-256 value, checks an RSA SHA-256 signature over
 * the base64url payload, and then validates the payload fields into a WindowsRelease.
 * PortableLauncher reads the build number and archive hash from embedded metadata, takes a
 * session-wide mutex, and calls Prepare. Prepare keeps an installed copy that is already current;
 * otherwise it hashes the archive, extracts it to a sibling stage folder, confirms the build and
 * moves or swaps it into place. Main repeats Launch for as long as the user picks retry in the
 * failure dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class WindowsUpdateManifest {
    internal const string CertificateHash =
        "7dafe8f8b7335d0dc8e9ead95cb844e6c551a547136b42f6ea3c9a4f8fac425d";
    internal const string Channel = "stable";
    internal const string ReleasePath = "/api/app/v1/releases/windows/stable";
    /// <summary>
    /// One serializer instance is shared, so Decode locks it. The 64 KiB length cap and depth limit
    /// of 16 bound what any envelope or payload can make it parse.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer {
        MaxJsonLength = 64 * 1024, RecursionLimit = 16
    };

    /// <summary>
    /// Every check in this file fails through here. Because the exception is an
    /// InvalidOperationException, FailureDialog shows its message to the user as written.
    /// </summary>
    internal static void Require(bool value, string message) {
        if (!value) throw new InvalidOperationException(message);
    }
    /// <summary>
    /// Equal builds pass: with minimum 120, current 120 passes and 119 throws.
    /// </summary>
    internal static void RequireBuild(long current, long minimum) {
        Require(current >= minimum, "برای اتصال، به‌روزرسانی برنامه الزامی است.");
    }
    internal static Dictionary<string, object> Decode(string value) {
        lock (Json) {
            var result = Json.Deserialize<Dictionary<string, object>>(value);
            Require(result != null, "ساختار انتشار معتبر نیست.");
            return result;
        }
    }
    /// <summary>
    /// A missing key or a non-string value throws, so a JSON number where text is expected is
    /// rejected rather than converted.
    /// </summary>
    internal static string Text(Dictionary<string, object> value, string key) {
        object item;
        Require(value.TryGetValue(key, out item) && item is string, "ساختار انتشار معتبر نیست.");
        return (string)item;
    }
    /// <summary>
    /// Only int or long values pass; a fractional or otherwise typed JSON number fails instead of
    /// being rounded.
    /// </summary>
    internal static long Number(Dictionary<string, object> value, string key) {
        object item;
        Require(value.TryGetValue(key, out item) && (item is int || item is long), "عدد انتشار معتبر نیست.");
        return Convert.ToInt64(item);
    }
    /// <summary>
    /// Hashes from the stream's current position to its end and returns 64 lowercase hex characters
    /// with no separators, the same form the payload's sha256 field must take.
    /// </summary>
    internal static string Hash(Stream stream) {
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Turns base64url into standard base64 and restores padding. A 6-character value pads to
    /// (6+3)/4*4 = 8, so two '=' are added. The length cap is checked on the text before decoding.
    /// </summary>
    static byte[] Unbase64(string value) {
        Require(value.Length <= 64 * 1024, "انتشار بیش از اندازه است.");
        value = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(value.PadRight((value.Length + 3) / 4 * 4, '='));
    }
    /// <summary>
    /// The steps run in order: envelope fields, pinned certificate, payload size, signature, and
    /// only then the payload's contents. The current and highest build numbers pass through
    /// unchanged to ParseVerifiedPayload.
    /// </summary>
    internal static WindowsRelease Verify(string envelope, long current, long highest, long now) {
        var data = Decode(envelope);
        // key_id must equal the same pinned value that the embedded certificate's bytes are hashed
        // against below.
        Require(Text(data, "algorithm") == "SHA256withRSA" && Text(data, "key_id") == CertificateHash, "کلید انتشار معتبر نیست.");
        byte[] certificateBytes;
        // The certificate is copied into a byte array of at most 16 KiB, so the same bytes are
        // both hashed and loaded.
        using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("zalvinex-update-cert")) {
            Require(input != null && input.Length <= 16 * 1024, "گواهی انتشار پیدا نشد.");
            using (var memory = new MemoryStream()) { input.CopyTo(memory); certificateBytes = memory.ToArray(); }
        }
        // Hashing reads this separate stream to its end and leaves certificateBytes untouched for
        // loading.
        using (var certificateStream = new MemoryStream(certificateBytes)) {
            Require(Hash(certificateStream) == CertificateHash, "گواهی انتشار معتبر نیست.");
        }
        var payload = Unbase64(Text(data, "payload"));
        Require(payload.Length <= 16 * 1024, "اطلاعات انتشار بیش از اندازه است.");
        using (var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificateBytes)) {
            using (var rsa = (RSACryptoServiceProvider)certificate.PublicKey.Key) {
                // The signature covers the decoded payload bytes, not their base64 text, and is
                // checked with SHA-256.
                Require(rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Unbase64(Text(data, "signature"))),
                    "امضای انتشار معتبر نیست.");
            }
        }
        // This UTF-8 decoder throws on invalid bytes instead of replacing them, so a malformed
        // payload fails here.
        return ParseVerifiedPayload(Decode(new UTF8Encoding(false, true).GetString(payload)), current, highest, now);
    }
    /// <summary>
    /// Every field is required; platform, abi, package name and channel must match this build
    /// exactly.
    /// </summary>
    internal static WindowsRelease ParseVerifiedPayload(Dictionary<string, object> data, long current, long highest, long now) {
        Require(Text(data, "platform") == "windows" && Text(data, "abi") == "x64" &&
            Text(data, "package_name") == "com.zalvinex.windows" && Text(data, "channel") == Channel,
            "انتشار مخصوص این نسخهٔ ویندوز نیست.");
        var result = new WindowsRelease {
            Build = Number(data, "version_code"), Minimum = Number(data, "minimum_build"),
            Version = Text(data, "version_name"), Url = Text(data, "archive_url"), Hash = Text(data, "sha256"),
            Size = Number(data, "size"), Expires = Number(data, "expires_at")
        };
        long published = Number(data, "published_at");
        // The release may not be older than the running build or the highest build seen. With
        // current 40 and highest 42, build 41 fails. Minimum must lie between 1 and Build.
        Require(result.Build >= current && result.Build >= highest && result.Build <= 65535 &&
            result.Minimum >= 1 && result.Minimum <= result.Build, "نسخهٔ انتشار قدیمی یا نامعتبر است.");
        // Times use the same seconds as now. Publication may be up to 300 seconds ahead of now,
        // and the release must expire after both now and publication, within 90 days (7,776,000
        // seconds).
        Require(published > 0 && published <= now + 300 && result.Expires > now && result.Expires > published &&
            result.Expires - published <= 90L * 24 * 3600, "اطلاعات انتشار منقضی یا نامعتبر است.");
        // The archive address must be exactly the fixed base, ReleasePath, the build and "/zip";
        // build 41 gives ".../stable/41/zip".
        Require(result.Url == "https://panel.zalvinex.example" + ReleasePath + "/" +
            result.Build + "/zip", "نشانی دریافت انتشار مجاز نیست.");
        // The hash must be lowercase hex, to match Hash's output; size runs from 1 byte to 512
        // MiB.
        Require(Regex.IsMatch(result.Hash, "^[0-9a-f]{64}$") &&
            result.Size > 0 && result.Size <= 512L * 1048576 && result.Version.Length <= 64,
            "مشخصات فایل انتشار معتبر نیست.");
        return result;
    }
    internal static void VerifyArchive(string path, WindowsRelease release) {
        using (var stream = File.OpenRead(path)) VerifyArchive(stream, release);
    }
    /// <summary>
    /// The stream must be seekable. It is rewound before hashing and again afterwards, so the
    /// caller can read it from the start.
    /// </summary>
    internal static void VerifyArchive(Stream input, WindowsRelease release) {
        input.Position = 0;
        // The length check runs first, so an archive of the wrong size fails without being hashed.
        Require(input.Length == release.Size && Hash(input) == release.Hash, "اندازه یا هش بستهٔ دریافتی معتبر نیست.");
        input.Position = 0;
    }
}

/// <summary>
/// Holds the fields ParseVerifiedPayload has accepted; Expires is in the same seconds as its now
/// argument.
/// </summary>
internal sealed class WindowsRelease {
    internal long Build;
    internal long Minimum;
    internal long Size;
    internal long Expires;
    internal string Version;
    internal string Url;
    internal string Hash;
}

static class PortableLauncher {
    /// <summary>
    /// A folder counts as installed only when every listed file exists. The forward-slash entries
    /// are joined to the folder with Path.Combine.
    /// </summary>
    internal static readonly string[] RequiredFiles = {
        "zalviNex.exe", "zalvinex-desktop.exe", "zalvinex-recovery.exe", "zalvinex-update.exe",
        "zalvinex-maintenance.exe", "zalvinexcore.exe", "sing-box.exe", "zalvinex-network.dll",
        "flutter_windows.dll", "data/icudtl.dat", "data/app.so", "data/flutter_assets/AssetManifest.bin",
        "xray/geoip.dat", "xray/geosite.dat"
    };
    internal static string Hash(Stream input) { return WindowsUpdateManifest.Hash(input); }
    /// <summary>
    /// Walks from the full path up to the root and rejects any existing component that is a reparse
    /// point, such as a symbolic link or junction. Components that do not exist yet are skipped, so
    /// not-yet-created paths can be checked. The loop ends when GetDirectoryName returns null at
    /// the root.
    /// </summary>
    internal static void CheckPath(string path) {
        string full = Path.GetFullPath(path);
        for (string current = full; current != null; current = Path.GetDirectoryName(current)) {
            if (File.Exists(current) || Directory.Exists(current))
                WindowsUpdateManifest.Require((File.GetAttributes(current) & FileAttributes.ReparsePoint) == 0,
                    "مسیر برنامه نباید پیوند یا پوشهٔ هدایت‌شده باشد.");
        }
    }
    internal static int CachedBuild(string target) {
        CheckPath(target);
        if (!Directory.Exists(target)) return 0;
        foreach (string item in RequiredFiles) {
            string path = Path.Combine(target, item);
            CheckPath(path);
            if (!File.Exists(path)) return 0;
        }
        return FileVersionInfo.GetVersionInfo(Path.Combine(target, "zalviNex.exe")).FilePrivatePart;
    }
    /// <summary>
    /// Matches processes by name, then by full executable path, ignoring case. A process that exits
    /// while being inspected is skipped. A module that cannot be read counts as an unknown state
    /// and stops the launch.
    /// </summary>
    internal static bool Running(string target) {
        string executable = Path.Combine(Path.GetFullPath(target), "zalviNex.exe");
        foreach (Process process in Process.GetProcessesByName("zalviNex")) {
            using (process) {
                try {
                    if (string.Equals(process.MainModule.FileName, executable, StringComparison.OrdinalIgnoreCase))
                        return true;
                } catch (InvalidOperationException) {
                } catch (Win32Exception) {
                    throw new InvalidOperationException("وضعیت برنامه قابل بررسی نیست؛ از Tray خروج کامل بزنید و دوباره تلاش کنید.");
                }
            }
        }
        return false;
    }
    internal static string Prepare(string target, int build, string archiveHash,
        Func<Stream> openArchive, Func<string, bool> running) {
        // Trimming the trailing separator lets the stage suffix join the folder name, and lets
        // "C:\" be caught as a drive root, since both sides trim to "C:".
        target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        WindowsUpdateManifest.Require(build > 0 && target != Path.GetPathRoot(target).TrimEnd(Path.DirectorySeparatorChar),
            "مسیر یا نسخهٔ برنامه معتبر نیست.");
        int current = CachedBuild(target);
        // An installed build equal to or newer than the embedded one is kept, so this never
        // downgrades.
        if (current >= build) return target;
        WindowsUpdateManifest.Require(!running(target), "برنامه باز است؛ از Tray خروج کامل بزنید و دوباره تلاش کنید.");
        // The stage is a sibling with a random suffix in the same parent folder, so a later move
        // does not cross volumes.
        string stage = target + ".stage-" + Guid.NewGuid().ToString("N");
        CheckPath(stage);
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        try {
            using (var archive = openArchive()) {
                WindowsUpdateManifest.Require(archive != null && archive.CanSeek && archive.CanRead, "بستهٔ پرتابل خوانده نشد.");
                // Hashing leaves the stream at its end, so it is rewound before extraction.
                WindowsUpdateManifest.Require(string.Equals(Hash(archive), archiveHash, StringComparison.OrdinalIgnoreCase), "بستهٔ پرتابل معتبر نیست.");
                archive.Position = 0;
                WindowsUpdateInstaller.Extract(archive, stage);
            }
            // The extracted executable's build must equal the metadata build exactly, not merely
            // exceed it.
            WindowsUpdateManifest.Require(CachedBuild(stage) == build, "نسخهٔ فایل اجرایی با بستهٔ پرتابل تطابق ندارد.");
            // Extraction takes time, so the running check is repeated just before the target is
            // replaced.
            WindowsUpdateManifest.Require(!running(target), "برنامه باز شد؛ از Tray خروج کامل بزنید و دوباره تلاش کنید.");
            // If the target became current meanwhile, it is kept and the finally block removes the
            // stage.
            if (CachedBuild(target) >= build) return target;
            CheckPath(target);
            // An existing folder is replaced through WindowsUpdateInstaller.Swap. A missing folder
            // receives the stage by a plain move, followed by an icon refresh.
            if (Directory.Exists(target)) WindowsUpdateInstaller.Swap(target, stage, path => true, null);
            else { Directory.Move(stage, target); WindowsUpdateInstaller.RefreshIcons(); }
            return target;
        } finally {
            // After a move into place the stage is gone; otherwise it is removed, so unpacked copies
            // do not pile up when a check fails or the target is kept.
            try { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
    internal static Form FailureDialog(Exception error) {
        var dialog = new Form {
            Text = "zalviNex", StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = true, BackColor = Color.White,
            AutoScaleMode = AutoScaleMode.Font, Font = new Font("Segoe UI", 10F), RightToLeft = RightToLeft.Yes,
            RightToLeftLayout = true, ClientSize = new Size(560, 328), AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink
        };
        dialog.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, Padding = new Padding(28, 24, 28, 24) };
        var heading = new Label { Text = "برنامه باز نشد", AutoSize = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, ForeColor = Color.FromArgb(32, 37, 45), Font = new Font("Segoe UI", 17F, FontStyle.Bold), Margin = new Padding(0, 0, 0, 12) };
        // Require failures show their own text; access denial and every other error get fixed
        // texts.
        string message = error is InvalidOperationException ? error.Message
            : error is UnauthorizedAccessException ? "دسترسی به پوشهٔ برنامه ممکن نیست؛ اجازهٔ دسترسی به فایل‌ها را بررسی کنید."
            : "فایل‌های برنامه در دسترس نیستند. اگر جی‌سرویس باز است، از منوی کنار ساعت «خروج کامل» بزنید و دوباره تلاش کنید.";
        var detail = new Label { Name = "failure-message", Text = message, AutoSize = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.TopLeft, MaximumSize = new Size(504, 0), ForeColor = Color.FromArgb(71, 79, 91), Margin = new Padding(0, 0, 0, 20) };
        var note = new Label { Name = "account-note", Text = "اطلاعات حساب و تنظیمات شما محفوظ است.", BackColor = Color.FromArgb(242, 246, 251), AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(14), Margin = new Padding(0, 0, 0, 24), TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(71, 79, 91), MaximumSize = new Size(504, 0) };
        // Two equal halves with a 12-pixel gap. With right-to-left layout, retry in column 0 sits
        // on the right.
        var buttonRow = new TableLayoutPanel { ColumnCount = 3, RowCount = 1, Height = 42, Width = 504, Dock = DockStyle.Fill, RightToLeft = RightToLeft.Yes, Margin = Padding.Empty };
        buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 12F));
        buttonRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        var retry = new Button { Name = "retry", Text = "تلاش دوباره", DialogResult = DialogResult.Retry, Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0, 104, 224), ForeColor = Color.White, UseVisualStyleBackColor = false, Margin = Padding.Empty, Cursor = Cursors.Hand };
        retry.FlatAppearance.BorderSize = 0;
        var close = new Button { Name = "close", Text = "بستن", DialogResult = DialogResult.Cancel, Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(71, 79, 91), Margin = Padding.Empty, Cursor = Cursors.Hand };
        close.FlatAppearance.BorderColor = Color.FromArgb(215, 221, 230);
        buttonRow.Controls.Add(retry, 0, 0); buttonRow.Controls.Add(close, 2, 0);
        layout.Controls.Add(heading); layout.Controls.Add(detail); layout.Controls.Add(note); layout.Controls.Add(buttonRow);
        dialog.Controls.Add(layout); dialog.AcceptButton = retry; dialog.CancelButton = close;
        // Disposes the fonts and icon created here; the caller's using disposes the form itself.
        dialog.FormClosed += (sender, arguments) => {
            heading.Font.Dispose(); dialog.Font.Dispose();
            if (dialog.Icon != null) dialog.Icon.Dispose();
        };
        return dialog;
    }
    static int Launch(string[] args) {
        WindowsUpdateManifest.Require(args.Length == 0 ||
            (args.Length == 1 && args[0] == "--start-in-tray"), "گزینهٔ اجرای پرتابل معتبر نیست.");
        string[] metadata;
        using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream("zalvinex-portable-metadata"))
        using (var reader = new StreamReader(input, Encoding.UTF8)) metadata = reader.ReadToEnd().Split('\n');
        int build;
        WindowsUpdateManifest.Require(metadata.Length >= 2 && Int32.TryParse(metadata[0].Trim(), out build), "اطلاعات بستهٔ پرتابل معتبر نیست.");
        build = Int32.Parse(metadata[0].Trim());
        // The app always unpacks to a fixed folder under the user's local application data.
        string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "zalviNex", "Portable", "App");
        // A session-wide named mutex taken with a zero timeout makes a second launcher fail at
        // once instead of waiting. An abandoned mutex counts as owned.
        using (var gate = new Mutex(false, "Local\\zalviNex.Portable.Prepare")) {
            bool owns = false;
            try { try { owns = gate.WaitOne(0); } catch (AbandonedMutexException) { owns = true; }
                WindowsUpdateManifest.Require(owns, "آماده‌سازی پرتابل در حال اجراست؛ کمی بعد دوباره تلاش کنید.");
                // The embedded archive is opened only when Prepare finds the installed copy
                // missing or older.
                Prepare(target, build, metadata[1].Trim(), () => Assembly.GetExecutingAssembly().GetManifestResourceStream("zalvinex-portable-archive"), Running);
                // The tray option is passed on only when this launcher got it; the launcher
                // returns without waiting for the child.
                using (var child = Process.Start(new ProcessStartInfo {
                    FileName = Path.Combine(target, "zalviNex.exe"), WorkingDirectory = target,
                    UseShellExecute = true, Arguments = args.Length == 1 ? "--start-in-tray" : ""
                })) WindowsUpdateManifest.Require(child != null, "برنامه شروع نشد.");
            } finally { if (owns) gate.ReleaseMutex(); }
        }
        return 0;
    }
    /// <summary>
    /// Each retry runs all of Launch again. Closing the dialog or choosing close returns 1.
    /// </summary>
    [STAThread] static int Main(string[] args) {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        while (true) {
            try { return Launch(args); }
            catch (Exception error) {
                using (var dialog = FailureDialog(error)) {
                    if (dialog.ShowDialog() != DialogResult.Retry) return 1;
                }
            }
        }
    }
}
