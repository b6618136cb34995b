/*
 * Runs the client's tests as one console program. Main writes the JSON answers a panel script
 * serves from a temporary folder, then starts that script, a loopback web server and a bare TCP
 * listener for the server entry. It then runs each group in turn, either calling WindowsOwner
 * helpers in process or driving the built executables over redirected pipes, each run with its own
 * data folder under Work. Every check goes through Check, which bumps the shared Passed or Failed
 * count, and Group turns an exception into one failure that ends only that group. The run deletes
 * Work and exits with 1 if anything failed; the update alias supplies the installer and launcher
 * types used by the last two groups.
 */
extern alias update;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

/// <summary>
/// The project's tests: the owner's rules in process, then each job through the built programs and
/// the stand-ins (panel, core, network). A PASS or FAIL line a check; the run ends with the counts.
/// </summary>
internal static class Tests {
    /// <summary>
    /// Passed and Failed are changed only by Check. WebPort and ServerPort are the OS-chosen ports
    /// of the two loopback listeners, set in Main before any group reads them.
    /// </summary>
    private static int Passed, Failed, WebPort, ServerPort;
    /// <summary>
    /// Two folders above the binary's folder; the built programs, the panel script and the packages
    /// are all found relative to it.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));
    private static readonly string App = Path.Combine(Root, "out", "app");
    /// <summary>
    /// A fresh GUID per run keeps two runs from sharing state; Main deletes the whole tree in its
    /// finally block.
    /// </summary>
    private static readonly string Work = Path.Combine(Path.GetTempPath(), "zalvinex-tests-" + Guid.NewGuid().ToString("N"));
    private static readonly string Panel = Path.Combine(Work, "panel");
    /// <summary>
    /// The exact body served for the ping path; the transport and request checks compare against it
    /// character for character.
    /// </summary>
    private const string Ping = "{\"pong\":true}";

    private static void Check(bool value, string name) {
        if (value) Passed++; else Failed++;
        Console.WriteLine((value ? "PASS " : "FAIL ") + name);
    }

    /// <summary>
    /// Only InvalidOperationException counts as a refusal. Any other exception escapes to Group,
    /// which records one failure and skips the rest of that group.
    /// </summary>
    private static void Reject(Action action, string name) {
        bool rejected = false;
        try { action(); } catch (InvalidOperationException) { rejected = true; }
        Check(rejected, name);
    }

    /// <summary>
    /// A group stops at its first exception, which counts as one failure.
    /// </summary>
    private static void Group(string name, Action body) {
        // The exception's full text, stack included, goes into the FAIL line so the cause shows in
        // the output.
        try { body(); } catch (Exception error) { Check(false, name + ": " + error); }
    }

    private static Dictionary<string, object> O(params object[] pairs) { return WindowsOwner.Obj(pairs); }
    private static Dictionary<string, object> M(object value) { return WindowsOwner.Map(value); }
    private static string T(Dictionary<string, object> map, string key) { return WindowsOwner.Text(map, key, ""); }

