/*
 * Deletes one fixed portable program folder once the program's processes have exited. Main reads a
 * target path and two process ids, checks that the path equals a fixed folder under local
 * application data, then calls RemoveWhenReady with a callback that waits on both processes.
 * RemoveWhenReady waits, takes a named mutex, checks the folder again, renames it to a sibling
 * with a GUID suffix and deletes that renamed tree. CheckPath guards each step by rejecting
 * reparse points. Any failure ends in a warning message box and exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal static class WindowsPortableMaintenance {
    /// <summary>
    /// The "Local\" prefix scopes the mutex to the current session. RemoveWhenReady takes it so
    /// that removal and preparation cannot run at the same time.
    /// </summary>
    internal const string PreparationMutex = @"Local\zalviNex.Portable.Prepare";

    /// <summary>
    /// Rejects empty or relative paths and paths with a quote, CR, LF or NUL. It returns the full
    /// path with trailing separators trimmed, so "C:\X\App\" becomes "C:\X\App".
    /// </summary>
    internal static string Normalize(string path) {
        if (string.IsNullOrWhiteSpace(path) ||
            !Path.IsPathRooted(path) ||
            path.IndexOfAny(new[] {'"', '\r', '\n', '\0'}) >= 0) {
            throw new InvalidOperationException("مسیر نسخهٔ پرتابل معتبر نیست.");
        }

        string root = Path.GetPathRoot(path);
        // Only drive-letter roots pass. "C:foo" has root "C:" of length 2, and a UNC root has '\'
        // at index 1, so both are rejected.
        if (root.Length < 3 || root[1] != ':' || (root[2] != '\\' && root[2] != '/')) {
            throw new InvalidOperationException("نسخهٔ پرتابل باید در مسیر محلی مشخص\u200Cشده باشد.");
        }

        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>
    /// Both sides are normalized and compared case-insensitively, so "c:\x\app\" matches
    /// "C:\X\App". The returned form is the one later steps compare and combine against.
    /// </summary>
    internal static string ValidateTarget(string target, string expectedTarget) {
        string normalizedTarget = Normalize(target);
        if (!string.Equals(normalizedTarget, Normalize(expectedTarget), StringComparison.OrdinalIgnoreCase)) {
            throw new InvalidOperationException("حذف فقط برای پوشهٔ مشخص نسخهٔ پرتابل مجاز است.");
        }

        CheckPath(normalizedTarget);
        return normalizedTarget;
    }

    /// <summary>
    /// Walks from the full path up through each parent until GetDirectoryName returns null past the
    /// root. Missing components are skipped, so a path that does not exist yet passes. Any existing
    /// component that is a reparse point throws.
    /// </summary>
    internal static void CheckPath(string path) {
        string full = Path.GetFullPath(path);
        for (string current = full; current != null; current = Path.GetDirectoryName(current)) {
            FileAttributes attributes;
            try {
                attributes = File.GetAttributes(current);
            } catch (FileNotFoundException) {
                continue;
            } catch (DirectoryNotFoundException) {
                continue;
            }

            if ((attributes & FileAttributes.ReparsePoint) != 0) {
                throw new InvalidOperationException("حذف انجام نشد؛ مسیر برنامه یا یکی از پوشه\u200Cهای آن پیوند یا هدایت\u200Cشده است.");
            }
        }
    }

    /// <summary>
    /// Scans the whole tree before anything is deleted, so a link anywhere aborts with nothing
    /// removed. It only descends into a directory after CheckPath has cleared it.
    /// </summary>
    private static void CheckTree(string directory) {
        CheckPath(directory);
        foreach (string entry in Directory.GetFileSystemEntries(directory)) {
            CheckPath(entry);
            if ((File.GetAttributes(entry) & FileAttributes.Directory) != 0) {
                CheckTree(entry);
            }
        }
    }

    /// <summary>
    /// Repeats the checks right before each delete. Files are removed first, then subfolders
    /// recursively, then the folder itself.
    /// </summary>
    private static void DeleteTree(string directory) {
        CheckPath(directory);
        foreach (string entry in Directory.GetFileSystemEntries(directory)) {
            CheckPath(entry);
            if ((File.GetAttributes(entry) & FileAttributes.Directory) != 0) {
                DeleteTree(entry);
            } else {
                CheckPath(entry);
                File.Delete(entry);
            }
        }

        CheckPath(directory);
        // The non-recursive delete fails rather than removing anything that appeared in the folder
        // during the loop.
        Directory.Delete(directory, false);
    }

    /// <summary>
    /// A missing target counts as success and deletes nothing.
    /// </summary>
    internal static void DeleteValidated(string target, string expectedTarget) {
        target = ValidateTarget(target, expectedTarget);
        if (!Directory.Exists(target)) {
            return;
        }

        CheckTree(target);
        DeleteTree(target);
    }

    /// <summary>
    /// One stopwatch shares the timeout across both waits. With 60000 ms, if the first process
    /// takes 45000 ms, the second gets 15000 ms.
    /// </summary>
    internal static void WaitForProcesses(int uiPid, int ownerPid, int timeoutMilliseconds) {
        if (uiPid <= 0 || ownerPid <= 0 || uiPid == ownerPid) {
            throw new InvalidOperationException("شناسهٔ پردازش\u200Cهای برنامه معتبر نیست.");
        }
        Stopwatch watch = Stopwatch.StartNew();
        foreach (int pid in new[] {uiPid, ownerPid}) {
            Process process;
            try {
                // An ArgumentException here means no process has that id, so it is treated as
                // already exited.
                process = Process.GetProcessById(pid);
            } catch (ArgumentException) {
                continue;
            }
            using (process) {
                // Caps elapsed time before the int cast and clamps at zero. A late second wait
                // then polls once instead of getting a negative timeout.
                int remaining = Math.Max(0, timeoutMilliseconds - (int)Math.Min(int.MaxValue, watch.ElapsedMilliseconds));
                if (!process.WaitForExit(remaining)) {
                    throw new InvalidOperationException("حذف انجام نشد؛ برنامه در زمان مقرر بسته نشد. از Tray خروج کامل بزنید و دوباره تلاش کنید.");
                }
            }
        }
    }

    /// <summary>
    /// Uses the real process check. The overload below takes the check as a delegate.
    /// </summary>
    internal static void RemoveWhenReady(string target, string expectedTarget, Action waitForExit, string mutexName, int mutexTimeoutMilliseconds) {
        RemoveWhenReady(target, expectedTarget, waitForExit, mutexName, mutexTimeoutMilliseconds, Running);
    }

    /// <summary>
    /// This reports true when a live zalviNex process runs zalviNex.exe from one of the given
    /// folders. If a process cannot be inspected, it throws instead of reporting false.
    /// </summary>
    private static bool Running(string[] directories) {
        Process[] processes = Process.GetProcessesByName("zalviNex");
        bool found = false;
        try {
            foreach (Process candidate in processes) {
                string path;
                try {
                    // An InvalidOperationException from HasExited or MainModule is caught below.
                    // There, a second HasExited tells a process that just exited apart from one
                    // that cannot be read.
                    if (candidate.HasExited) {
                        continue;
                    }
                    path = candidate.MainModule.FileName;
                } catch (InvalidOperationException) {
                    if (candidate.HasExited) {
                        continue;
                    }
                    throw new InvalidOperationException("حذف انجام نشد؛ وضعیت اجرای برنامه قابل بررسی نیست.");
                } catch (System.ComponentModel.Win32Exception) {
                    throw new InvalidOperationException("حذف انجام نشد؛ وضعیت اجرای برنامه قابل بررسی نیست. از Tray خروج کامل بزنید.");
                }

                foreach (string directory in directories) {
                    // Directories are expected in normalized form, so the executable path joined
                    // onto them matches Normalize(path) exactly.
                    if (string.Equals(Normalize(path), Path.Combine(directory, "zalviNex.exe"), StringComparison.OrdinalIgnoreCase)) {
                        found = true;
                        break;
                    }
                }
                if (found) {
                    break;
                }
            }
        } finally {
            // Disposes every handle from GetProcessesByName, including any left unvisited after
            // the early break.
            foreach (Process process in processes) {
                process.Dispose();
            }
        }

        return found;
    }

    /// <summary>
    /// Requires the renamed path to share the original's parent. Its leaf must be the original leaf
    /// plus ".removing-" plus a 32-hex-digit GUID, e.g. "App" becomes "App.removing-" followed by
    /// the digits.
    /// </summary>
    internal static string ValidateRemovalPath(string original, string renamed) {
        original = Normalize(original);
        renamed = Normalize(renamed);
        string prefix = Path.GetFileName(original) + ".removing-";
        string leaf = Path.GetFileName(renamed);
        Guid token;
        if (!string.Equals(Path.GetDirectoryName(original), Path.GetDirectoryName(renamed), StringComparison.OrdinalIgnoreCase) ||
            !leaf.StartsWith(prefix, StringComparison.Ordinal) ||
            !Guid.TryParseExact(leaf.Substring(prefix.Length), "N", out token)) {
            throw new InvalidOperationException("مسیر موقت حذف نسخهٔ پرتابل معتبر نیست.");
        }

        CheckPath(renamed);
        return renamed;
    }

    internal static void RemoveWhenReady(string target, string expectedTarget, Action waitForExit, string mutexName, int mutexTimeoutMilliseconds, Func<string[], bool> running) {
        target = ValidateTarget(target, expectedTarget);
        // Waits for the processes before taking the mutex, so the mutex timeout covers only the
        // preparation lock.
        waitForExit();
        using (Mutex mutex = new Mutex(false, mutexName)) {
            bool owned = false;
            try {
                try {
                    owned = mutex.WaitOne(mutexTimeoutMilliseconds);
                } catch (AbandonedMutexException) {
                    owned = true;
                }
                if (!owned) {
                    throw new InvalidOperationException("حذف انجام نشد؛ آماده\u200Cسازی نسخهٔ پرتابل هنوز مشغول است. کمی بعد دوباره تلاش کنید.");
                }

                // Validates and checks existence again, because the folder may have changed during
                // both waits.
                target = ValidateTarget(target, expectedTarget);
                if (!Directory.Exists(target)) {
                    return;
                }
                if (running(new[] {target})) {
                    throw new InvalidOperationException("حذف انجام نشد؛ برنامه دوباره باز شده است. از Tray خروج کامل بزنید.");
                }

                CheckTree(target);
                // Moving the folder away from its expected path means a new launch from that path
                // cannot load files that are being deleted. After the move, the running check
                // covers both names.
                string removable = ValidateRemovalPath(target, target + ".removing-" + Guid.NewGuid().ToString("N"));
                Directory.Move(target, removable);
                try {
                    ValidateRemovalPath(target, removable);
                    if (running(new[] {target, removable})) {
                        throw new InvalidOperationException("حذف انجام نشد؛ برنامه هنگام حذف دوباره باز شده است. از Tray خروج کامل بزنید.");
                    }
                    CheckTree(removable);
                } catch {
                    CheckPath(target);
                    CheckPath(removable);
                    if (Directory.Exists(target) || File.Exists(target)) {
                        throw new InvalidOperationException("حذف انجام نشد؛ پوشهٔ برنامه دوباره ساخته شده است. فایل\u200Cهای نسخهٔ قبلی در پوشهٔ موقت حذف محفوظ\u200Cاند.");
                    }
                    Directory.Move(removable, target);
                    throw;
                }

                // The expected path passed here is the validated renamed path itself, so
                // DeleteValidated's equality check passes.
                DeleteValidated(removable, ValidateRemovalPath(target, removable));
            } finally {
                // Releases only when owned, since ReleaseMutex on an unowned mutex throws.
                if (owned) {
                    mutex.ReleaseMutex();
                }
            }
        }
    }

    /// <summary>
    /// Runs the main thread in a single-threaded apartment, as Windows Forms dialogs expect.
    /// </summary>
    [STAThread]
    internal static int Main(string[] args) {
        try {
            int uiPid;
            int ownerPid;
            // Expects exactly "--remove", the target path, the UI process id and the owner process
            // id.
            if (args.Length != 4 ||
                args[0] != "--remove" ||
                !int.TryParse(args[2], out uiPid) ||
                !int.TryParse(args[3], out ownerPid)) {
                throw new InvalidOperationException("درخواست حذف نسخهٔ پرتابل معتبر نیست؛ حذف را از داخل برنامه انجام دهید.");
            }
            string expected = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"zalviNex\Portable\App");
            string target = ValidateTarget(args[1], expected);
            int currentPid = Process.GetCurrentProcess().Id;
            // Refuses its own id, because waiting for itself would always time out.
            if (uiPid == currentPid || ownerPid == currentPid) {
                throw new InvalidOperationException("شناسهٔ پردازش حذف معتبر نیست.");
            }

            RemoveWhenReady(target, expected, delegate {
                WaitForProcesses(uiPid, ownerPid, 60000);
            }, PreparationMutex, 60000);
            return 0;
        } catch (Exception ex) {
            // Only InvalidOperationException messages are shown as written. Any other exception
            // gets a generic message.
            string message = ex is InvalidOperationException ? ex.Message : "حذف نسخهٔ پرتابل کامل نشد؛ دسترسی پوشه و بسته\u200Cبودن برنامه را بررسی کنید و دوباره تلاش کنید.";
            MessageBox.Show(message + "\nاطلاعات حساب و تنظیمات شخصی حذف نشده\u200Cاند.", "حذف نسخهٔ پرتابل جی\u200Cسرویس", MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            return 1;
        }
    }
}
