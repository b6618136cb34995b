/*
 * Keeps in-memory diagnostics for network requests and connection phases and renders them as a
 * text report. Each Http instance times one request through named steps and registers itself in
 * Active while running. On End it records a cause in LastCause and logs a line. Stage,
 * ConnectFailure and the Http methods add key=value lines to a bounded History, and CaptureCore
 * stores the latest core snapshot. All shared static state is read and written under the single
 * Gate lock, which Report also holds while it builds its output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;

internal static class WindowsDiagnostics {
    internal sealed class Http {
        private readonly long Id;
        private readonly string Op;
        private readonly long Started = Stopwatch.GetTimestamp();
        private string Step = "tcp-connect";
        private string Protocol = "unknown";
        private string Tls = "unknown";
        private int Status;
        private long At = Stopwatch.GetTimestamp();
        /// <summary>
        /// Durations in milliseconds per step; -1 means the step never completed and is printed as
        /// unknown.
        /// </summary>
        private long Tcp = -1, Handshake = -1, First = -1, Headers = -1, Body = -1;

        internal Http(string operation) {
            // Ids come from the shared Next counter, so the first request is 1 and ids stay unique
            // across threads.
            Id = Interlocked.Increment(ref Next);
            Op = operation;
            lock (Gate) { Active[Id] = this; Add("level=info stage=http-start " + Fields()); }
        }

        /// <summary>
        /// Stores the time spent in the step being left, then starts timing next. A step name
        /// outside the switch is timed but not recorded. Tls is set to TLS1.2 whenever the
        /// handshake step completes.
        /// </summary>
        internal void Advance(string next) {
            lock (Gate) {
                long ms = Ms(At);
                switch (Step) {
                    case "tcp-connect": Tcp = ms; break;
                    case "tls-handshake": Handshake = ms; Tls = "TLS1.2"; break;
                    case "first-byte": First = ms; break;
                    case "response-headers": Headers = ms; break;
                    case "response-body": Body = ms; break;
                }
                Step = next; At = Stopwatch.GetTimestamp();
            }
        }

        internal void Response(int status, string protocol) {
            lock (Gate) {
                Status = status;
                // Only HTTP/1.1 and HTTP/1.0 are kept, in lower case; anything else becomes
                // unknown.
                Protocol = protocol == "HTTP/1.1" ? "http/1.1" : protocol == "HTTP/1.0" ? "http/1.0" : "unknown";
            }
        }

        private static string Time(long value) { return value < 0 ? "unknown" : value.ToString(CultureInfo.InvariantCulture); }

        internal string Fields() {
            return "request=" + Id + " operation=" + Op + " phase=" + Step + " protocol=" + Protocol +
                " tls=" + Tls + " tcp_ms=" + Time(Tcp) + " tls_ms=" + Time(Handshake) +
                " first_byte_ms=" + Time(First) + " headers_ms=" + Time(Headers) +
                " body_ms=" + Time(Body) + " elapsed_ms=" + Ms(Started) +
                (Status == 0 ? "" : " http=" + Status);
        }

        /// <summary>
        /// The cause is checked in this order: no error, cancelled, HTTP status 400 or higher, then
        /// the exception's type. The request is then removed from Active so Report no longer lists
        /// it.
        /// </summary>
        internal void End(Exception error, bool cancelled = false) {
            lock (Gate) {
                LastCause = error == null ? "none" : cancelled ? "cancelled" :
                    Status >= 400 ? "http-status" : Cause(error, false);
                Add("level=" + (error == null ? "info stage=http-complete " : "warning stage=http-failed ") +
                    Fields() + " cause=" + LastCause);
                Active.Remove(Id);
            }
        }
    }

    private static readonly object Gate = new object();
    private static readonly Queue<string> History = new Queue<string>();
    private static readonly Dictionary<long, Http> Active = new Dictionary<long, Http>();
    private static string Phase = "idle", Mode = "unknown", CoreReport = "", LastCause = "none";
    private static long PhaseAt = Stopwatch.GetTimestamp();
    private static long Next, CoreAt;

    /// <summary>
    /// Integer math truncates. With a frequency of 10,000,000 and 25,000,000 elapsed ticks the
    /// result is 2500.
    /// </summary>
    private static long Ms(long since) { return (Stopwatch.GetTimestamp() - since) * 1000 / Stopwatch.Frequency; }
    private static void Add(string line) {
        // Each line gets an ISO 8601 UTC stamp. Only the newest 96 are kept, so the oldest is
        // dropped first.
        History.Enqueue(DateTime.UtcNow.ToString("o") + " " + line);
        while (History.Count > 96) History.Dequeue();
    }

    /// <summary>
    /// Logs how long the old phase lasted before switching. Modes outside the three known values
    /// are stored as unknown.
    /// </summary>
    internal static void Stage(string phase, string mode) {
        lock (Gate) {
            Add("level=info stage=phase-finished phase=" + Phase + " elapsed_ms=" + Ms(PhaseAt));
            Phase = phase;
            PhaseAt = Stopwatch.GetTimestamp();
            Mode = mode == "vpn" || mode == "proxy" || mode == "systemProxy" ? mode : "unknown";
            Add("level=info stage=phase-started phase=" + Phase);
        }
    }

    /// <summary>
    /// Cancellation is judged on the outer exception only. The inner chain is then walked and the
    /// first timeout, authentication or socket error wins. If none is found, only an outer
    /// IOException gives transport-io.
    /// </summary>
    internal static string Cause(Exception error, bool cancelled) {
        if (cancelled || error is OperationCanceledException || error is ObjectDisposedException) return "cancelled";
        for (Exception current = error; current != null; current = current.InnerException) {
            if (current is TimeoutException) return "timeout";
            if (current is AuthenticationException) return "tls-verification";
            var socket = current as SocketException;
            if (socket != null) {
                switch (socket.SocketErrorCode) {
                    case SocketError.TimedOut: return "timeout";
                    case SocketError.OperationAborted:
                    case SocketError.Interrupted: return "cancelled";
                    case SocketError.NetworkDown:
                    case SocketError.NetworkUnreachable:
                    case SocketError.HostUnreachable: return "network-unavailable";
                    case SocketError.ConnectionRefused: return "connection-refused";
                    case SocketError.ConnectionReset:
                    case SocketError.ConnectionAborted: return "connection-reset";
                    default: return "socket-error";
                }
            }
        }
        return error is System.IO.IOException ? "transport-io" : "invalid-response-or-state";
    }

    internal static void ConnectFailure(Exception error, bool cancelled) {
        lock (Gate) { Add("level=warning stage=connection-failed phase=" + Phase + " cause=" + Cause(error, cancelled)); }
    }

    internal static string Operation(string path) {
        if (path == "/api/app/v1/bootstrap") return "bootstrap";
        // Needs both the subscriptions prefix and "/connections" anywhere in the path; other
        // subscription paths fall through to management.
        if (path.StartsWith("/api/app/v1/subscriptions/", StringComparison.Ordinal) && path.IndexOf("/connections", StringComparison.Ordinal) >= 0) return "connections";
        if (path.StartsWith("/api/app/v1/auth/", StringComparison.Ordinal)) return "auth";
        return "management";
    }

    internal static void CaptureCore(string value) {
        // Values that are empty, over 24 KiB of characters, or lack the exact header line are
        // ignored, and the previous snapshot is kept.
        if (string.IsNullOrEmpty(value) || value.Length > 24 * 1024 || !value.StartsWith("jCore diagnostics v3\n", StringComparison.Ordinal)) return;
        lock (Gate) { CoreReport = value; CoreAt = Stopwatch.GetTimestamp(); }
    }

    internal static string Report(string state) {
        lock (Gate) {
            // The summary gives priority to in-flight requests, then to the last failure cause,
            // and only then to the connection state.
            string summary = Active.Count > 0 ? "درخواست شبکه در جریان است؛ گزارش منتظر آن نمی‌ماند." :
                LastCause == "timeout" ? "آخرین درخواست در مهلت تعیین‌شده کامل نشد." :
                LastCause == "network-unavailable" ? "مسیر شبکه در دسترس نبود." :
                LastCause == "tls-verification" ? "ارتباط امن تأیید نشد." :
                LastCause != "none" ? "آخرین درخواست شبکه ناموفق بود؛ نوع خطا در گزارش آمده است." :
                state == "connected" ? "اتصال برقرار است." :
                state == "connecting" ? "اتصال در حال آماده‌سازی است." : "اتصال برقرار نیست.";
            // The report holds a header, a summary, a state line, one line per in-flight request,
            // the history, then the core snapshot with its age or an unavailable marker.
            return "zalviNex Windows diagnostics v3\nخلاصه: " + summary + "\nstate=" + state + " mode=" + Mode +
                " phase=" + Phase + " phase_age_ms=" + Ms(PhaseAt) + " active_http=" + Active.Count +
                " last_cause=" + LastCause + "\n" + string.Join("\n", Active.Values.Select(delegate(Http value) { return "stage=http-in-flight " + value.Fields(); })) +
                "\n" + string.Join("\n", History) + "\n" + (CoreReport.Length == 0 ? "core_snapshot=unavailable\n" :
                    "core_snapshot_age_ms=" + Ms(CoreAt) + "\n" + CoreReport);
        }
    }
}
