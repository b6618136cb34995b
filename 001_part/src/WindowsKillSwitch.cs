/*
 * Wraps a native kill-switch helper library behind one lock so that status, enable and disable
 * calls never overlap. Enable needs administrator rights. When the tunnel is up, it passes the
 * tunnel's IPv4 interface index together with this process's path and the paths of the two engine
 * executables. Disable acts only when the switch may be active, and it confirms afterwards that
 * the helper really reports it off.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.IO;

internal static class WindowsKillSwitch {
    [DllImport("zalvinex-network.dll", EntryPoint="JsKillSwitchStatus", CallingConvention = CallingConvention.Cdecl)] private static extern uint JsKillSwitchStatus(out int active);
    [DllImport("zalvinex-network.dll", EntryPoint="JsKillSwitchEnable", CharSet=CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)] private static extern uint JsKillSwitchEnable(string owner, string core, string tunnel, uint index);
    [DllImport("zalvinex-network.dll", EntryPoint="JsKillSwitchDisable", CallingConvention = CallingConvention.Cdecl)] private static extern uint JsKillSwitchDisable();

    private static readonly object Gate = new object();
    internal static int Status() {
        lock (Gate) {
            // The helper's reported state is returned only on a zero return code. Any other code,
            // a missing DLL or a missing export yields -1.
            try { int value; return JsKillSwitchStatus(out value) == 0 ? value : -1; }
            catch (DllNotFoundException) { return -1; }
            catch (EntryPointNotFoundException) { return -1; }
        }
    }
    /// <summary>
    /// Any non-empty reason counts as a request to keep the switch on.
    /// </summary>
    internal static bool Preserve(string reason) { return !string.IsNullOrEmpty(reason); }
    internal static void Enable(string home, bool tunnelReady) {
        WindowsOwner.Require(WindowsTun.Administrator, "برای محافظت هنگام قطع، برنامه را با دسترسی مدیر باز کنید.");
        uint index = 0;
        // Without a ready tunnel the index stays 0 and is passed to the helper as 0.
        if (tunnelReady) {
            var tunnel = NetworkInterface.GetAllNetworkInterfaces().SingleOrDefault(x => x.Name == "zalviNex-TUN" && x.OperationalStatus == OperationalStatus.Up);
            WindowsOwner.Require(tunnel != null, "رابط VPN برای محافظت آماده نیست.");
            // The checked conversion makes a negative index throw instead of wrapping to a large
            // uint.
            index = checked((uint)tunnel.GetIPProperties().GetIPv4Properties().Index);
        }
        lock (Gate) {
            var result = JsKillSwitchEnable(Process.GetCurrentProcess().MainModule.FileName, Path.Combine(home, "zalvinexcore.exe"), Path.Combine(home, "sing-box.exe"), index);
            WindowsOwner.Require(result == 0, "فعال‌سازی محافظت شبکه انجام نشد (کد " + result + "). اتصال برقرار نشد.");
        }
    }
    internal static void Disable() {
        lock (Gate) {
            var status = Status();
            // A status of 0 means the switch is already off. An unknown status (-1) is also left
            // alone when administrator rights are missing, because nothing could be changed
            // without them.
            if (status == 0 || status < 0 && !WindowsTun.Administrator) { return; }
            WindowsOwner.Require(WindowsTun.Administrator, "برای بازگرداندن اینترنت، برنامه را با دسترسی مدیر باز کنید.");
            uint result = JsKillSwitchDisable();
            // Restoration is a trust boundary: never let the graphical UI imply that browsing returned
            // merely because the native helper returned success without changing its state.
            WindowsOwner.Require(result == 0 && Status() == 0, "بازگرداندن اینترنت انجام نشد؛ برنامه را با دسترسی مدیر دوباره باز کنید.");
        }
    }
}
