/*
 * Runs a background update cycle. It fetches a signed release manifest, verifies its signature and
 * fields, downloads the archive, checks its size and SHA-256, and then hands it to a separate
 * installer process. All mutable static state is guarded by Gate, and every state change goes
 * through Changed, which pushes a fresh Status snapshot to the callback given to Initialize.
 * Initialize must run first: it loads Preferences, restores an already verified download, and
 * starts a six-hourly timer. WindowsUpdateManifest holds the stateless checks that both the live
 * check and restore-from-disk use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

static class WindowsUpdater
{
    /// <summary>
    /// The public calls, the timer callback and the background task all take this lock before
    /// touching the fields below.
    /// </summary>
    static readonly object Gate = new object();
    /// <summary>
    /// Keys seen here: automatic, highest (largest build accepted so far, below which Verify
    /// refuses any manifest) and minimum (oldest build allowed to connect).
    /// </summary>
    static Dictionary<string, object> Preferences;
    /// <summary>
    /// Values set in this class: idle, checking, available, downloading, ready, current, error,
    /// installing.
    /// </summary>
    static string State = "idle";
    static WindowsRelease Latest;
    /// <summary>
    /// Non-null only while a check or download task runs. Start uses it as the busy flag, and the
    /// task compares identity with it to know whether it still owns the update.
    /// </summary>
    static CancellationTokenSource Cancellation;
    static Timer Schedule;
    static string Message;
    static double Progress;
    static Action<Dictionary<string, object>> Publish;

    internal static string DirectoryPath { get { return Path.Combine(WindowsOwner.DirectoryPath, "Updates-stable"); } }
    static string ManifestPath { get { return Path.Combine(DirectoryPath, "latest.json"); } }
    static string ArchivePath { get { return Path.Combine(DirectoryPath, "update.zip"); } }
    static int CurrentBuild { get { return FileVersionInfo.GetVersionInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zalviNex.exe")).FilePrivatePart; } }
    static bool Automatic { get { return WindowsOwner.Flag(Preferences, "automatic"); } }
    static long Highest { get { return Preferences.ContainsKey("highest") ? WindowsOwner.Number(Preferences, "highest") : CurrentBuild; } }

    /// <summary>
    /// Revalidates the saved manifest and archive from disk and needs a strictly newer build.
    /// Expected I/O, format and crypto failures just mean "not ready", so a stale or damaged
    /// download is ignored; any other exception type propagates.
    /// </summary>
    static bool RestoreReady()
    {
        try
        {
            if (!File.Exists(ManifestPath) || !File.Exists(ArchivePath)) return false;
            var release = WindowsUpdateManifest.Verify(File.ReadAllText(ManifestPath), CurrentBuild, Highest, WindowsOwner.Now);
            if (release.Build <= CurrentBuild) return false;
            WindowsUpdateManifest.VerifyArchive(ArchivePath, release);
            Latest = release;
            Progress = 1;
            return true;
        }
        catch (Exception error)
        {
            if (error is IOException || error is UnauthorizedAccessException ||
                error is InvalidOperationException || error is ArgumentException ||
                error is FormatException || error is OverflowException ||
                error is CryptographicException) return false;
            throw;
        }
    }

    internal static void Initialize(Action<Dictionary<string, object>> publish)
    {
        lock (Gate)
        {
            Publish = publish;
            WindowsOwner.PrivateDirectory(DirectoryPath);
            // With no saved preferences, automatic updates start off and the rollback floor starts
            // at the current build.
            Preferences = WindowsOwner.ReadProtected("updater-stable.dpapi") ??
                WindowsOwner.Obj("automatic", false, "highest", CurrentBuild);
            if (RestoreReady()) State = "ready";
            // The first timer tick comes six hours after start, not immediately.
            Schedule = new Timer(delegate
            {
                lock (Gate) { if (Automatic) Start(false); }
            }, null, TimeSpan.FromHours(6), TimeSpan.FromHours(6));
        }
    }

    internal static Dictionary<string, object> Status()
    {
        lock (Gate)
        {
            // A ready release whose expiry has passed is dropped here, so a later Install fails
            // its ready check.
            if (State == "ready" && Latest.Expires <= WindowsOwner.Now)
            {
                State = "idle";
                Latest = null;
                Progress = 0;
            }
            var current = FileVersionInfo.GetVersionInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zalviNex.exe"));
            // mandatory is true when the saved minimum exceeds the running build, for example
            // minimum 40 while running 38.
            return WindowsOwner.Obj(
                "type", "updater",
                "state", State,
                "supported", true,
                "automatic", Automatic,
                "currentBuild", CurrentBuild,
                "currentVersionName", current.FileMajorPart + "." + current.FileMinorPart + "." + current.FileBuildPart + "+" + CurrentBuild,
                "latestBuild", Latest == null ? (object)null : Latest.Build,
                "latestVersionName", Latest == null ? (object)null : Latest.Version,
                "mandatory", Preferences.ContainsKey("minimum") && CurrentBuild < WindowsOwner.Number(Preferences, "minimum"),
                "progress", Progress,
                "message", Message,
                "development", false);
        }
    }

    /// <summary>
    /// Throws when a saved minimum exceeds the current build. Before any manifest has been saved
    /// there is no minimum, so nothing is enforced.
    /// </summary>
    internal static void RequireSupportedBuild()
    {
        lock (Gate)
        {
            if (Preferences.ContainsKey("minimum"))
                WindowsUpdateManifest.RequireBuild(CurrentBuild, WindowsOwner.Number(Preferences, "minimum"));
        }
    }

    /// <summary>
    /// Callers already hold Gate, and Publish runs while it is still held.
    /// </summary>
    static void Changed(string state, string message = null)
    {
        State = state;
        Message = message;
        if (Publish != null) Publish(Status());
    }

    /// <summary>
    /// Exception type takes priority over stage. For example, UnauthorizedAccessException while
    /// downloading yields the permission message, not the download one.
    /// </summary>
    internal static string FailureMessage(string stage, Exception error)
    {
        if (error is UnauthorizedAccessException)
            return "اجازهٔ ذخیرهٔ فایل به‌روزرسانی وجود ندارد؛ دسترسی پوشهٔ برنامه را بررسی کن.";
        if (error is AuthenticationException)
            return "ارتباط امن با سرور به‌روزرسانی تأیید نشد؛ تاریخ و ساعت ویندوز را بررسی کن.";
        if (stage == "verifying")
            return "اعتبار نسخه یا فایل به‌روزرسانی تأیید نشد؛ دوباره بررسی و دریافت کن.";
        if (stage == "saving")
            return "ذخیرهٔ به‌روزرسانی انجام نشد؛ فضای خالی و دسترسی پوشه را بررسی کن.";
        if (stage == "downloading")
            return "دانلود به‌روزرسانی کامل نشد؛ اتصال اینترنت را بررسی و دوباره تلاش کن.";
        return "بررسی نسخهٔ جدید انجام نشد؛ اتصال اینترنت را بررسی و دوباره تلاش کن.";
    }

    /// <summary>
    /// The flag is persisted before the check starts. Because Automatic is now true, the check it
    /// triggers also downloads.
    /// </summary>
    internal static Dictionary<string, object> SetAutomatic(bool enabled)
    {
        lock (Gate)
        {
            Preferences["automatic"] = enabled;
            WindowsOwner.SaveProtected("updater-stable.dpapi", Preferences);
            if (enabled) Start(false);
            return Status();
        }
    }

    /// <summary>
    /// Returns a snapshot at once while the work continues on a pool thread. It does nothing if a
    /// task is already running or an install has begun. When already ready, the state stays ready
    /// during the recheck instead of showing checking.
    /// </summary>
    internal static Dictionary<string, object> Start(bool download)
    {
        lock (Gate)
        {
            if (Cancellation != null || State == "installing") return Status();
            Cancellation = new CancellationTokenSource();
            var cancellation = Cancellation;
            if (State != "ready") Changed("checking");
            Task.Run(delegate
            {
                // Records the step last entered, so the catch can choose a message and decide
                // whether to fall back to a saved download.
                var stage = "checking";
                try
                {
                    string manifest;
                    using (var copy = new MemoryStream())
                    {
                        WindowsOwner.ReleaseFile(WindowsUpdateManifest.ReleasePath + "/manifest", copy, 65536, cancellation.Token, null);
                        stage = "verifying";
                        // The strict decoder throws on invalid UTF-8. The stage has already moved
                        // to verifying, so that failure is reported as a verification error.
                        manifest = new UTF8Encoding(false, true).GetString(copy.ToArray());
                    }
                    var release = WindowsUpdateManifest.Verify(manifest, CurrentBuild, Highest, WindowsOwner.Now);
                    stage = "saving";
                    lock (Gate)
                    {
                        // Rechecked under Gate so that a Cancel or Install during the network
                        // fetch stops these results from being saved. Highest and minimum are
                        // persisted before the manifest file.
                        cancellation.Token.ThrowIfCancellationRequested();
                        Latest = release;
                        Preferences["highest"] = release.Build;
                        Preferences["minimum"] = release.Minimum;
                        WindowsOwner.SaveProtected("updater-stable.dpapi", Preferences);
                        File.WriteAllText(ManifestPath, manifest, new UTF8Encoding(false));
                        // Verify already requires Build >= CurrentBuild, so equality is the only
                        // "no update" case.
                        if (release.Build == CurrentBuild) { Changed("current"); return; }
                        if (File.Exists(ArchivePath))
                        {
                            // A leftover archive is reused when it matches the new manifest. A
                            // size or hash mismatch is swallowed and leads to a fresh download,
                            // while I/O errors still reach the catch.
                            try
                            {
                                WindowsUpdateManifest.VerifyArchive(ArchivePath, release);
                                Progress = 1;
                                Changed("ready");
                                return;
                            }
                            catch (InvalidOperationException) { }
                        }
                        var shouldDownload = download || Automatic;
                        Progress = 0;
                        Changed(shouldDownload ? "downloading" : "available");
                        if (!shouldDownload) return;
                    }
                    // The download goes to a separate file, so a partial file never replaces the
                    // verified archive.
                    var part = Path.Combine(DirectoryPath, "download.part");
                    var notified = 0L;
                    stage = "downloading";
                    using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        WindowsOwner.ReleaseFile(new Uri(release.Url).AbsolutePath, output, release.Size, cancellation.Token,
                            delegate(long count)
                            {
                                // Throttles notifications to the first call, the final byte and
                                // steps of at least 1 MiB. With size 3,500,000 the updates come at
                                // 0, about 1,048,576, 2,097,152, 3,145,728 and 3,500,000.
                                if (count != 0 && count - notified < 1048576 && count != release.Size) return;
                                notified = count;
                                lock (Gate)
                                {
                                    Progress = (double)count / release.Size;
                                    Changed("downloading");
                                }
                            });
                    }
                    cancellation.Token.ThrowIfCancellationRequested();
                    stage = "verifying";
                    // Hashing happens outside the lock so status calls are not blocked during it.
                    WindowsUpdateManifest.VerifyArchive(part, release);
                    lock (Gate)
                    {
                        cancellation.Token.ThrowIfCancellationRequested();
                        stage = "saving";
                        // The old archive is deleted first because File.Move throws when the
                        // destination exists.
                        if (File.Exists(ArchivePath)) File.Delete(ArchivePath);
                        File.Move(part, ArchivePath);
                        Progress = 1;
                        Changed("ready");
                    }
                }
                catch (Exception error)
                {
                    lock (Gate)
                    {
                        // Install sets Cancellation to null, so a mismatch means Install has taken
                        // over and this task must stay silent. A failed check with a valid saved
                        // download falls back to ready, and a cancelled run returns to available
                        // if a release is known.
                        if (Cancellation != cancellation) return;
                        if (stage == "checking" && RestoreReady()) Changed("ready");
                        else if (cancellation.IsCancellationRequested) Changed(Latest == null ? "idle" : "available");
                        else Changed("error", FailureMessage(stage, error));
                    }
                }
                finally
                {
                    lock (Gate)
                    {
                        // The field is cleared only if it still holds this task's source, but the
                        // source is always disposed here.
                        if (Cancellation == cancellation) Cancellation = null;
                        cancellation.Dispose();
                    }
                }
            });
            return Status();
        }
    }

    /// <summary>
    /// Only signals the task; the task sets the resulting state itself.
    /// </summary>
    internal static Dictionary<string, object> Cancel()
    {
        lock (Gate)
        {
            if (Cancellation != null) Cancellation.Cancel();
            return Status();
        }
    }

    /// <summary>
    /// Requires the ready state. It detaches and cancels any running task, whose catch then stays
    /// silent, and re-verifies the saved manifest before launching anything.
    /// </summary>
    internal static Dictionary<string, object> Install(int parent, Action disconnect)
    {
        lock (Gate)
        {
            WindowsUpdateManifest.Require(State == "ready", "فایل به‌روزرسانی هنوز آماده نیست.");
            var cancellation = Cancellation;
            Cancellation = null;
            if (cancellation != null) cancellation.Cancel();
            Changed("installing");
            try
            {
                var release = WindowsUpdateManifest.Verify(File.ReadAllText(ManifestPath), CurrentBuild, Highest, WindowsOwner.Now);
                WindowsUpdateManifest.Require(release.Build > CurrentBuild, "نسخهٔ تازه‌تر برای نصب وجود ندارد.");
                var installer = Path.Combine(DirectoryPath, "zalvinex-update.exe");
                // The installer is copied into the update folder and started from there rather
                // than from the program's base directory.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "zalvinex-update.exe"), installer, true);
                // The trailing backslash is trimmed from the base directory because "C:\App\"
                // followed by a closing quote would read as an escaped quote when the installer
                // parses its command line.
                var arguments = "\"" + ManifestPath + "\" \"" + ArchivePath + "\" \"" + AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\') + "\" " + parent + " " + Process.GetCurrentProcess().Id + " " + Highest;
                var info = new ProcessStartInfo(installer, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = DirectoryPath,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.UTF8
                };
                using (var process = Process.Start(info))
                {
                    WindowsUpdateManifest.Require(process != null, "ابزار نصب به‌روزرسانی باز نشد.");
                    using (var input = process.StandardInput)
                    {
                        // Handshake: waits up to 30 seconds for the installer's first output line,
                        // and any line other than "ready" becomes the error text. Only then is
                        // disconnect called and "install" sent. Disposing the input stream closes
                        // the installer's standard input.
                        var preparation = process.StandardOutput.ReadLineAsync();
                        WindowsUpdateManifest.Require(preparation.Wait(30000), "آماده‌سازی نصب طول کشید؛ فضای خالی و دسترسی پوشه را بررسی کن.");
                        WindowsUpdateManifest.Require(preparation.Result == "ready", preparation.Result ?? "آماده‌سازی نصب انجام نشد.");
                        disconnect();
                        input.WriteLine("install");
                        input.Flush();
                    }
                }
                return Status();
            }
            catch (Exception error)
            {
                // InvalidOperationException messages come from Require and are already meant for
                // the user; other exceptions get the saving message.
                var reason = error is InvalidOperationException ? error.Message : FailureMessage("saving", error);
                Changed("error", reason);
                return Status();
            }
        }
    }

    internal static void Stop()
    {
        lock (Gate)
        {
            if (Schedule != null) Schedule.Dispose();
            if (Cancellation != null) Cancellation.Cancel();
        }
    }
}

/// <summary>
/// Filled only by ParseVerifiedPayload, after the signature and field checks have passed.
/// </summary>
sealed class WindowsRelease
{
    internal long Build;
    internal long Minimum;
    internal long Size;
    internal long Expires;
    internal string Version;
    internal string Url;
    internal string Hash;
}

static class WindowsUpdateManifest
{
    /// <summary>
    /// Pinned SHA-256 of the embedded certificate in lowercase hex; the envelope's key_id must
    /// equal it as well.
    /// </summary>
    internal const string CertificateHash = "7dafe8f8b7335d0dc8e9ead95cb844e6c551a547136b42f6ea3c9a4f8fac425d";
    internal const string Channel = "stable";
    internal const string ReleasePath = "/api/app/v1/releases/windows/stable";
    /// <summary>
    /// Shared instance; Decode locks on it so concurrent callers never use it at the same time.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 16 };

    internal static void Require(bool value, string message)
    {
        if (!value) throw new InvalidOperationException(message);
    }

    internal static void RequireBuild(long current, long minimum)
    {
        Require(current >= minimum, "برای اتصال، به‌روزرسانی برنامه الزامی است.");
    }

    internal static Dictionary<string, object> Decode(string value)
    {
        lock (Json)
        {
            var data = Json.Deserialize<Dictionary<string, object>>(value);
            Require(data != null, "ساختار انتشار معتبر نیست.");
            return data;
        }
    }

    internal static string Text(Dictionary<string, object> value, string key)
    {
        object result;
        Require(value.TryGetValue(key, out result) && result is string, "ساختار انتشار معتبر نیست.");
        return (string)result;
    }

    /// <summary>
    /// JavaScriptSerializer yields int or long for whole numbers, so decimals, strings and booleans
    /// are rejected.
    /// </summary>
    internal static long Number(Dictionary<string, object> value, string key)
    {
        object result;
        Require(value.TryGetValue(key, out result) && (result is int || result is long), "عدد انتشار معتبر نیست.");
        return Convert.ToInt64(result);
    }

    /// <summary>
    /// Lowercase hex with no dashes, the form that ParseVerifiedPayload's pattern and the manifest
    /// hashes use.
    /// </summary>
    internal static string Hash(Stream stream)
    {
        using (var sha = SHA256.Create())
        {
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Accepts base64url by mapping '-' and '_' back and padding to a multiple of 4. A 6-character
    /// input becomes (6+3)/4*4 = 8 characters with two '='.
    /// </summary>
    static byte[] Unbase64(string value)
    {
        Require(value.Length <= 65536, "انتشار بیش از اندازه است.");
        value = value.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(value.PadRight((value.Length + 3) / 4 * 4, '='));
    }

    /// <summary>
    /// The order matters: envelope fields, pinned certificate hash, payload size, then the RSA
    /// SHA-256 signature over the raw payload bytes. The payload is decoded and parsed only after
    /// the signature passes.
    /// </summary>
    internal static WindowsRelease Verify(string envelope, long current, long highest, long now)
    {
        var data = Decode(envelope);
        Require(Text(data, "algorithm") == "SHA256withRSA" && Text(data, "key_id") == CertificateHash, "کلید انتشار معتبر نیست.");
        byte[] certificateBytes;
        using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("zalvinex-update-cert"))
        {
            Require(stream != null && stream.Length <= 16384, "گواهی انتشار پیدا نشد.");
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                certificateBytes = memory.ToArray();
            }
        }
        using (var stream = new MemoryStream(certificateBytes))
        {
            Require(Hash(stream) == CertificateHash, "گواهی انتشار معتبر نیست.");
        }
        var payloadBytes = Unbase64(Text(data, "payload"));
        Require(payloadBytes.Length <= 16384, "اطلاعات انتشار بیش از اندازه است.");
        using (var certificate = new X509Certificate2(certificateBytes))
        using (var key = (RSACryptoServiceProvider)certificate.PublicKey.Key)
        {
            Require(key.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), Unbase64(Text(data, "signature"))), "امضای انتشار معتبر نیست.");
        }
        return ParseVerifiedPayload(Decode(new UTF8Encoding(false, true).GetString(payloadBytes)), current, highest, now);
    }

    /// <summary>
    /// The build must be at least both the current build and the highest accepted. With current 38
    /// and highest 40, build 39 fails while 40 passes, so re-fetching the same manifest still
    /// succeeds.
    /// </summary>
    internal static WindowsRelease ParseVerifiedPayload(Dictionary<string, object> data, long current, long highest, long now)
    {
        Require(Text(data, "platform") == "windows" && Text(data, "abi") == "x64" &&
            Text(data, "package_name") == "com.zalvinex.windows" && Text(data, "channel") == Channel,
            "انتشار مخصوص این نسخهٔ ویندوز نیست.");
        var release = new WindowsRelease
        {
            Build = Number(data, "version_code"),
            Minimum = Number(data, "minimum_build"),
            Version = Text(data, "version_name"),
            Url = Text(data, "archive_url"),
            Hash = Text(data, "sha256"),
            Size = Number(data, "size"),
            Expires = Number(data, "expires_at")
        };
        var publishedAt = Number(data, "published_at");
        Require(release.Build >= current && release.Build >= highest && release.Build <= 65535 &&
            release.Minimum >= 1 && release.Minimum <= release.Build, "نسخهٔ انتشار قدیمی یا نامعتبر است.");
        // Publication may be up to 300 ahead of now, and the expiry must come after both now and
        // publication, within the fixed window.
        Require(publishedAt > 0 && publishedAt <= now + 300 && release.Expires > now &&
            release.Expires > publishedAt && release.Expires - publishedAt <= 7776000,
            "اطلاعات انتشار منقضی یا نامعتبر است.");
        // The archive URL must be exactly the expected one for this build. The download later uses
        // only its absolute path.
        Require(release.Url == "https://panel.zalvinex.example" + ReleasePath + "/" + release.Build + "/zip",
            "نشانی دریافت انتشار مجاز نیست.");
        Require(Regex.IsMatch(release.Hash, "^[0-9a-f]{64}$") && release.Size > 0 &&
            release.Size <= 512 * 1024 * 1024 && release.Version.Length <= 64, "مشخصات فایل انتشار معتبر نیست.");
        return release;
    }

    internal static void VerifyArchive(string path, WindowsRelease release)
    {
        using (var stream = File.OpenRead(path)) VerifyArchive(stream, release);
    }

    /// <summary>
    /// Length is compared before hashing, and the stream is rewound before and after, so it must be
    /// seekable and callers can reuse it.
    /// </summary>
    internal static void VerifyArchive(Stream input, WindowsRelease release)
    {
        input.Position = 0;
        Require(input.Length == release.Size && Hash(input) == release.Hash, "اندازه یا هش بستهٔ دریافتی معتبر نیست.");
        input.Position = 0;
    }
}