    private static int Main() {
        long now = WindowsOwner.Now;
        var outbounds = OwnerTests.Outbounds();
        // Port 0 lets the OS pick a free loopback port, which is read back after Start; the first
        // outbound's first vnext entry is then pointed at it so the core has a reachable server.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        ServerPort = ((IPEndPoint)server.LocalEndpoint).Port;
        var vnext = M(WindowsOwner.List(M(M(outbounds[0])["settings"])["vnext"])[0]);
        vnext["address"] = "127.0.0.1";
        vnext["port"] = ServerPort;
        // Answers are written as files under Panel, the folder the script is given, before the
        // script starts.
        Put("api/app/v1/ping", Ping);
        // Two DNS servers on different routes.
        var policy = OwnerTests.Policy(now);
        // The order matters: the connection group expects the core's DNS routing rules in this
        // same order, direct first, then proxy.
        M(policy["dns"])["servers"] = new object[] { O("address", "9.9.9.9", "protocol", "udp", "route", "direct", "timeout_ms", 2000), O("address", "8.8.4.4", "protocol", "udp", "route", "proxy", "timeout_ms", 2000) };
        Put("api/app/v1/bootstrap", WindowsOwner.Encode(O("connection_policy", policy, "transport_policy", Transport(Endpoint("panel.zalvinex.example", "127.0.0.1")))));
        // Both subscriptions offer server s1 at revision r1, but only sub-1 is active; sub-off
        // backs the inactive-profile check in Connection.
        foreach (string subscription in new[] { "sub-1", "sub-off" }) {
            Put("api/app/v1/subscriptions/" + subscription + "/connections", WindowsOwner.Encode(O("subscription", O("status", O("active", subscription == "sub-1")),
                "selected_server_available", true, "selected_server_id", "s1", "selected_config_revision", "r1", "connections", new object[] { O("id", "s1", "config_revision", "r1", "outbounds", outbounds) })));
        }
        // Any envelope will do: every manifest stops at the release certificate, which isn't here.
        Put("api/app/v1/releases/windows/stable/manifest", WindowsOwner.Encode(O("algorithm", "SHA256withRSA", "key_id", WindowsUpdateManifest.CertificateHash, "payload", "e30", "signature", "AA")));
        // Started before the panel and the groups, so WebPort is set before any URL is built from
        // it.
        WebPort = Web();
        var panel = Start("python3", "\"" + Path.Combine(Root, "stubs", "panel", "panel.py") + "\" \"" + Panel + "\"", Work);
        try {
            // Blocks until the script prints its first line, so no group sends a request before
            // then.
            panel.StandardOutput.ReadLine();
            Group("self-test", SelfTest);
            Group("transport", TransportRules);
            Group("port rules", PortRules);
            Group("owner commands", OwnerCommands);
            Group("connection", Connection);
            Group("installer package", Package);
            Group("portable launcher", Launcher);
        } finally {
            panel.Kill();
            server.Stop();
            Directory.Delete(Work, true);
        }
        Console.WriteLine(Passed + " passed, " + Failed + " failed");
        // Any failed check makes the process exit with 1.
        return Failed > 0 ? 1 : 0;
    }

    /// <summary>
    /// path is relative to Panel, for example "api/app/v1/ping"; missing folders are created first.
    /// </summary>
    private static void Put(string path, string content) {
        path = Path.Combine(Panel, path);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
    }

    private static Dictionary<string, object> Endpoint(string name, string address) {
        return O("url", "https://" + name + "/api/app/v1", "connect_ip", address, "tls_server_name", name);
    }

    private static Dictionary<string, object> Transport(params object[] endpoints) {
        long now = WindowsOwner.Now;
        // The policy is valid from ten units before now to 3600 after, in WindowsOwner.Now's
        // units; with now 1000 it is issued at 990 and expires at 4600, so it stays live for the
        // run.
        return O("schema_version", 1, "version", 1, "issued_at", now - 10, "expires_at", now + 3600, "endpoints", endpoints);
    }

    private static Process Start(string file, string arguments, string data) {
        // Only input and output are piped; standard error stays on the console.
        var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        // Under Mono, LocalApplicationData follows XDG_DATA_HOME, so each data folder gives a
        // child program its own app data.
        info.EnvironmentVariables["XDG_DATA_HOME"] = data;
        info.EnvironmentVariables["ZALVINEX_SEED_ADDRESS"] = "127.0.0.1";
        return Process.Start(info);
    }

    private static int Run(string file, string arguments, string data) {
        using (var process = Start(file, arguments, data)) {
            // Closing input tells the child no commands follow. Either 60 s wait can time out, and
            // then -1 is returned instead of an exit code.
            process.StandardInput.Close();
            // Read to the end, so what the program started has finished writing too.
            return process.StandardOutput.ReadToEndAsync().Wait(60000) && process.WaitForExit(60000) ? process.ExitCode : -1;
        }
    }

