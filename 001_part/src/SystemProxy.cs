/*
 * Sets the current user's WinINet per-connection proxy to a local HTTP/HTTPS port and later puts
 * the earlier settings back. Apply reads the live settings and saves them to a protected file,
 * together with the new values and an owner key. It then starts a copy of the running executable
 * as a watcher, writes the new settings and checks them. The watcher process runs Watch, which
 * waits until the owner or the core process exits and then calls Restore with that owner key.
 * Apply and Restore both hold a per-user named mutex, and Forget clears the static Applied and
 * Watcher fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

internal static class SystemProxy {
    private const int PerConnection = 75;
    /// <summary>
    /// Order matters: index i is sent as option id i + 1 by Set and Read, and index 0 is the only
    /// integer value while the other three are strings.
    /// </summary>
    private static readonly string[] Names = new string[] { "flags", "server", "bypass", "pac" };
    /// <summary>
    /// Values this process wrote in ApplyLocked; null means nothing is applied here, which
    /// ApplyLocked requires and IsApplied checks.
    /// </summary>
    private static Dictionary<string, object> Applied;
    private static Process Watcher;

    // The native value is a union with a FILETIME, so an entry takes 12 bytes in a 32-bit process.
    // Size is only a minimum: a 64-bit process keeps its 16.
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    private struct Option { internal int Id; internal IntPtr Value; }
    /// <summary>
    /// Size must hold the marshalled size of this struct before each call, and Options points to
    /// Count contiguous Option entries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct OptionList { internal int Size; internal IntPtr Connection; internal int Count; internal int Error; internal IntPtr Options; }
    [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool InternetQueryOption(IntPtr handle, int option, ref OptionList buffer, ref int length);
    [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr handle, int option, ref OptionList buffer, int length);
    /// <summary>
    /// Same export as InternetSetOption but with a raw pointer buffer, so option calls that carry
    /// no data can be made.
    /// </summary>
    [DllImport("wininet.dll", EntryPoint = "InternetSetOptionW", SetLastError = true)]
    private static extern bool Notify(IntPtr handle, int option, IntPtr buffer, int length);
    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalFree(IntPtr value);

    internal static bool WatcherAlive {
        get { return Watcher != null && !Watcher.HasExited; }
    }

    /// <summary>
    /// First queries with the alternate id for the flags entry; if that call fails it queries again
    /// with plain ids, and only a second failure throws.
    /// </summary>
    internal static Dictionary<string, object> Read() {
        return Read(true) ?? Read(false);
    }

    private static Dictionary<string, object> Read(bool uiFlags) {
        int size = Marshal.SizeOf(typeof(Option));
        IntPtr buffer = Marshal.AllocHGlobal(size * 4);
        Option[] options = new Option[4];
        try {
            for (int i = 0; i < 4; i++) {
                // With uiFlags the ids are 10, 2, 3, 4; without it they are 1, 2, 3, 4. Each Value
                // starts at zero.
                options[i] = new Option { Id = i == 0 && uiFlags ? 10 : i + 1 };
                Marshal.StructureToPtr(options[i], IntPtr.Add(buffer, i * size), false);
            }
            OptionList list = new OptionList {
                Size = Marshal.SizeOf(typeof(OptionList)),
                Count = 4,
                Options = buffer
            };
            int length = list.Size;
            bool ok = InternetQueryOption(IntPtr.Zero, PerConnection, ref list, ref length);
            // A failed first attempt returns null without throwing so the public Read can retry.
            if (!ok && uiFlags) return null;
            WindowsOwner.Require(ok, "خواندن پراکسی ویندوز انجام نشد.");
            Dictionary<string, object> values = WindowsOwner.Obj();
            for (int i = 0; i < 4; i++) {
                options[i] = (Option)Marshal.PtrToStructure(IntPtr.Add(buffer, i * size), typeof(Option));
                // Flags are stored as a boxed int and the strings as text, with a null pointer
                // read as "".
                values[Names[i]] = i == 0 ? (object)options[i].Value.ToInt32() : Marshal.PtrToStringUni(options[i].Value) ?? "";
            }
            return values;
        } finally {
            // Starts at 1 because entry 0 holds an integer, not a pointer. After a failed query
            // the Values are still zero, so only the buffer is freed.
            for (int i = 1; i < 4; i++)
                if (options[i].Value != IntPtr.Zero) GlobalFree(options[i].Value);
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Writes only the Names keys present in values, packed from the front in Names order, so a
    /// partial dictionary such as the result of RestoreOptions changes just those options. String
    /// copies live in unmanaged memory until the finally block.
    /// </summary>
    private static void Set(Dictionary<string, object> values) {
        int size = Marshal.SizeOf(typeof(Option));
        IntPtr buffer = Marshal.AllocHGlobal(size * values.Count);
        List<IntPtr> strings = new List<IntPtr>();
        try {
            int count = 0;
            for (int i = 0; i < Names.Length; i++) {
                if (!values.ContainsKey(Names[i])) continue;
                IntPtr value;
                if (i == 0) value = new IntPtr(WindowsOwner.Number(values, "flags"));
                else {
                    value = Marshal.StringToHGlobalUni(WindowsOwner.Text(values, Names[i], ""));
                    strings.Add(value);
                }
                Marshal.StructureToPtr(new Option { Id = i + 1, Value = value }, IntPtr.Add(buffer, count * size), false);
                count++;
            }
            OptionList list = new OptionList { Size = Marshal.SizeOf(typeof(OptionList)), Count = count, Options = buffer };
            WindowsOwner.Require(InternetSetOption(IntPtr.Zero, PerConnection, ref list, list.Size), "تنظیم پراکسی ویندوز انجام نشد.");
            // After the settings are written, two notification calls follow with no buffer; their
            // results are not checked.
            Notify(IntPtr.Zero, 39, IntPtr.Zero, 0);
            Notify(IntPtr.Zero, 37, IntPtr.Zero, 0);
        } finally {
            foreach (IntPtr value in strings) Marshal.FreeHGlobal(value);
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Uses object.Equals on all four keys, so boxed ints compare by value; both dictionaries must
    /// hold every key or the indexer throws.
    /// </summary>
    internal static bool Equal(Dictionary<string, object> first, Dictionary<string, object> second) {
        return Names.All(delegate(string key) { return Equals(first[key], second[key]); });
    }

    private static Mutex Enter() {
        // The name carries the user's SID under the Local prefix, so the owner and its watcher
        // process share one gate per user in the session.
        Mutex gate = new Mutex(false, "Local\\zalviNex.Windows.Proxy." + WindowsIdentity.GetCurrent().User.Value);
        try {
            // On a 15-second timeout the handle is disposed and the caller gets an exception
            // instead of a held mutex.
            if (!gate.WaitOne(15000)) {
                gate.Dispose();
                throw new InvalidOperationException("پراکسی در حال بازیابی است؛ دوباره تلاش کنید.");
            }
        } catch (AbandonedMutexException) {}
        return gate;
    }

    /// <summary>
    /// The mutex is released in finally before the using block disposes it, even when ApplyLocked
    /// throws.
    /// </summary>
    internal static void Apply(int port, Process core) {
        using (Mutex gate = Enter()) {
            try {
                ApplyLocked(port, core);
            } finally {
                gate.ReleaseMutex();
            }
        }
    }

    private static void ApplyLocked(int port, Process core) {
        WindowsOwner.Require(Applied == null, "پراکسی از قبل فعال است.");
        Dictionary<string, object> previous = Read();
        Dictionary<string, object> next = WindowsOwner.Obj("flags", 3,
            "server", "http=127.0.0.1:" + port + ";https=127.0.0.1:" + port,
            "bypass", "localhost;127.*;[::1];<local>", "pac", "");
        using (Process owner = Process.GetCurrentProcess()) {
            string ownerTicks = owner.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
            string coreTicks = core.StartTime.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture);
            // PIDs are paired with UTC start ticks so a reused PID does not match; owner 1200 and
            // core 1300 give "1200_<ticks>_1300_<ticks>".
            string ownerKey = owner.Id + "_" + ownerTicks + "_" + core.Id + "_" + coreTicks;
            // The file is saved before the watcher starts and before Set, so the previous values
            // can be restored even if this process dies after changing the proxy.
            WindowsOwner.SaveProtected("proxy.dpapi", WindowsOwner.Obj("previous", previous, "applied", next, "owner", ownerKey));
            string argument = "--watch-proxy " + owner.Id + " " +
                ownerTicks + " " + core.Id + " " + coreTicks + " \"" + WindowsOwner.DirectoryPath + "\"";
            // Relaunches the running executable in watch mode with stdout redirected, so the ready
            // line can be read here.
            Process watcher = Process.Start(new ProcessStartInfo(owner.MainModule.FileName, argument) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true });
            try {
                Task<string> ready = watcher.StandardOutput.ReadLineAsync();
                // The watcher must print "ready" within 5 seconds and still be running; otherwise
                // this throws before any proxy change.
                WindowsOwner.Require(ready.Wait(5000) && ready.Result == "ready" && !watcher.HasExited,
                    "محافظ بازیابی پراکسی آماده نشد.");
                Watcher = watcher;
            } finally {
                // The process object is kept only once it is stored in Watcher; in every other
                // case it is disposed here.
                if (!ReferenceEquals(Watcher, watcher)) watcher.Dispose();
            }
        }
        // Applied is set before Set, so if Set or the check below throws, Applied stays set until
        // Restore calls Forget.
        Applied = next;
        Set(next);
        // Reads the settings back and requires all four values to match what was written.
        WindowsOwner.Require(Equal(Read(), next), "پراکسی ویندوز اعمال نشد.");
    }

    /// <summary>
    /// Entry point of the watcher process. It prints "ready" only when both PIDs exist with the
    /// expected start ticks, then polls until either process ends and restores the proxy.
    /// </summary>
    internal static int Watch(string ownerId, string ownerTicks, string coreId, string coreTicks) {
        try {
            using (Process owner = Process.GetProcessById(int.Parse(ownerId, CultureInfo.InvariantCulture)))
            using (Process core = Process.GetProcessById(int.Parse(coreId, CultureInfo.InvariantCulture))) {
                if (owner.StartTime.ToUniversalTime().Ticks == long.Parse(ownerTicks, CultureInfo.InvariantCulture)
                    && core.StartTime.ToUniversalTime().Ticks == long.Parse(coreTicks, CultureInfo.InvariantCulture)) {
                    Console.WriteLine("ready");
                    Console.Out.Flush();
                    // Wakes every 250 ms: WaitForExit covers the owner and HasExited covers the
                    // core.
                    while (!owner.WaitForExit(250) && !core.HasExited) {}
                }
            }
        } catch (ArgumentException) {
        } catch (InvalidOperationException) {}
        // Rebuilds the key in the same format as ApplyLocked, so Restore only acts on state saved
        // by this owner and core pair.
        Restore(ownerId + "_" + ownerTicks + "_" + coreId + "_" + coreTicks);
        return 0;
    }

    /// <summary>
    /// True only when this process applied a proxy and the live settings still equal it.
    /// </summary>
    internal static bool IsApplied() {
        return Applied != null && Equal(Read(), Applied);
    }

    internal static void Restore(string expectedOwner = null) {
        using (Mutex gate = Enter()) {
            try {
                RestoreLocked(expectedOwner);
            } finally {
                gate.ReleaseMutex();
            }
        }
    }

    private static void RestoreLocked(string expectedOwner) {
        Dictionary<string, object> state = WindowsOwner.ReadProtected("proxy.dpapi");
        if (state == null) { Forget(); return; }
        // State saved by a different owner is left untouched, both file and settings.
        if (expectedOwner != null && WindowsOwner.Text(state, "owner", "") != expectedOwner) return;
        Dictionary<string, object> applied = WindowsOwner.Map(state["applied"]);
        Dictionary<string, object> previous = WindowsOwner.Map(state["previous"]);
        Dictionary<string, object> corrections = RestoreOptions(Read(), applied, previous);
        if (corrections.Count > 0) {
            Set(corrections);
            Dictionary<string, object> actual = Read();
            // Only the corrected keys are checked, because the others were left as they are live.
            WindowsOwner.Require(corrections.All(delegate(KeyValuePair<string, object> pair) {
                return Equals(actual[pair.Key], pair.Value); }), "بازیابی پراکسی کامل نشد.");
        }
        // The file is deleted only after the corrections are verified; if Require throws, the file
        // stays for a later Restore.
        File.Delete(Path.Combine(WindowsOwner.DirectoryPath, "proxy.dpapi"));
        Forget();
    }

    /// <summary>
    /// Works out which options to change so the settings go back to previous without undoing
    /// changes made by others. If the live server string differs from the applied one, the rules
    /// whose target matches one of ours are removed. If no rule matched, nothing is changed. If
    /// some rules remain, only the server is rewritten with them. If every rule matched, a full
    /// restore follows.
    /// </summary>
    internal static Dictionary<string, object> RestoreOptions(
        Dictionary<string, object> current,
        Dictionary<string, object> applied,
        Dictionary<string, object> previous
    ) {
        Dictionary<string, object> corrections = WindowsOwner.Obj();
        string liveServer = WindowsOwner.Text(current, "server", "");
        string ownedServer = WindowsOwner.Text(applied, "server", "");
        if (liveServer != ownedServer) {
            string[] liveRules = liveServer.Split(';').Select(delegate(string x) { return x.Trim(); })
                .Where(delegate(string x) { return x.Length > 0; }).ToArray();
            Func<string, string> target = delegate(string rule) { return rule.Substring(rule.IndexOf('=') + 1).Trim(); };
            var owned = new HashSet<string>(ownedServer.Split(';').Select(target), StringComparer.OrdinalIgnoreCase);
            string[] remaining = liveRules.Where(delegate(string rule) {
                return !owned.Contains(target(rule)); }).ToArray();
            if (remaining.Length == liveRules.Length) return corrections;
            if (remaining.Length > 0) { corrections["server"] = string.Join(";", remaining); return corrections; }
        }
        // The server is always put back to previous when it differs; bypass and pac are put back
        // only while they still equal what was applied.
        foreach (string key in new string[] { "server", "bypass", "pac" })
            if ((key == "server" || Equals(current[key], applied[key])) && !Equals(current[key], previous[key]))
                corrections[key] = previous[key];
        int liveFlags = (int)WindowsOwner.Number(current, "flags");
        int changed = liveFlags ^ (int)WindowsOwner.Number(applied, "flags");
        // Bits the user changed since apply keep their live value and every other bit returns to
        // previous. Previous 1, applied 3, live 3 give 1; live 7 gives changed 4 and restored 5.
        int restored = ((int)WindowsOwner.Number(previous, "flags") & ~changed) | (liveFlags & changed);
        if (restored != liveFlags) corrections["flags"] = restored;
        return corrections;
    }

    private static void Forget() {
        Applied = null;
        if (Watcher != null) { Watcher.Dispose(); Watcher = null; }
    }
}
