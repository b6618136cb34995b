/*
 * Manages a tun-mode VPN engine process on Windows and the network state it depends on. Prepare
 * must run first: it finds the physical adapter that routes to a fixed external address and
 * records its index, its name and whether it had an IPv4 gateway. Start verifies the engine
 * binary's SHA-256, writes a generated config, launches the engine inside a job object and waits
 * up to ten seconds for the tunnel adapter. Stop kills the engine, flushes DNS and deletes the
 * config. Bind and PhysicalNetworkAvailable reuse the recorded physical adapter, and CloseJob
 * releases the shared job handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;

internal static class WindowsTun {
    [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
    private static extern bool DnsFlushResolverCache();
    [DllImport("iphlpapi.dll", EntryPoint = "GetBestInterface")]
    private static extern int GetBestInterface(uint address, out int index);
    [DllImport("kernel32.dll", EntryPoint = "CreateJobObject", SetLastError = true)]
    private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
    [DllImport("kernel32.dll", EntryPoint = "SetInformationJobObject", SetLastError = true)]
    private static extern bool SetInformationJobObject(IntPtr job, int info, IntPtr value, uint length);
    [DllImport("kernel32.dll", EntryPoint = "AssignProcessToJobObject", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static extern bool CloseHandle(IntPtr handle);
    /// <summary>
    /// These managed structs mirror native job-limit structures. Field order and sizes must match
    /// the native layout because ExtendedLimit is marshalled byte for byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct BasicLimit {
        internal long ProcessTime; internal long JobTime; internal uint Flags; internal UIntPtr Minimum; internal UIntPtr Maximum; internal uint Count; internal UIntPtr Affinity; internal uint Priority; internal uint Scheduling;
    }
    [StructLayout(LayoutKind.Sequential)] private struct IoCounters {
        internal ulong ReadOps; internal ulong WriteOps; internal ulong OtherOps; internal ulong ReadBytes; internal ulong WriteBytes; internal ulong OtherBytes;
    }
    [StructLayout(LayoutKind.Sequential)] private struct ExtendedLimit {
        internal BasicLimit Basic; internal IoCounters Io; internal UIntPtr ProcessMemory; internal UIntPtr JobMemory; internal UIntPtr PeakProcess; internal UIntPtr PeakJob;
    }

    /// <summary>
    /// Start compares the SHA-256 of sing-box.exe, as hex without dashes and ignoring case, against
    /// this value.
    /// </summary>
    internal const string EngineHash = "69cf3fa97b27081ff06de46831225bbad30716f0f6196e6145ef784723f0ccbf";
    internal static bool Administrator {
        get {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
    /// <summary>
    /// This is shared static state. Prepare fills the physical adapter fields, Start sets Tunnel
    /// and ConfigPath, and Stop clears Tunnel, InterfaceIndex and ConfigPath. Only job creation and
    /// assignment are guarded by JobLock.
    /// </summary>
    private static Process Tunnel;
    private static string PhysicalInterface;
    private static bool PhysicalHadGateway;
    /// <summary>
    /// Zero means no physical adapter is recorded. In that case Bind does nothing and
    /// PhysicalNetworkAvailable reports false.
    /// </summary>
    internal static int InterfaceIndex;
    private static IntPtr Job = IntPtr.Zero;
    private static readonly object JobLock = new object();
    private static string ConfigPath;
    internal static bool Running { get { return Tunnel != null && !Tunnel.HasExited; } }
    internal static void ProtectChild(Process child) {
        lock (JobLock) {
            // The job is created once and reused for every later child, and its limit flags are
            // set only when it is created.
            if (Job == IntPtr.Zero) {
                Job = CreateJobObject(IntPtr.Zero, null);
                WindowsOwner.Require(Job != IntPtr.Zero, "حفاظت پردازش هسته ایجاد نشد.");
                var limits = new ExtendedLimit();
                limits.Basic.Flags = 0x00002000;
                // The struct is copied into unmanaged memory for the call, and that memory is
                // freed straight afterwards whether or not the call succeeds.
                var size = Marshal.SizeOf(limits);
                var pointer = Marshal.AllocHGlobal(size);
                try {
                    Marshal.StructureToPtr(limits, pointer, false);
                    WindowsOwner.Require(SetInformationJobObject(Job, 9, pointer, (uint)size), "حفاظت پردازش هسته تنظیم نشد.");
                } finally { Marshal.FreeHGlobal(pointer); }
            }
            WindowsOwner.Require(AssignProcessToJobObject(Job, child.Handle), "پردازش هسته محافظت نشد.");
        }
    }
    internal static void Prepare() {
        WindowsOwner.Require(Administrator, "حالت VPN به Run as administrator نیاز دارد؛ برنامه را با دسترسی مدیر باز کنید.");
        int index;
        // GetBestInterface expects the address in network byte order. GetAddressBytes already
        // gives that order and BitConverter reads those bytes unchanged into the uint. The
        // resulting index is the adapter the system would use to route to that address.
        WindowsOwner.Require(GetBestInterface(BitConverter.ToUInt32(IPAddress.Parse("203.0.113.10").GetAddressBytes(), 0), out index) == 0 && index > 0, "کارت شبکهٔ اصلی پیدا نشد.");
        // Adapters with the zalviNex prefix are skipped so the tunnel adapter is never taken as the
        // physical one.
        var adapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x =>
            x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback && !x.Name.StartsWith("zalviNex") &&
            x.GetIPProperties().GetIPv4Properties() != null && x.GetIPProperties().GetIPv4Properties().Index == index);
        WindowsOwner.Require(adapter != null, "کارت شبکهٔ اصلی آماده نیست.");
        InterfaceIndex = index;
        PhysicalInterface = adapter.Name;
        // Whether the adapter had a gateway here decides whether PhysicalNetworkAvailable later
        // demands one.
        PhysicalHadGateway = HasIPv4Gateway(adapter.GetIPProperties());
    }
    private static bool HasIPv4Gateway(IPInterfaceProperties properties) {
        return properties.GatewayAddresses.Any(gateway => gateway.Address.AddressFamily == AddressFamily.InterNetwork && !gateway.Address.Equals(IPAddress.Any));
    }
    internal static bool PhysicalNetworkAvailable() {
        var expected = InterfaceIndex;
        if (expected == 0) { return false; }
        return NetworkInterface.GetAllNetworkInterfaces().Any(adapter => {
            if (adapter.OperationalStatus != OperationalStatus.Up || adapter.Name != PhysicalInterface) { return false; }
            var properties = adapter.GetIPProperties();
            var ipv4 = properties.GetIPv4Properties();
            // An adapter that started without a gateway is not required to have one later.
            if (ipv4 == null || ipv4.Index != expected || (PhysicalHadGateway && !HasIPv4Gateway(properties))) { return false; }
            // An adapter counts as usable only if it has an IPv4 address in the Preferred state
            // outside the link-local range, so self-assigned addresses don't count.
            return properties.UnicastAddresses.Any(address => address.Address.AddressFamily == AddressFamily.InterNetwork && address.DuplicateAddressDetectionState == DuplicateAddressDetectionState.Preferred && !address.Address.GetAddressBytes().Take(2).SequenceEqual(new byte[]{169,254}));
        });
    }
    internal static void Bind(Socket socket) {
        var index = Volatile.Read(ref InterfaceIndex);
        if (index == 0) { return; }
        // The option takes an interface index, in network byte order for IPv4 and host order for
        // IPv6. For example, index 5 on a little-endian machine becomes 0x05000000 for IPv4.
        var value = socket.AddressFamily == AddressFamily.InterNetwork ? IPAddress.HostToNetworkOrder(index) : index;
        socket.SetSocketOption(socket.AddressFamily == AddressFamily.InterNetwork ? SocketOptionLevel.IP : SocketOptionLevel.IPv6, (SocketOptionName)31, value);
    }
    internal static object Config(int socksPort, string appMode = "all", string[] paths = null, string physicalInterface = null) {
        // Null paths become an empty array. With no apps selected, no process rule is added and
        // only the route's final outbound applies.
        paths = paths ?? new string[0];
        // Port 53 traffic is always hijacked to the built-in DNS, whose UDP server is reached
        // through the core outbound.
        var rules = new List<object> { WindowsOwner.Obj("port", 53, "action", "hijack-dns") };
        var outbounds = new List<object> { WindowsOwner.Obj("type", "socks", "tag", "core", "server", "127.0.0.1", "server_port", socksPort, "version", "5") };
        WindowsOwner.Require(new[] { "all", "allow", "exclude" }.Contains(appMode), "حالت انتخاب برنامه معتبر نیست.");
        // In allow mode, listed apps go through the socks core and everything else goes direct
        // through the physical adapter. Exclude mode reverses this: listed apps go direct and the
        // rest go through core. All mode sends everything to core.
        if (appMode != "all") {
            WindowsOwner.Require(!string.IsNullOrEmpty(physicalInterface), "کارت شبکهٔ خروجی قوانین برنامه پیدا نشد.");
            outbounds.Add(WindowsOwner.Obj("type", "direct", "tag", "direct", "bind_interface", physicalInterface));
            if (paths.Length > 0) { rules.Add(WindowsOwner.Obj("process_path", paths, "action", "route", "outbound", appMode == "allow" ? "core" : "direct")); }
        }
        return WindowsOwner.Obj(
            "log", WindowsOwner.Obj("disabled", true),
            "inbounds", new object[] { WindowsOwner.Obj("type", "tun", "tag", "tun", "interface_name", "zalviNex-TUN", "address", new object[] { "172.30.71.1/30", "fdfe:dcba:9876::1/126" }, "mtu", 1500, "auto_route", true, "strict_route", false, "stack", "gvisor") },
            "outbounds", outbounds,
            "dns", WindowsOwner.Obj("servers", new object[] { WindowsOwner.Obj("type", "udp", "tag", "dns", "server", "1.1.1.1", "detour", "core") }, "final", "dns"),
            "route", WindowsOwner.Obj("rules", rules, "final", appMode == "allow" ? "direct" : "core", "auto_detect_interface", true));
    }
    internal static void Start(string home, string directory, int port, Action requireCurrent, string appMode = "all", string[] paths = null) {
        var executable = Path.Combine(home, "sing-box.exe");
        using (var hash = SHA256.Create())
        using (var stream = File.OpenRead(executable)) { WindowsOwner.Require(BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").Equals(EngineHash, StringComparison.OrdinalIgnoreCase), "هش موتور VPN معتبر نیست."); }
        ConfigPath = Path.Combine(directory, "tun-config.json");
        // The config uses PhysicalInterface recorded by Prepare, so allow and exclude modes fail
        // the check in Config unless Prepare has run.
        File.WriteAllText(ConfigPath, WindowsOwner.Encode(Config(port, appMode, paths, PhysicalInterface)));
        var info = new ProcessStartInfo(executable, "run -c \"" + ConfigPath + "\"") {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = home
        };
        Tunnel = Process.Start(info);
        // Any failure after launch, including the timeout or requireCurrent throwing, stops the
        // engine and deletes the config before the exception is rethrown.
        try {
            ProtectChild(Tunnel);
            // Output and error are read with empty handlers so the redirected pipes keep draining
            // and the engine never blocks on a full buffer.
            Tunnel.OutputDataReceived += (s, e) => { };
            Tunnel.ErrorDataReceived += (s, e) => { };
            Tunnel.BeginOutputReadLine();
            Tunnel.BeginErrorReadLine();
            var clock = Stopwatch.StartNew();
            // The loop polls every 100 ms for up to 10 s. requireCurrent is called each round so
            // the caller can abort the wait, and an early engine exit fails at once.
            while (clock.ElapsedMilliseconds < 10000) {
                requireCurrent();
                WindowsOwner.Require(!Tunnel.HasExited, "موتور VPN شروع نشد؛ دسترسی مدیر و تداخل VPN دیگر را بررسی کنید.");
                // Once the adapter is up, a short pause and another requireCurrent check come
                // before the DNS cache flush, and the flush must succeed for Start to return.
                if (NetworkInterface.GetAllNetworkInterfaces().Any(x => x.Name == "zalviNex-TUN" && x.OperationalStatus == OperationalStatus.Up)) {
                    Thread.Sleep(300);
                    requireCurrent();
                    WindowsOwner.Require(DnsFlushResolverCache(), "پاک‌سازی کش DNS پس از تغییر شبکه انجام نشد.");
                    return;
                }
                Thread.Sleep(100);
            }
            WindowsOwner.Require(false, "رابط VPN در زمان مجاز آماده نشد.");
        } catch { Stop(); throw; }
    }
    internal static void Stop() {
        if (Tunnel != null) {
            // Kill is followed by a wait of up to 5 s. Tunnel is disposed and cleared even if Kill
            // throws.
            try { if (!Tunnel.HasExited) { Tunnel.Kill(); Tunnel.WaitForExit(5000); } }
            finally { Tunnel.Dispose(); Tunnel = null; }
        }
        // DNS is flushed only if an adapter had been recorded. The index is then reset, so Bind
        // stops pinning sockets and PhysicalNetworkAvailable reports false.
        if (InterfaceIndex != 0) { DnsFlushResolverCache(); }
        InterfaceIndex = 0;
        if (ConfigPath != null) { File.Delete(ConfigPath); ConfigPath = null; }
    }
    internal static void CloseJob() {
        // ProtectChild creates a new job on its next call after this handle is cleared.
        if (Job != IntPtr.Zero) { CloseHandle(Job); Job = IntPtr.Zero; }
    }
}