    private static bool Until(Func<bool> condition) {
        // The condition is tried before the first sleep and then every 200 ms; after 30 s the
        // method gives up and returns false.
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 30000; Thread.Sleep(200)) if (condition()) return true;
        return false;
    }

    private static bool Answers(int port) {
        // Any accepted connection means open; a refusal or other socket error reads as closed.
        try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; }
    }

    /// <summary>
    /// A loopback web server: /generate_204 answers 204, any other path a small page.
    /// </summary>
    private static int Web() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The threads are background threads, so the accept loop and its connections never keep
        // the process alive after Main returns.
        new Thread(() => {
            while (true) {
                var client = listener.AcceptTcpClient();
                new Thread(() => {
                    using (client) try {
                        var stream = client.GetStream();
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        // Keep-alive loop: each pass reads one request line, then headers up to
                        // the blank line. Request bodies are never read, which is enough for GET.
                        for (string line; (line = reader.ReadLine()) != null; ) {
                            bool close = false;
                            for (string header; !string.IsNullOrEmpty(header = reader.ReadLine()); ) close |= header.Equals("Connection: close", StringComparison.OrdinalIgnoreCase);
                            // The trailing space ties the match to the exact path in the request
                            // line. "GET /generate_204 HTTP/1.1" gets 204 with Content-Length 0,
                            // while "/page" gets 200 with the 13-byte page.
                            string body = line.Contains("/generate_204 ") ? "" : "zalvinex-page";
                            var response = Encoding.ASCII.GetBytes("HTTP/1.1 " + (body.Length == 0 ? "204 No Content" : "200 OK") + "\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
                            stream.Write(response, 0, response.Length);
                            // After a request with Connection: close, leaving the loop disposes
                            // the client, which closes the socket and lets a reader of the whole
                            // response finish.
                            if (close) break;
                        }
                    } catch (IOException) { }
                }) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// A page fetched through the local HTTP proxy port.
    /// </summary>
    private static string Fetch(int proxy) {
        using (var client = new TcpClient("127.0.0.1", proxy)) {
            // A stalled proxy ends in an IOException after 10 s instead of hanging the group.
            client.ReceiveTimeout = 10000;
            // The absolute URI in the request line is the form an HTTP proxy expects. Connection:
            // close makes the far side close, which ends ReadToEnd.
            var request = Encoding.ASCII.GetBytes("GET http://127.0.0.1:" + WebPort + "/page HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\n\r\n");
            client.GetStream().Write(request, 0, request.Length);
            return new StreamReader(client.GetStream()).ReadToEnd();
        }
    }

    /// <summary>
    /// The core processes started for the owner whose LocalApplicationData is data.
    /// </summary>
    private static int[] Cores(string data) {
        var pids = new List<int>();
        // Linux /proc lists one folder per process, whose cmdline holds its arguments. Matching
        // both the core's file name and data picks only this owner's cores, since each owner here
        // gets its own data folder.
        foreach (string folder in Directory.GetDirectories("/proc")) {
            int pid;
            try {
                string line = File.ReadAllText(Path.Combine(folder, "cmdline"));
                // Non-numeric folders fail TryParse and are skipped; a process that exits mid-scan
                // raises an IOException and is skipped too.
                if (int.TryParse(Path.GetFileName(folder), out pid) && line.Contains("zalvinexcore.exe") && line.Contains(data)) pids.Add(pid);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return pids.ToArray();
    }

    /// <summary>
    /// The owner, started through the desktop UI's stand-in, spoken to one JSON line at a time.
    /// </summary>
    private sealed class Owner : IDisposable {
        private readonly Process process;
        /// <summary>
        /// Filled by the reader thread and drained by Ask, so lines that arrive while no command
        /// waits are kept, not lost.
        /// </summary>
        private readonly BlockingCollection<Dictionary<string, object>> lines = new BlockingCollection<Dictionary<string, object>>();
        /// <summary>
        /// The last request id; ids start at 1 and tie each request to its reply.
        /// </summary>
        private int next;

        internal Owner(string data) {
            process = Start(Path.Combine(App, "zalviNex.exe"), "", data);
            new Thread(() => {
                // Reads until the owner closes its output; every line is decoded as JSON before it
                // is queued.
                for (string line; (line = process.StandardOutput.ReadLine()) != null; ) lines.Add(WindowsOwner.Decode(line));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The reply to the command; events and other lines in between are passed over.
        /// </summary>
        internal Dictionary<string, object> Ask(string command, params object[] pairs) {
            var request = O(pairs);
            request["id"] = ++next;
            request["command"] = command;
            process.StandardInput.WriteLine(WindowsOwner.Encode(request));
            process.StandardInput.Flush();
            // Each wait lasts up to 60 s per line, so a steady stream of events keeps it waiting.
            // The first line whose id equals this request's is returned, and 60 s with no line
            // throws TimeoutException naming the command.
            Dictionary<string, object> line;
            while (lines.TryTake(out line, 60000)) if (Equals(line.ContainsKey("id") ? line["id"] : null, next)) return line;
            throw new TimeoutException(command);
        }

        internal object Result(string command, params object[] pairs) {
            var reply = Ask(command, pairs);
            // An error reply becomes an exception, so a failed command ends its group through
            // Group.
            if (reply.ContainsKey("error")) throw new Exception(command + ": " + reply["error"]);
            return reply["result"];
        }

        public void Dispose() {
            // Closing input lets the owner end on its own; if it is still running after 30 s, it
            // is killed.
            process.StandardInput.Close();
            if (!process.WaitForExit(30000)) process.Kill();
        }
    }

    /// <summary>
    /// Under Mono the self-test ends at its first Windows-only check, WindowsApplications' path check.
    /// </summary>
    private static void SelfTest() {
        var info = new ProcessStartInfo(Path.Combine(App, "zalvinex-desktop.exe"), "--self-test") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Work, "self-test");
        using (var process = Process.Start(info)) {
            // Standard error is read asynchronously while output is read to the end, so neither
            // pipe can fill and stall the child.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Passes only with no FAIL line, the "TUN logs disabled" pass present, and a stack
            // trace through WindowsApplications.Validate on standard error.
            Check(!output.Contains("FAIL") && output.Contains("PASS TUN logs disabled\n") && error.Result.Contains("at WindowsApplications.Validate"), "self-test: every check passes up to the first Windows-only one");
        }
    }

    private static string Download(long limit, params object[] endpoints) {
        // Each call replaces the saved policy, so the given endpoints are the only ones the
        // transport may use, in the order given.
        WindowsOwner.SaveProtected("transport-policy.dpapi", DesktopPolicy.Remember(Transport(endpoints), WindowsOwner.Now));
        using (var output = new MemoryStream()) {
            // limit caps the bytes accepted; there is no cancellation and the last argument is
            // null.
            WindowsOwner.ReleaseFile("/api/app/v1/ping", output, limit, CancellationToken.None, null);
            return Encoding.UTF8.GetString(output.ToArray());
        }
    }

    private static void TransportRules() {
        // Files the owner code saves during this group go under the group's own folder.
        WindowsOwner.DirectoryPath = Path.Combine(Work, "transport");
        Check(Download(65536, Endpoint("panel.zalvinex.example", "127.0.0.1")) == Ping, "the transport answers through an endpoint");
        // Nothing listens on 127.0.0.2:443, so the first endpoint refuses the connection.
        Check(Download(65536, Endpoint("panel.zalvinex.example", "127.0.0.2"), Endpoint("panel.zalvinex.example", "127.0.0.1")) == Ping, "the transport moves on after a refused connection");
        // A name mismatch on the first endpoint must throw AuthenticationException, even though
        // the second endpoint would answer.
        bool identity = false;
        try { Download(65536, Endpoint("other.zalvinex.example", "127.0.0.1"), Endpoint("panel.zalvinex.example", "127.0.0.1")); } catch (AuthenticationException) { identity = true; }
        Check(identity, "the transport never moves on after a TLS name mismatch");
        // A 4-byte limit is below the 13-byte ping body, so the download must throw
        // InvalidOperationException.
        Reject(() => Download(4, Endpoint("panel.zalvinex.example", "127.0.0.1")), "a download over its limit is refused");
    }

    private static void PortRules() {
        bool refused = false;
        // Nothing listens on the port from FreePort here, so the timing must raise SocketException
        // rather than return a time.
        try { WindowsOwner.TcpTime("127.0.0.1", WindowsOwner.FreePort(), CancellationToken.None, 5000); } catch (SocketException) { refused = true; }
        Check(refused, "a TCP time to a closed port is a failure, not a time");
    }

    private static void OwnerCommands() {
        using (var owner = new Owner(Path.Combine(Work, "commands"))) {
            var ping = M(owner.Result("request", "path", "/api/app/v1/ping"));
            Check(WindowsOwner.Number(ping, "status") == 200 && T(ping, "body") == Ping, "request: a panel file comes back");
            string report = (string)owner.Result("diagnostics");
            Check(report.Contains("stage=http-complete") && report.Contains("operation=management") && report.Contains("http=200"), "diagnostics: the report lists the request");
            // The 404 comes back as a status rather than an error reply, and diagnostics must then
            // list it with the http-status cause.
            Check(Equals(M(owner.Result("request", "path", "/api/app/v1/missing"))["status"], 404) && ((string)owner.Result("diagnostics")).Contains("http=404 cause=http-status"), "diagnostics: a 404 answer is listed as failed by its status");
            owner.Result("updater", "action", "check");
            Dictionary<string, object> updater = null;
            // The check runs in the background: status is polled until its state is "error". The
            // message must then equal FailureMessage for the verifying stage, since the manifest
            // Main wrote cannot pass verification here.
            Check(Until(() => T(updater = M(owner.Result("updater", "action", "status")), "state") == "error") &&
                T(updater, "message") == WindowsUpdater.FailureMessage("verifying", new Exception()), "updater check: ends in error at the manifest's signature");
            // Registers an App Paths entry pointing at the core binary, so the listing has a known
            // item; the finally block removes it even if the check throws.
            string appPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\zalvinex-fixture.exe", program = Path.Combine(App, "zalvinexcore.exe");
            using (var key = Registry.CurrentUser.CreateSubKey(appPaths)) key.SetValue(null, program);
            try {
                Check(WindowsOwner.List(M(owner.Result("applications"))["items"]).Any(item => T(M(item), "packageName") == program), "applications: an App Paths entry is listed");
            } finally { Registry.CurrentUser.DeleteSubKeyTree(appPaths, false); }
            // An existing protocol key, so begin leaves the registration alone.
            Registry.CurrentUser.CreateSubKey(@"Software\Classes\zalvinex").Dispose();
            // The key is removed even if Auth throws; false lets the delete pass quietly when the
            // key is already gone.
            try { Auth(owner); } finally { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\zalvinex", false); }
            // Duplicate favorites collapse and keep their first order: ["de","de","fr"] reads back
            // as ["de","fr"].
            owner.Result("preferences", "subscriptionId", "sub-1", "favorites", new object[] { "de", "de", "fr" }, "sort", "latency");
            var preferences = M(owner.Result("preferences", "subscriptionId", "sub-1"));
            Check(WindowsOwner.List(preferences["favorites"]).SequenceEqual(new object[] { "de", "fr" }) && T(preferences, "sort") == "latency", "preferences: saved and read back");
            // Ask, not Result, because an error reply is the expected outcome here.
            Check(owner.Ask("preferences", "subscriptionId", "sub-1", "favorites", new object[0], "sort", "random").ContainsKey("error"), "preferences: an unsupported sort is refused");
            // 0 is the helper's status before any connect has turned the kill switch on.
            Check(Equals(owner.Result("killSwitch", "action", "status"), 0), "killSwitch: the status of the network helper");
            // A status read after the unknown command proves the owner still answers and stays
            // idle.
            Check(owner.Ask("unknown").ContainsKey("error") && T(M(owner.Result("status")), "state") == "idle", "an unknown command is answered with an error and the owner goes on");
        }
    }

    private static void Auth(Owner owner) {
        var begin = M(owner.Result("auth", "action", "begin", "provider", "site", "intent", "login"));
        // The callback lacks only its state value; each callback check appends one.
        string url = "https://panel.zalvinex.example/app/authorize?request_id=req-1", callback = "zalvinex://auth/callback?request_id=req-1&code=c0de&state=";
        Check(T(M(owner.Result("auth", "action", "bind", "requestId", "req-1", "data", O("authorize_url", url))), "url") == url, "auth bind: the vetted sign-in URL");
        // Forty-three 'A's differ from the state begin issued, so this callback must be refused.
        Check(owner.Ask("auth", "action", "callback", "uri", callback + new string('A', 43)).ContainsKey("error"), "auth callback: another state is refused");
        var exchange = M(owner.Result("auth", "action", "callback", "uri", callback + T(begin, "state")));
        string challenge;
        // The verifier's SHA-256 in unpadded base64url ('+' to '-', '/' to '_', '=' dropped), the
        // PKCE S256 form, must equal the challenge begin returned.
        using (var sha = SHA256.Create()) challenge = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(T(exchange, "code_verifier")))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Check(T(exchange, "code") == "c0de" && T(exchange, "request_id") == "req-1" && challenge == T(begin, "challenge"), "auth begin and callback: the challenge's verifier comes back for the exchange");
    }

    private static Dictionary<string, object> Connect(Owner owner, string subscription, int port, bool killSwitch) {
        // Uses Ask, so each caller decides whether an error reply is expected.
        return owner.Ask("connect", "mode", "proxy", "usage", "general", "iran", "direct", "subscriptionId", subscription, "serverId", "s1",
            "headers", O("Authorization", "Bearer fixture"), "localProxyPort", port, "killSwitch", killSwitch);
    }

    private static void Connection() {
        string data = Path.Combine(Work, "connection");
        // One port serves every connect in this group, so each check knows where the proxy should
        // listen.
        int port = WindowsOwner.FreePort();
        using (var owner = new Owner(data)) {
            // systemProxy needs Windows: this connect fails after its claim.
            bool failed = owner.Ask("connect", "mode", "systemProxy", "subscriptionId", "sub-1", "serverId", "s1", "headers", O("Authorization", "Bearer fixture"), "localProxyPort", port).ContainsKey("error");
            // The systemProxy connect just above needs Windows and fails; this proxy connect on
            // the same port must still succeed.
            var connected = Connect(owner, "sub-1", port, false);
            Check(failed && !connected.ContainsKey("error") && Fetch(port).EndsWith("zalvinex-page"), "connect after one that failed past its claim: a loopback page through the local port");
            // Routing rules with an inboundTag are taken as the core's DNS rules. Each must name
            // exactly one server IP plus the outbound of that server's route, in policy order.
            var dns = WindowsOwner.List(M(WindowsOwner.Decode(File.ReadAllText(Path.Combine(data, "zalviNex", "Windows", "core-config.json")))["routing"])["rules"]).Select(M).Where(rule => rule.ContainsKey("inboundTag"));
            Check(dns.Select(rule => WindowsOwner.List(rule["ip"]).Single() + " " + T(rule, "outboundTag")).SequenceEqual(new[] { "9.9.9.9 direct", "8.8.4.4 proxy" }), "connect: the core's queries to each DNS server leave by its route");
            var measure = M(owner.Result("measure", "subscriptionId", "sub-1", "serverId", "s1", "url", "http://127.0.0.1:" + WebPort + "/generate_204"));
            Check(WindowsOwner.Number(measure, "tcp") >= 0 && WindowsOwner.Number(measure, "delay") >= 0, "measure: both times for a server");
            // /page answers 200, not 204, so measure must reply with an error.
            Check(owner.Ask("measure", "subscriptionId", "sub-1", "serverId", "s1", "url", "http://127.0.0.1:" + WebPort + "/page").ContainsKey("error"), "measure: a page that doesn't answer 204 is no delay");
            // Single throws unless exactly one core runs, which ends the group.
            int first = Cores(data).Single();
            Process.GetProcessById(first).Kill();
            // Waits for a core with a new pid and a connected status; the page must then come
            // through the same port again.
            Check(Until(() => Cores(data).Any(pid => pid != first) && T(M(owner.Result("status")), "state") == "connected") && Fetch(port).EndsWith("zalvinex-page"), "a killed core: the owner reconnects with a new core");
            owner.Result("disconnect");
            Check(!Answers(port) && Cores(data).Length == 0, "disconnect: the port is closed and no core runs");
            // An inactive subscription must leave no open port, no core and an idle state.
            Check(Connect(owner, "sub-off", port, false).ContainsKey("error") && !Answers(port) && Cores(data).Length == 0 && T(M(owner.Result("status")), "state") == "idle", "an inactive profile: an error and nothing left running");
            Connect(owner, "sub-1", port, true);
            Check(Equals(M(owner.Result("status"))["killSwitch"], 1), "connect with the kill switch: the network helper reports it active");
            owner.Result("disconnect");
            Check(Equals(M(owner.Result("status"))["killSwitch"], 0), "disconnect: the kill switch is off");
            // The recovery tool removes the protection the owner left on and leaves its flag.
            Connect(owner, "sub-1", port, true);
            string recovery = Path.Combine(App, "zalvinex-recovery.exe");
            // --check must exit 10 while the filters remain, --silent must remove them and exit 0,
            // and a second --check must then exit 0.
            Check(Run(recovery, "--check", data) == 10 && Run(recovery, "--silent", data) == 0 && Run(recovery, "--check", data) == 0, "recovery: the kill switch's filters are removed");
        }
        // A new owner on the same data folder, started after the first one closed, must report
        // emergencyRecovery as true.
        using (var owner = new Owner(data)) Check(Equals(M(owner.Result("status"))["emergencyRecovery"], true), "recovery: its flag reaches the owner's status");
    }

    private static void Package() {
        string package = Path.Combine(Root, "out", "obj", "zalviNex-portable", "app.zip"), lacking = Path.Combine(Work, "lacking.zip");
        // Extract must succeed and leave every required file in the stage folder.
        update::WindowsUpdateInstaller.Extract(package, Path.Combine(Work, "stage-full"));
        Check(update::PortableLauncher.RequiredFiles.All(file => File.Exists(Path.Combine(Work, "stage-full", file))), "the installer accepts the app package");
        // The copy is closed before Extract reads it, because a zip's central directory is written
        // only when the archive is disposed.
        using (var source = new ZipArchive(File.OpenRead(package)))
        using (var target = new ZipArchive(File.Create(lacking), ZipArchiveMode.Create)) {
            // Copies every entry except the core executable, so the copy lacks one required file.
            foreach (var entry in source.Entries.Where(entry => entry.FullName != "zalvinexcore.exe")) {
                using (var input = entry.Open()) using (var output = target.CreateEntry(entry.FullName).Open()) input.CopyTo(output);
            }
        }
        Reject(() => update::WindowsUpdateInstaller.Extract(lacking, Path.Combine(Work, "stage-lacking")), "the installer refuses a package without a required file");
    }

    private static void Launcher() {
        string data = Path.Combine(Work, "portable"), target = Path.Combine(data, "zalviNex", "Portable", "App"), launcher = Path.Combine(Root, "out", "portable", "zalviNex-portable.exe");
        // FilePrivatePart of the built executable's version is the build the launcher must record
        // as cached.
        int build = FileVersionInfo.GetVersionInfo(Path.Combine(App, "zalviNex.exe")).FilePrivatePart;
        Check(Run(launcher, "", data) == 0 && update::PortableLauncher.RequiredFiles.All(file => File.Exists(Path.Combine(target, file))) &&
            update::PortableLauncher.CachedBuild(target) == build, "the launcher unpacks every required file at the build");
        // The owner that the unpacked zalviNex.exe starts makes its own folder.
        Check(Until(() => Directory.Exists(Path.Combine(data, "zalviNex", "Windows", "Updates-stable"))), "the launcher starts zalviNex.exe from the unpacked folder");
        // Sorted paths with their write times: sorting keeps the string independent of listing
        // order, and any rewritten file changes its ticks.
        Func<string> state = () => string.Join("\n", Directory.GetFileSystemEntries(target, "*", SearchOption.AllDirectories).OrderBy(path => path).Select(path => path + File.GetLastWriteTimeUtc(path).Ticks));
        string before = state();
        // A second run must exit 0 and leave every path and write time unchanged.
        Check(Run(launcher, "", data) == 0 && state() == before, "a second start leaves the folder as it was");
    }
}
