/*
 * Runs the desktop owner process, which reads one JSON request per line from standard input,
 * handles each on its own task and writes one JSON reply or event per line to standard output. A
 * connect fetches the connection policy and the subscription's server snapshot from the panel over
 * TLS, writes a core configuration, starts the core and optionally adds the system proxy, the
 * tunnel and the kill switch. Shared state sits under the Gate lock, and the Switch lock keeps
 * connect, teardown and the watcher's reconnect from overlapping. A generation counter lets a
 * disconnect void an attempt that is still running, and the watcher thread restarts a connection
 * whose core or tunnel has ended.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// The owner process (zalvinex-desktop.exe): map and JSON helpers, protected storage, the panel
/// transport, measurements, the connection rules, and the command loop the desktop UI drives with
/// one JSON object a line on standard input and output.
/// </summary>
internal static class WindowsOwner {
    /// <summary>
    /// One shared serializer; Encode and Decode take its lock around every use. Replies and panel
    /// bodies may be up to 16 MiB, nested at most 64 levels deep.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024, RecursionLimit = 64 };
    /// <summary>
    /// Guards State, Mode, Port, Core, Settings, Pending, Intent, Generation and Claimed, and the
    /// protected files. Monitor locks are reentrant, so Preferences can hold it while ReadProtected
    /// takes it again.
    /// </summary>
    private static readonly object Gate = new object();
    /// <summary>
    /// Serializes starting and stopping a connection; a disconnect cancels the intent first, so it
    /// waits only for the attempt to unwind.
    /// </summary>
    private static readonly object Switch = new object();
    /// <summary>
    /// Held while a line is written, so replies and events from concurrent tasks never interleave
    /// within a line.
    /// </summary>
    private static readonly object Output = new object();
    private static TextWriter Writer;
    /// <summary>
    /// Claimed starts at -1 so generation 0 can be claimed once; Port is 0 while idle.
    /// </summary>
    private static int Generation, Claimed = -1, Port;
    /// <summary>
    /// State is one of "idle", "connecting" or "connected". Mode is the requested mode and is
    /// cleared when the state returns to idle.
    /// </summary>
    private static string State = "idle", Mode;
    /// <summary>
    /// Set at start when the recovery flag file was found, and reported in every status.
    /// </summary>
    private static bool Recovered;
    private static Process Core;
    /// <summary>
    /// Settings holds the last connect request, which the watcher reuses for a reconnect; Pending
    /// holds the browser sign-in in progress.
    /// </summary>
    private static Dictionary<string, object> Settings, Pending;
    /// <summary>
    /// Cancelled only when the user's intent ends, which stops retries and retry waits of the
    /// current connect.
    /// </summary>
    private static CancellationTokenSource Intent;
    /// <summary>
    /// LocalApplicationData/zalviNex/Windows; the --watch-proxy watcher uses the folder it is handed.
    /// </summary>
    internal static string DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "zalviNex", "Windows");
    private static string Home { get { return AppDomain.CurrentDomain.BaseDirectory; } }
    internal static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); } }

    internal static void Require(bool value, string message) {
        if (!value) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Reads the arguments as key, value pairs; a trailing odd argument is ignored, a repeated key
    /// keeps its last value, and a non-string key throws on the cast.
    /// </summary>
    internal static Dictionary<string, object> Obj(params object[] pairs) {
        var result = new Dictionary<string, object>();
        for (int index = 0; index + 1 < pairs.Length; index += 2) result[(string)pairs[index]] = pairs[index + 1];
        return result;
    }

    /// <summary>
    /// A missing value (null) or any other type is refused with an InvalidOperationException, whose
    /// message Handle passes to the UI.
    /// </summary>
    internal static Dictionary<string, object> Map(object value) {
        var map = value as Dictionary<string, object>;
        Require(map != null, "ساختار داده معتبر نیست.");
        return map;
    }

    /// <summary>
    /// Arrays, ArrayList from the serializer and List&lt;object&gt; all read as object[].
    /// </summary>
    internal static object[] List(object value) {
        // Strings and dictionaries are enumerable, so they are excluded explicitly; null fails the
        // check as well.
        Require(value is IEnumerable && !(value is string) && !(value is IDictionary), "فهرست داده معتبر نیست.");
        return ((IEnumerable)value).Cast<object>().ToArray();
    }

    private static object Value(Dictionary<string, object> map, string key) {
        object value;
        // A null map reads as a missing key, so callers can chain Value(Map(...)) lookups without
        // their own null checks.
        return map != null && map.TryGetValue(key, out value) ? value : null;
    }

    /// <summary>
    /// A missing key or a null value gives the fallback; a present value of any other type is
    /// refused, not converted.
    /// </summary>
    internal static string Text(Dictionary<string, object> map, string key, string fallback) {
        object value = Value(map, key);
        if (value == null) return fallback;
        Require(value is string, "متن داده معتبر نیست.");
        return (string)value;
    }

    internal static long Number(Dictionary<string, object> map, string key) {
        object value = Value(map, key);
        // Boxed int or long only: strings, booleans and decimals are refused, not converted.
        Require(value is int || value is long, "عدد داده معتبر نیست.");
        return Convert.ToInt64(value);
    }

    /// <summary>
    /// Missing or null reads as false, so flags are opt-in.
    /// </summary>
    internal static bool Flag(Dictionary<string, object> map, string key) {
        object value = Value(map, key);
        if (value == null) return false;
        Require(value is bool, "مقدار داده معتبر نیست.");
        return (bool)value;
    }

    internal static Dictionary<string, object> Clone(Dictionary<string, object> value) {
        return (Dictionary<string, object>)Copy(value);
    }

    /// <summary>
    /// Deep copy: nested maps are copied and every list becomes a new object[], so the copy shares
    /// no container with the source. A dictionary of another type reaches List and is refused.
    /// </summary>
    private static object Copy(object value) {
        var map = value as Dictionary<string, object>;
        if (map != null) return map.ToDictionary(pair => pair.Key, pair => Copy(pair.Value));
        if (value is IEnumerable && !(value is string)) return List(value).Select(Copy).ToArray();
        return value;
    }

    internal static string Encode(object value) {
        lock (Json) return Json.Serialize(value);
    }

    /// <summary>
    /// Text that decodes to a JSON null gives a null result and is refused, so callers always get a
    /// map.
    /// </summary>
    internal static Dictionary<string, object> Decode(string value) {
        lock (Json) {
            var result = Json.Deserialize<Dictionary<string, object>>(value);
            Require(result != null, "ساختار داده معتبر نیست.");
            return result;
        }
    }

    /// <summary>
    /// Creates a folder only the current user can open. Mono has no Windows ACLs, so there the
    /// folder is only created.
    /// </summary>
    internal static void PrivateDirectory(string path) {
        // CreateDirectory succeeds when the folder already exists, so this runs before every
        // write.
        var directory = Directory.CreateDirectory(path);
        if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        var security = new DirectorySecurity();
        // Drops inherited rules and keeps none, so the single rule added next is the only access
        // there is.
        security.SetAccessRuleProtection(true, false);
        // Full control for the current user's SID, inherited by subfolders and files created
        // later.
        security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        directory.SetAccessControl(security);
    }

    /// <summary>
    /// Keeps the encoded map in DirectoryPath under DPAPI for the current user, written beside the
    /// file first so a crash never leaves half a file.
    /// </summary>
    internal static void SaveProtected(string name, Dictionary<string, object> value) {
        lock (Gate) {
            PrivateDirectory(DirectoryPath);
            string path = Path.Combine(DirectoryPath, name), part = path + ".part";
            // DPAPI with CurrentUser scope, so only the same Windows user can unprotect the file.
            File.WriteAllBytes(part, ProtectedData.Protect(Encoding.UTF8.GetBytes(Encode(value)), null, DataProtectionScope.CurrentUser));
            // File.Replace swaps in the finished file; the first save has nothing to replace, so
            // it moves the file instead.
            if (File.Exists(path)) File.Replace(part, path, null);
            else File.Move(part, path);
        }
    }

    internal static Dictionary<string, object> ReadProtected(string name) {
        lock (Gate) {
            string path = Path.Combine(DirectoryPath, name);
            if (!File.Exists(path)) return null;
            // Returns null only when the file is missing; a file that another user protected, or a
            // damaged file, throws from Unprotect.
            return Decode(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser)));
        }
    }

    private static Tuple<string, string>[] Endpoints() {
        // Each endpoint is a pair of TLS host name and connect address, taken from the saved
        // transport policy and current time.
        return DesktopPolicy.CachedTransport(ReadProtected("transport-policy.dpapi"), Now);
    }

    /// <summary>
    /// Tries the endpoints in turn. After a failure the output is cut back to where it started and
    /// reset hears 0 before the next endpoint; a TLS identity failure never moves on.
    /// </summary>
    internal static void ReceiveReleaseFromEndpoints(Tuple<string, string>[] endpoints, Stream output, CancellationToken token, Action<long> reset, Action<Tuple<string, string>> receive) {
        // The position before the first try; every retry cuts the stream back to it, so output
        // holds only the bytes of the endpoint that succeeded.
        long start = output.Position;
        for (int index = 0; ; index++) {
            token.ThrowIfCancellationRequested();
            try {
                receive(endpoints[index]);
                return;
            } catch (Exception error) when (!(error is AuthenticationException) && !token.IsCancellationRequested && index + 1 < endpoints.Length) {
                output.SetLength(start);
                output.Position = start;
                // Passing 0 lets a progress display start over for the next endpoint.
                if (reset != null) reset(0);
            }
        }
    }

    internal static void ReleaseFile(string path, Stream output, long limit, CancellationToken token, Action<long> progress) {
        // progress doubles as reset, so a retried download reports from 0 again; any status other
        // than 200 counts as a failure and tries the next endpoint.
        ReceiveReleaseFromEndpoints(Endpoints(), output, token, progress, endpoint =>
            Require(Exchange(endpoint, "GET", path, null, null, output, limit, progress, token) == 200, "فایل انتشار از سرور دریافت نشد."));
    }

    private static string ReadLine(Stream input) {
        var line = new StringBuilder();
        // Reads single bytes up to LF and casts each to a char, so header lines are read as
        // Latin-1; a trailing CR is trimmed below.
        for (int value; (value = input.ReadByte()) != '\n'; line.Append((char)value)) {
            if (value < 0) throw new EndOfStreamException();
            // Caps a line at 8192 characters, so a response without line breaks cannot grow the
            // buffer without bound.
            Require(line.Length < 8192, "پاسخ سرور بیش از اندازه است.");
        }
        return line.ToString().TrimEnd('\r');
    }

    /// <summary>
    /// Copies length bytes, or up to the end of input for -1, refusing more than limit in all.
    /// </summary>
    private static void CopyBody(Stream input, Stream output, long length, long limit, Action<long> progress, ref long total) {
        var buffer = new byte[65536];
        while (length != 0) {
            // With length -1 a full buffer is requested each time; otherwise no more than what
            // remains, so no bytes past the body are consumed.
            int read = input.Read(buffer, 0, length < 0 ? buffer.Length : (int)Math.Min(buffer.Length, length));
            if (read <= 0) {
                // An early end is an error only when a length was announced; for -1 the end of the
                // stream is the end of the body.
                if (length > 0) throw new EndOfStreamException();
                return;
            }
            if (length > 0) length -= read;
            // total is passed by ref, so the limit covers the whole body across all the chunks of
            // a chunked response.
            total += read;
            Require(total <= limit, "پاسخ سرور بیش از اندازه است.");
            output.Write(buffer, 0, read);
            if (progress != null) progress(total);
        }
    }

    /// <summary>
    /// Connects within the timeout (-1: none); the connect's own failure is thrown as it is.
    /// </summary>
    private static void Connect(Socket socket, IPAddress address, int port, int timeout, CancellationToken token) {
        var connect = socket.ConnectAsync(address, port);
        // WaitAny returns -1 on timeout, and a timeout of -1 waits without limit. A cancelled
        // token makes it throw OperationCanceledException.
        if (Task.WaitAny(new Task[] { connect }, timeout, token) < 0) throw new TimeoutException();
        // Rethrows the connect's own exception, such as a refused connection, if the task faulted.
        connect.GetAwaiter().GetResult();
    }

    /// <summary>
    /// One HTTP/1.1 exchange over TLS with an endpoint (host, connect address) on port 443, the host
    /// as TLS name and its certificate checked as usual, timed step by step for diagnostics. The
    /// body goes to output whatever the status; the status is returned.
    /// </summary>
    private static int Exchange(Tuple<string, string> endpoint, string method, string path, Dictionary<string, object> headers, byte[] body, Stream output, long limit, Action<long> progress, CancellationToken token) {
        var timing = new WindowsDiagnostics.Http(WindowsDiagnostics.Operation(path));
        try {
            token.ThrowIfCancellationRequested();
            var address = IPAddress.Parse(endpoint.Item2);
            using (var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
            using (token.Register(socket.Close)) {
                // The socket is passed to WindowsTun.Bind before it connects.
                WindowsTun.Bind(socket);
                // Each blocking send or receive may take up to 30 seconds, and the connect 15.
                socket.ReceiveTimeout = socket.SendTimeout = 30000;
                Connect(socket, address, 443, 15000, token);
                timing.Advance("tls-handshake");
                // false: the stream does not own the socket, which the outer using closes.
                using (var tls = new SslStream(new NetworkStream(socket, false))) {
                    // Host name validation uses the platform's usual certificate checks, with no
                    // callback of its own.
                    tls.AuthenticateAsClient(endpoint.Item1);
                    timing.Advance("first-byte");
                    // Connection: close makes the server end the connection after this response,
                    // so a body with neither length nor chunking ends at end of stream.
                    var request = new StringBuilder(method + " " + path + " HTTP/1.1\r\nHost: " + endpoint.Item1 + "\r\nConnection: close\r\nAccept: application/json\r\n");
                    foreach (var header in headers ?? Obj()) {
                        string value = header.Value as string;
                        // Names may hold only letters, digits and hyphens, and values no control
                        // characters, so a header cannot add lines to the request. A non-string
                        // value fails as well.
                        Require(header.Key.Length > 0 && header.Key.All(c => char.IsLetterOrDigit(c) || c == '-') && value != null && !value.Any(char.IsControl), "سرآیند درخواست معتبر نیست.");
                        request.Append(header.Key + ": " + value + "\r\n");
                    }
                    if (body != null) request.Append("Content-Type: application/json\r\nContent-Length: " + body.Length + "\r\n");
                    var head = Encoding.UTF8.GetBytes(request.Append("\r\n").ToString());
                    tls.Write(head, 0, head.Length);
                    if (body != null) tls.Write(body, 0, body.Length);
                    tls.Flush();
                    // A status line such as "HTTP/1.1 404 Not Found" splits into "HTTP/1.1", "404"
                    // and more.
                    var status = ReadLine(tls).Split(' ');
                    timing.Advance("response-headers");
                    int code = 0;
                    Require(status.Length >= 2 && status[0].StartsWith("HTTP/1.") && int.TryParse(status[1], out code), "پاسخ سرور معتبر نیست.");
                    var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (string line; (line = ReadLine(tls)).Length > 0; ) {
                        int colon = line.IndexOf(':');
                        // Header names are case-insensitive and a repeated header keeps its last
                        // value; lines without a colon are skipped.
                        if (colon > 0) fields[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                    timing.Response(code, status[0]);
                    timing.Advance("response-body");
                    long total = 0;
                    if (progress != null) progress(0);
                    string field;
                    if (fields.TryGetValue("Transfer-Encoding", out field) && field.Equals("chunked", StringComparison.OrdinalIgnoreCase)) {
                        // Each chunk is a hex size line, the data and CRLF; a zero size ends the body.
                        for (long size; (size = Convert.ToInt64(ReadLine(tls).Split(';')[0].Trim(), 16)) > 0; ReadLine(tls))
                            CopyBody(tls, output, size, limit, progress, ref total);
                        // Skips trailer lines up to the empty line that ends the response.
                        while (ReadLine(tls).Length > 0) { }
                    } else {
                        // Without Content-Length, -1 reads to end of stream, which Connection:
                        // close provides.
                        CopyBody(tls, output, fields.TryGetValue("Content-Length", out field) ? long.Parse(field) : -1, limit, progress, ref total);
                    }
                    timing.Advance("complete");
                    // A status of 400 or more is logged as a failed exchange but still returned,
                    // so the caller decides what it means.
                    timing.End(code >= 400 ? new InvalidOperationException("سرور پاسخ معتبر نداد (کد " + code + ").") : null);
                    return code;
                }
            }
        } catch (Exception error) {
            timing.End(error, token.IsCancellationRequested);
            // Once cancelled, the errors raised by the closed socket become one
            // OperationCanceledException.
            if (token.IsCancellationRequested) throw new OperationCanceledException(token);
            throw;
        }
    }

    /// <summary>
    /// A panel call over the stored transport's endpoints; a non-2xx status is an answer, not a
    /// failure, so only a transport failure moves on to the next endpoint.
    /// </summary>
    private static Dictionary<string, object> Panel(string method, string path, Dictionary<string, object> headers, string body, CancellationToken token) {
        // Only these five methods are allowed, and the path must start with "/" and hold no space
        // or control character, so it cannot break the request line.
        Require(new[] { "GET", "POST", "PUT", "PATCH", "DELETE" }.Contains(method) && path.StartsWith("/") && !path.Any(c => c <= ' '), "درخواست سرور معتبر نیست.");
        int status = 0;
        using (var output = new MemoryStream()) {
            // The lambda keeps the status of the endpoint that answered; output was cut back
            // before each retry, so the body is that endpoint's alone.
            ReceiveReleaseFromEndpoints(Endpoints(), output, token, null, endpoint =>
                status = Exchange(endpoint, method, path, headers, body == null ? null : Encoding.UTF8.GetBytes(body), output, 16 * 1024 * 1024, null, token));
            return Obj("status", status, "body", Encoding.UTF8.GetString(output.ToArray()));
        }
    }

    private static Dictionary<string, object> PanelJson(string path, Dictionary<string, object> headers, CancellationToken token) {
        var response = Panel("GET", path, headers, null, token);
        // Any status other than 200 is refused, with the status in the message.
        Require(Number(response, "status") == 200, "سرور پاسخ معتبر نداد (کد " + response["status"] + ").");
        return Decode((string)response["body"]);
    }

    internal static long TcpTime(string host, int port, CancellationToken token, int timeout) {
        token.ThrowIfCancellationRequested();
        // Uses the first address that DNS returns.
        var address = Dns.GetHostAddresses(host).First();
        using (var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)) {
            WindowsTun.Bind(socket);
            // Started after the socket is created, so the figure covers only the TCP connect.
            var clock = Stopwatch.StartNew();
            Connect(socket, address, port, timeout, token);
            return clock.ElapsedMilliseconds;
        }
    }

    /// <summary>
    /// Two absolute-form GETs through the local HTTP proxy on one connection: the first opens the
    /// path, the second is the warm sample. Both must answer 204; the smaller sample is reported.
    /// </summary>
    internal static long MeasureDelay(string url, int proxyPort, CancellationToken token, Action<int, long> sample) {
        token.ThrowIfCancellationRequested();
        Uri target;
        // Only plain http URLs are accepted, since the request is written as text to the proxy.
        Require(Uri.TryCreate(url, UriKind.Absolute, out target) && target.Scheme == "http", "نشانی آزمون تأخیر معتبر نیست.");
        var samples = new List<long>();
        var statuses = new List<string>();
        using (var client = new TcpClient())
        using (token.Register(client.Close)) {
            try {
                client.Connect(IPAddress.Loopback, proxyPort);
                client.ReceiveTimeout = client.SendTimeout = 10000;
                var stream = client.GetStream();
                // The absolute URI is the request target because the request goes to a proxy;
                // keep-alive lets the second request reuse the connection.
                var request = Encoding.ASCII.GetBytes("GET " + target.AbsoluteUri + " HTTP/1.1\r\nHost: " + target.Authority + "\r\nConnection: keep-alive\r\n\r\n");
                for (int index = 0; index < 2; index++) {
                    var clock = Stopwatch.StartNew();
                    stream.Write(request, 0, request.Length);
                    var status = ReadLine(stream).Split(' ');
                    long length = 0, total = 0;
                    for (string line; (line = ReadLine(stream)).Length > 0; )
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = long.Parse(line.Substring(15).Trim());
                    // The body is discarded, and anything over 64 KiB is refused.
                    CopyBody(stream, Stream.Null, length, 65536, null, ref total);
                    long elapsed = clock.ElapsedMilliseconds;
                    samples.Add(elapsed);
                    statuses.Add(status.Length > 1 ? status[1] : "");
                    // The callback receives each sample before the statuses are checked below.
                    if (sample != null) sample(index, elapsed);
                }
            } catch (Exception) when (token.IsCancellationRequested) {
                throw new OperationCanceledException(token);
            }
        }
        // Both responses must be 204; example: samples of 180 and 95 ms report 95, the warm path.
        Require(statuses.All(status => status == "204"), "پاسخ آزمون تأخیر معتبر نیست.");
        return samples.Min();
    }

    internal static int LocalPort(Dictionary<string, object> settings) {
        object value = Value(settings, "localProxyPort");
        // A missing key gives 10808. A present key with a null value fails the check below.
        if (!settings.ContainsKey("localProxyPort")) return 10808;
        Require((value is int || value is long) && Convert.ToInt64(value) >= 1 && Convert.ToInt64(value) <= 65535, "درگاه پراکسی محلی باید عددی از ۱ تا ۶۵۵۳۵ باشد.");
        return Convert.ToInt32(value);
    }

    /// <summary>
    /// Refused while anything holds the port on loopback over TCP or UDP.
    /// </summary>
    internal static void CheckLocalPort(int port) {
        try {
            var tcp = new TcpListener(IPAddress.Loopback, port);
            // Listening and stopping at once proves the TCP port is free and releases it again.
            tcp.Start();
            tcp.Stop();
            using (var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
                // Mono turns address reuse on for every socket, and a held UDP port would then bind again.
                udp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
                // An IPv4 UDP bind on loopback fails while another socket holds the port.
                udp.Bind(new IPEndPoint(IPAddress.Loopback, port));
            }
        } catch (SocketException) {
            // Any socket error from either probe is reported as the port being in use.
            Require(false, "درگاه " + port + " در حال استفاده است؛ درگاه دیگری انتخاب کنید.");
        }
    }

    internal static int FreePort() {
        // Port 0 lets the system choose a free port, which is read back and released; callers
        // check it again before use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// 2, 4, 8, 16 seconds, then 30.
    /// </summary>
    internal static int RetryDelay(int attempt) {
        // 2 shifted left by the attempt, capped: attempt 0 gives 2, 3 gives 16, 4 gives 32, which
        // the cap turns into 30, and larger attempts stay at 30.
        return Math.Min(30, 2 << Math.Max(0, Math.Min(attempt, 4)));
    }

    internal static bool CanReconnect(int attempt) {
        // Retries follow attempts 0, 1 and 2 only, so one connect makes at most four attempts,
        // with waits of 2, 4 and 8 seconds.
        return attempt >= 0 && attempt <= 2;
    }

    /// <summary>
    /// Only a network failure while the profile was being fetched is worth another try; local and
    /// policy failures would fail the same way again.
    /// </summary>
    internal static bool RetryableConnectionFailure(bool profile, Exception error) {
        // profile is true only while the snapshot is being fetched, so these exception types count
        // only there.
        return profile && (error is TimeoutException || error is IOException || error is SocketException);
    }

    internal static int ConnectionGeneration {
        get { lock (Gate) return Generation; }
    }

    internal static void ClaimConnection(int generation) {
        lock (Gate) {
            // Refused when a newer generation has started or this one was already claimed.
            // Example: an attempt reads 5, a disconnect raises it to 6, and ClaimConnection(5)
            // fails.
            Require(generation == Generation && Claimed != generation, "اتصال لغو شد یا اتصال دیگری در جریان است.");
            Claimed = generation;
        }
    }

    /// <summary>
    /// Moves to a new generation, so a pending attempt can no longer claim; when the user's intent
    /// ended, retries and waits are cancelled too.
    /// </summary>
    internal static void CancelConnectionIntent(bool ended) {
        lock (Gate) {
            Generation++;
            // With ended false only the generation moves, which Establish uses between its own
            // retries without stopping them.
            if (ended && Intent != null) Intent.Cancel();
        }
    }

    internal static Dictionary<string, object> SelectedEntry(Dictionary<string, object> snapshot, string serverId) {
        var subscription = Map(Value(snapshot, "subscription"));
        // The subscription and its status must be maps, and the status must have active set to
        // true.
        Require(Flag(Map(Value(subscription, "status")), "active"), "اشتراک فعال نیست.");
        // The snapshot must name the same server as selected and available.
        Require(serverId != null && Flag(snapshot, "selected_server_available") && Text(snapshot, "selected_server_id", null) == serverId, "سرور انتخاب‌شده در دسترس نیست.");
        var entry = List(Value(snapshot, "connections")).Select(Map).FirstOrDefault(item => Text(item, "id", null) == serverId);
        string revision = Text(snapshot, "selected_config_revision", null);
        // Both revisions must be present and equal, so the server's configuration did not change
        // between the UI's choice and this fetch.
        Require(entry != null && revision != null && Text(entry, "config_revision", null) == revision, "پیکربندی سرور تغییر کرده است؛ دوباره تلاش کنید.");
        return entry;
    }

    private static bool Identifier(string value) {
        // Non-empty, at most 128 characters, with no control characters.
        return !string.IsNullOrEmpty(value) && value.Length <= 128 && !value.Any(char.IsControl);
    }

    internal static Dictionary<string, object> ValidateServerPreferences(Dictionary<string, object> value) {
        string subscription = Text(value, "subscriptionId", "");
        Require(Identifier(subscription), "شناسهٔ اشتراک معتبر نیست.");
        // Non-string items become null and fail the check below; a missing favorites key fails
        // inside List.
        var favorites = List(Value(value, "favorites")).Select(item => item as string).ToArray();
        Require(favorites.All(Identifier), "شناسهٔ سرور محبوب معتبر نیست.");
        string sort = Text(value, "sort", "");
        Require(sort == "catalog" || sort == "latency", "ترتیب فهرست سرورها پشتیبانی نمی‌شود.");
        // Duplicates are dropped with ordinal comparison, keeping the first occurrence's order.
        return Obj("subscriptionId", subscription, "favorites", favorites.Distinct(StringComparer.Ordinal).ToArray(), "sort", sort);
    }

    internal static int Main(string[] args) {
        // The proxy watcher mode takes four values for SystemProxy.Watch and the folder as the
        // fifth; it replaces DirectoryPath before anything reads it.
        if (args.Length == 6 && args[0] == "--watch-proxy") {
            DirectoryPath = args[5];
            return SystemProxy.Watch(args[1], args[2], args[3], args[4]);
        }
        if (args.Length == 1 && args[0] == "--self-test") return OwnerTests.Run();
        var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        // UTF-8 without a byte order mark, flushed on every line so the UI sees each reply at
        // once.
        Writer = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        // The recovery tool leaves this flag after it removed the protection filters.
        string flag = Path.Combine(DirectoryPath, "emergency-recovery.flag");
        Recovered = File.Exists(flag);
        // Deleted after reading, so the flag is reported for this run only.
        if (Recovered) File.Delete(flag);
        WindowsUpdater.Initialize(status => Send(Obj("event", status)));
        // Background thread, so it does not keep the process alive once Main returns.
        new Thread(Watch) { IsBackground = true }.Start();
        for (string line; (line = input.ReadLine()) != null; ) {
            string request = line;
            // Each request runs on its own task, so a slow connect does not hold up status or
            // disconnect; the UI matches replies by id.
            Task.Run(() => Handle(request));
        }
        // Standard input closed, so the UI is gone; the connection is undone before returning.
        End();
        return 0;
    }

    private static void End() {
        // Disconnect always runs; the updater is stopped and the job closed even if it throws.
        try { Disconnect(null); }
        finally {
            WindowsUpdater.Stop();
            WindowsTun.CloseJob();
        }
    }

    private static void Send(Dictionary<string, object> message) {
        lock (Output) Writer.WriteLine(Encode(message));
    }

    private static void Handle(string line) {
        object id = null;
        string command = null;
        try {
            // If the line is not valid JSON, id is still null and the error reply carries a null
            // id.
            var request = Decode(line);
            id = Value(request, "id");
            command = Text(request, "command", "");
            Send(Obj("id", id, "result", Command(command, request)));
        } catch (Exception error) {
            // Only InvalidOperationException messages, which Require raises with text meant for
            // the user, reach the UI; any other error gets a general message.
            Send(Obj("id", id, "error", error is InvalidOperationException ? error.Message : "انجام درخواست ممکن نشد؛ دوباره تلاش کنید."));
            return;
        }
        // The maintenance tool removes the portable copy once this process has ended.
        if (command == "portable") {
            // Runs after the reply is sent, so the UI gets its answer before this process exits.
            End();
            Environment.Exit(0);
        }
    }

    private static object Command(string command, Dictionary<string, object> request) {
        switch (command) {
            case "status": return Status();
            case "connect": return Connect(request);
            case "disconnect": Disconnect(null); return Status();
            case "measure": return Measure(request);
            // A panel call for the UI with no cancellation; a non-2xx status comes back as an
            // ordinary result.
            case "request": return Panel(Text(request, "method", "GET"), Text(request, "path", ""), Headers(request), Text(request, "body", null), CancellationToken.None);
            case "diagnostics": return WindowsDiagnostics.Report(State);
            case "updater": return Updater(request);
            // With enabled present the startup setting is changed, otherwise only read.
            case "startup": return request.ContainsKey("enabled") ? WindowsStartup.Set(Home, Flag(request, "enabled"), Flag(request, "startInTray")) : WindowsStartup.Status(Home);
            case "shortcut": return WindowsStartup.Shortcut(Home, Text(request, "directory", ""), Flag(request, "remove"));
            case "applications": return WindowsApplications.GetApps();
            case "auth": return Auth(request);
            case "killSwitch":
                string action = Text(request, "action", "status");
                Require(action == "status" || action == "disable", "فرمان محافظت شبکه معتبر نیست.");
                if (action == "disable") WindowsKillSwitch.Disable();
                return WindowsKillSwitch.Status();
            case "preferences": return Preferences(request);
            case "portable": return Portable(request);
        }
        throw new InvalidOperationException("فرمان ناشناخته است.");
    }

    private static Dictionary<string, object> Headers(Dictionary<string, object> request) {
        object headers = Value(request, "headers");
        return headers == null ? null : Map(headers);
    }

    private static Dictionary<string, object> Status() {
        // One snapshot under Gate, so state, mode and port agree with each other.
        lock (Gate) return Obj("type", "connection", "state", State, "mode", Mode, "port", Port, "killSwitch", WindowsKillSwitch.Status(), "emergencyRecovery", Recovered);
    }

    private static void Changed(string state) {
        lock (Gate) {
            State = state;
            if (state == "idle") {
                // Returning to idle clears the port and mode, so a status never shows the last
                // connection's values.
                Port = 0;
                Mode = null;
            }
        }
        // The event is sent outside Gate, with a fresh snapshot.
        Send(Obj("event", Status()));
    }

    private static object Updater(Dictionary<string, object> request) {
        switch (Text(request, "action", "status")) {
            case "status": return WindowsUpdater.Status();
            case "check": return WindowsUpdater.Start(false);
            case "download": return WindowsUpdater.Start(true);
            case "cancel": return WindowsUpdater.Cancel();
            case "automatic": return WindowsUpdater.SetAutomatic(Flag(request, "enabled"));
            // Takes the parent's process id and passes Disconnect, so the connection can be undone
            // before installing.
            case "install": return WindowsUpdater.Install((int)Number(request, "parent"), () => Disconnect(null));
        }
        throw new InvalidOperationException("فرمان به‌روزرسانی معتبر نیست.");
    }

    /// <summary>
    /// Browser sign-in: the PKCE verifier stays in this process; the UI gets the challenge and
    /// state, then the vetted sign-in URL, then the exchange arguments of the matching callback.
    /// </summary>
    private static object Auth(Dictionary<string, object> request) {
        switch (Text(request, "action", "")) {
            case "begin":
                WindowsBrowserAuth.RegisterIfMissing(Home);
                var pending = WindowsBrowserAuth.NewPending(Text(request, "provider", ""), Text(request, "intent", ""), Now);
                // A new begin replaces any sign-in in progress.
                lock (Gate) Pending = pending;
                return Obj("challenge", WindowsBrowserAuth.Challenge(pending), "challengeMethod", "S256", "state", pending["state"]);
            case "bind":
                lock (Gate) {
                    // Runs under Gate, so it binds the same pending sign-in the URL is then built
                    // for.
                    WindowsBrowserAuth.BindRequest(Pending, Text(request, "requestId", ""));
                    return Obj("url", WindowsBrowserAuth.AuthorizationUrl(Map(Value(request, "data")), Text(Pending, "provider", "")));
                }
            case "callback":
                lock (Gate) {
                    var result = WindowsBrowserAuth.ExchangeArguments(Text(request, "uri", ""), Pending, Now);
                    // Cleared only after a successful exchange; if ExchangeArguments throws, the
                    // pending sign-in remains.
                    Pending = null;
                    return result;
                }
            case "register":
                WindowsBrowserAuth.Register(Home);
                return true;
        }
        throw new InvalidOperationException("فرمان ورود معتبر نیست.");
    }

    /// <summary>
    /// With only subscriptionId the saved preferences are loaded; otherwise they are checked and
    /// saved, one entry a subscription.
    /// </summary>
    private static object Preferences(Dictionary<string, object> request) {
        lock (Gate) {
            // All subscriptions share one file, a map from subscription id to its preferences.
            var saved = ReadProtected("server-preferences.dpapi") ?? Obj();
            if (!request.ContainsKey("favorites") && !request.ContainsKey("sort")) {
                string subscription = Text(request, "subscriptionId", "");
                Require(Identifier(subscription), "شناسهٔ اشتراک معتبر نیست.");
                // Without saved preferences the defaults are no favorites and catalog order.
                return Value(saved, subscription) ?? Obj("subscriptionId", subscription, "favorites", new object[0], "sort", "catalog");
            }
            var value = ValidateServerPreferences(request);
            // Replaces only this subscription's entry; the rest of the map is saved as read.
            saved[(string)value["subscriptionId"]] = value;
            SaveProtected("server-preferences.dpapi", saved);
            return value;
        }
    }

    private static object Portable(Dictionary<string, object> request) {
        Require(Text(request, "action", "") == "remove", "فرمان نسخهٔ پرتابل معتبر نیست.");
        // The parent's process id and this process's id go to the maintenance tool.
        int parent = (int)Number(request, "parent");
        WindowsBrowserAuth.UnregisterIfOwned(Home);
        // Trimmed, because a backslash before the closing quote would escape it.
        string home = Home.TrimEnd(Path.DirectorySeparatorChar), tool = Path.Combine(DirectoryPath, "zalvinex-maintenance.exe");
        // A copy outside the app folder, started there, so the folder it removes holds no running program or current folder.
        File.Copy(Path.Combine(home, "zalvinex-maintenance.exe"), tool, true);
        Process.Start(new ProcessStartInfo(tool, "--remove \"" + home + "\" " + parent + " " + Process.GetCurrentProcess().Id) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = DirectoryPath }).Dispose();
        return true;
    }

    private static object Connect(Dictionary<string, object> request) {
        // WindowsUpdater.RequireSupportedBuild is called before anything changes.
        WindowsUpdater.RequireSupportedBuild();
        string mode = Text(request, "mode", "proxy");
        Require(mode == "proxy" || mode == "systemProxy" || mode == "vpn", "حالت اتصال معتبر نیست.");
        CancellationToken token;
        lock (Gate) {
            // Only one connection at a time; every state other than idle is refused.
            Require(State == "idle", "اتصال برقرار است یا در حال برقراری است.");
            // A fresh source per connect, shared by its retries and by the watcher's later
            // reconnects until a disconnect cancels it.
            Intent = new CancellationTokenSource();
            token = Intent.Token;
            // The connect request is kept as Settings for the watcher to reuse.
            Settings = request;
            Mode = mode;
            State = "connecting";
        }
        Changed("connecting");
        // Blocks until connected or failed; the reply is the status after that.
        Establish(request, token, null);
        return Status();
    }

    /// <summary>
    /// Tries to connect until an attempt succeeds, its failure may not be retried, or a disconnect
    /// ends the intent. What an attempt started is undone before the next; the kill switch stays
    /// when a reason is given.
    /// </summary>
    private static void Establish(Dictionary<string, object> request, CancellationToken token, string reason) {
        for (int attempt = 0; ; attempt++) {
            bool profile = false;
            Exception failure;
            // Switch is held for the attempt and its teardown, so a disconnect's teardown waits
            // until a failed attempt has undone its work.
            lock (Switch) {
                try {
                    Attempt(request, token, ref profile);
                    Changed("connected");
                    return;
                } catch (Exception error) {
                    failure = error;
                    WindowsDiagnostics.ConnectFailure(error, token.IsCancellationRequested);
                    // A teardown failure is dropped so the attempt's own failure is the one
                    // reported.
                    try { Teardown(reason); } catch (Exception) { }
                }
            }
            // Stops on cancellation, a failure that may not be retried, the last allowed attempt,
            // or a disconnect during the wait, where WaitOne returns true.
            if (token.IsCancellationRequested || !RetryableConnectionFailure(profile, failure) || !CanReconnect(attempt) || token.WaitHandle.WaitOne(RetryDelay(attempt) * 1000)) {
                // A new generation, so a later connect can claim; a disconnect has already left the state idle.
                CancelConnectionIntent(false);
                // After a disconnect the caller gets a cancellation message and the state is not
                // set a second time.
                Require(!token.IsCancellationRequested, "اتصال لغو شد.");
                Changed("idle");
                // An InvalidOperationException keeps its message; any other failure is wrapped
                // with a general connection message.
                throw failure is InvalidOperationException ? failure : new InvalidOperationException("اتصال برقرار نشد؛ اینترنت را بررسی و دوباره تلاش کنید.", failure);
            }
            // A new generation before the retry, so the next attempt can claim it.
            CancelConnectionIntent(false);
        }
    }

    private static void Attempt(Dictionary<string, object> request, CancellationToken token, ref bool profile) {
        // Read first, so a disconnect at any later step is caught by the claim or by the final
        // check.
        int generation = ConnectionGeneration;
        string mode = Text(request, "mode", "proxy");
        WindowsDiagnostics.Stage("policy", mode);
        var policy = ConnectionPolicy(Headers(request), token);
        WindowsDiagnostics.Stage("profile", mode);
        // True only around the fetch, so RetryableConnectionFailure sees only failures of the
        // snapshot fetch.
        profile = true;
        var snapshot = Profile(request, token);
        profile = false;
        var entry = SelectedEntry(snapshot, Text(request, "serverId", null));
        int port = LocalPort(request), socksPort = port;
        // The port is checked before the claim, so a busy port fails before any process starts.
        CheckLocalPort(port);
        // The TUN engine reaches the core through a SOCKS bridge on a port of its own.
        if (mode == "vpn") CheckLocalPort(socksPort = FreePort());
        // Nothing is started before the claim, so a voided attempt never starts a core.
        ClaimConnection(generation);
        WindowsDiagnostics.Stage("core", mode);
        string appMode = Text(request, "appMode", "all");
        var config = DesktopPolicy.Config(List(Value(entry, "outbounds")), Text(request, "usage", "general"), port, policy, Now, socksPort,
            mode == "vpn" && appMode == "all", Text(request, "iran", "direct"), snapshot.ContainsKey("destination_rules") ? List(snapshot["destination_rules"]) : null);
        // The config is saved under a fixed name, the same one Teardown deletes.
        var core = StartCore(config, "core-config.json", port, token);
        // Stored right away, so Teardown can stop this core if a later step fails.
        lock (Gate) {
            Core = core;
            Port = port;
        }
        if (mode == "systemProxy") {
            WindowsDiagnostics.Stage("system-proxy", mode);
            SystemProxy.Apply(port, core);
        }
        if (mode == "vpn") {
            WindowsDiagnostics.Stage("tunnel", mode);
            WindowsTun.Prepare();
            // The callback refuses once the generation has moved, letting the tunnel start stop
            // for a disconnect.
            WindowsTun.Start(Home, DirectoryPath, socksPort, () => Require(ConnectionGeneration == generation, "اتصال لغو شد."), appMode, WindowsApplications.Validate(Value(request, "applications") ?? new object[0]));
        }
        if (Flag(request, "killSwitch")) {
            WindowsDiagnostics.Stage("kill-switch", mode);
            WindowsKillSwitch.Enable(Home, mode == "vpn");
        }
        // Catches a disconnect that came after the claim; the catch in Establish then tears
        // everything down.
        Require(ConnectionGeneration == generation, "اتصال لغو شد.");
        WindowsDiagnostics.Stage("connected", mode);
    }

    /// <summary>
    /// The subscription's connections snapshot, fetched with the request's headers.
    /// </summary>
    private static Dictionary<string, object> Profile(Dictionary<string, object> request, CancellationToken token) {
        // The subscription id is escaped, so it stays one path segment.
        return PanelJson("/api/app/v1/subscriptions/" + Uri.EscapeDataString(Text(request, "subscriptionId", "")) + "/connections", Headers(request), token);
    }

    /// <summary>
    /// The stored connection policy while it is fresh; else the bootstrap's policies, accepted
    /// against the stored ones, remembered and saved.
    /// </summary>
    private static Dictionary<string, object> ConnectionPolicy(Dictionary<string, object> headers, CancellationToken token) {
        var stored = ReadProtected("connection-policy.dpapi");
        // Any InvalidOperationException from reading the stored policy falls through to fetching a
        // new one.
        try { return DesktopPolicy.Cached(stored, Now); } catch (InvalidOperationException) { }
        var bootstrap = PanelJson("/api/app/v1/bootstrap", headers, token);
        var policy = Map(Value(bootstrap, "connection_policy"));
        var transport = Map(Value(bootstrap, "transport_policy"));
        // The fetched policies are accepted against the stored ones before either file is changed.
        DesktopPolicy.Accept(policy, stored);
        DesktopPolicy.AcceptTransport(transport, ReadProtected("transport-policy.dpapi"));
        long now = Now;
        // Both policies are saved with the same time.
        policy = DesktopPolicy.Remember(policy, now);
        SaveProtected("connection-policy.dpapi", policy);
        SaveProtected("transport-policy.dpapi", DesktopPolicy.Remember(transport, now));
        return policy;
    }

    /// <summary>
    /// Starts zalvinexcore.exe from the owner's folder in the job object and waits until its port
    /// answers. A report that begins with "jCore diagnostics v3" and ends at an empty line goes to
    /// the diagnostics.
    /// </summary>
    private static Process StartCore(Dictionary<string, object> config, string name, int port, CancellationToken token) {
        PrivateDirectory(DirectoryPath);
        string path = Path.Combine(DirectoryPath, name);
        // The config goes to the private folder, UTF-8 without a byte order mark.
        File.WriteAllText(path, Encode(config), new UTF8Encoding(false));
        var core = Process.Start(new ProcessStartInfo(Path.Combine(Home, "zalvinexcore.exe"), "run -c \"" + path + "\"") {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Home, StandardOutputEncoding = Encoding.UTF8
        });
        try {
            WindowsTun.ProtectChild(core);
            var report = new StringBuilder();
            core.OutputDataReceived += (sender, line) => {
                // The marker line starts a new report. Lines before any marker, and the null that
                // ends the stream, are ignored.
                if (line.Data == "jCore diagnostics v3") report.Clear().Append(line.Data + "\n");
                else if (report.Length == 0 || line.Data == null) return;
                else if (line.Data.Length > 0) report.Append(line.Data + "\n");
                else {
                    // An empty line ends the report, which is captured and cleared.
                    WindowsDiagnostics.CaptureCore(report.ToString());
                    report.Clear();
                }
            };
            // Standard error is read and dropped, so its pipe is drained while the core runs.
            core.ErrorDataReceived += (sender, line) => { };
            core.BeginOutputReadLine();
            core.BeginErrorReadLine();
            // Polls every 100 ms; ready once a TCP connect to the port succeeds.
            for (var clock = Stopwatch.StartNew(); ; Thread.Sleep(100)) {
                token.ThrowIfCancellationRequested();
                // Exiting early or taking 10 seconds or more fails the start.
                Require(!core.HasExited, "هستهٔ اتصال شروع نشد.");
                Require(clock.ElapsedMilliseconds < 10000, "هستهٔ اتصال در زمان مجاز آماده نشد.");
                try {
                    using (var probe = new TcpClient()) probe.Connect(IPAddress.Loopback, port);
                    return core;
                } catch (SocketException) { }
            }
        } catch {
            // On any failure, including cancellation, the core is stopped and its config deleted
            // before the error propagates.
            StopCore(core, name);
            throw;
        }
    }

    private static void StopCore(Process core, string name) {
        // Waits up to 5 seconds after the kill; the process is disposed and the config deleted
        // even if the kill throws.
        try { if (!core.HasExited) { core.Kill(); core.WaitForExit(5000); } }
        finally {
            core.Dispose();
            File.Delete(Path.Combine(DirectoryPath, name));
        }
    }

    /// <summary>
    /// Undoes a connection: system proxy, tunnel, core, and the kill switch unless the reason keeps
    /// it. Every step runs; the first failure is passed on.
    /// </summary>
    private static void Teardown(string reason) {
        Process core;
        string mode;
        lock (Gate) {
            // Core is taken and cleared under Gate, so a second teardown will not stop it again.
            core = Core;
            Core = null;
            mode = Mode;
        }
        Exception failure = null;
        // Order: system proxy, tunnel, then core. The proxy is restored only in systemProxy mode;
        // WindowsTun.Stop runs in every mode.
        var steps = new List<Action> { () => { if (mode == "systemProxy") SystemProxy.Restore(); }, WindowsTun.Stop, () => { if (core != null) StopCore(core, "core-config.json"); } };
        // WindowsKillSwitch.Preserve decides from the reason whether the kill switch stays;
        // otherwise disabling it is the last step.
        if (!WindowsKillSwitch.Preserve(reason)) steps.Add(WindowsKillSwitch.Disable);
        foreach (var step in steps) {
            try { step(); } catch (Exception error) { failure = failure ?? error; }
        }
        if (failure != null) throw failure;
    }

    private static void Disconnect(string reason) {
        // Cancels before waiting for Switch, so an attempt holding it sees the token and unwinds.
        CancelConnectionIntent(true);
        lock (Switch) {
            try { Teardown(reason); }
            finally { Changed("idle"); }
        }
    }

    /// <summary>
    /// Reconnects when the core, or in VPN mode the tunnel, ends while connected, keeping the kill
    /// switch; in VPN mode it first waits for the physical network.
    /// </summary>
    private static void Watch() {
        while (true) {
            // Checks every 500 ms.
            Thread.Sleep(500);
            string reason;
            Dictionary<string, object> request;
            CancellationToken token;
            lock (Switch) {
                lock (Gate) {
                    // continue inside the lock blocks releases both locks before the next check.
                    if (State != "connected") continue;
                    // A core that exited comes first; in VPN mode a stopped tunnel is the second
                    // reason.
                    reason = Core != null && Core.HasExited ? "core-exited" : Mode == "vpn" && !WindowsTun.Running ? "tunnel-exited" : null;
                    if (reason == null) continue;
                    request = Settings;
                    // Reuses the connect's intent, so a disconnect also cancels the reconnect and
                    // its waits.
                    token = Intent.Token;
                }
                // Set under Switch, so a disconnect waiting for the lock comes after it and ends
                // in idle.
                Changed("connecting");
            }
            try {
                // Before the teardown, whose WindowsTun.Stop resets the interface this wait reads.
                while (Text(request, "mode", "") == "vpn" && !WindowsTun.PhysicalNetworkAvailable()) Require(!token.WaitHandle.WaitOne(1000), "اتصال لغو شد.");
                // Teardown errors are dropped; the reason passed on decides whether the kill
                // switch stays.
                lock (Switch) { try { Teardown(reason); } catch (Exception) { } }
                // A new generation, so the reconnect's attempt can claim it.
                CancelConnectionIntent(false);
                Establish(request, token, reason);
            } catch (Exception) { }
        }
    }

    /// <summary>
    /// The TCP connect time to a server of the profile and the delay through a probe core that has
    /// only that server's outbound.
    /// </summary>
    private static object Measure(Dictionary<string, object> request) {
        // One 20-second budget covers the fetch, the probe start and both measurements.
        using (var timeout = new CancellationTokenSource(20000)) {
            string serverId = Text(request, "serverId", "");
            var snapshot = Profile(request, timeout.Token);
            // Only the server's presence in the snapshot is checked; its subscription status and
            // selection are not.
            var entry = List(Value(snapshot, "connections")).Select(Map).FirstOrDefault(item => Text(item, "id", null) == serverId);
            Require(entry != null, "سرور در فهرست اشتراک نیست.");
            var outbounds = List(Value(entry, "outbounds"));
            int port = FreePort();
            CheckLocalPort(port);
            // A unique file name, so a probe never overwrites the connection's config.
            string name = "probe-" + Guid.NewGuid().ToString("N") + ".json";
            var probe = StartCore(DesktopPolicy.ProbeConfig(outbounds, port), name, port, timeout.Token);
            try {
                // The outbound tagged "proxy"; its settings list servers under vnext or servers,
                // and the first one is used.
                var proxy = outbounds.Select(Map).First(outbound => Text(outbound, "tag", "") == "proxy");
                var settings = Map(Value(proxy, "settings"));
                var server = Map(List(Value(settings, settings.ContainsKey("vnext") ? "vnext" : "servers"))[0]);
                // The TCP connect gets its own 5-second timeout inside the budget.
                long tcp = TcpTime(Text(server, "address", ""), (int)Number(server, "port"), timeout.Token, 5000);
                long delay = MeasureDelay(Text(request, "url", ""), port, timeout.Token, null);
                return Obj("serverId", serverId, "tcp", tcp, "delay", delay);
            } finally {
                // The probe core is stopped and its file deleted whether or not the measurement
                // succeeds.
                StopCore(probe, name);
            }
        }
    }
}
