// The stand-in for the proxy core zalvinexcore.exe. It listens on the config's inbounds (http, and
// socks which also serves HTTP) and forwards straight to each destination; outbounds, routing and
// dns are ignored.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal static class Core {
    private sealed class Inbound { public string Tag, Protocol, Listen; public int Port; }

    // One upstream. Retired is set when the proxy closes it on purpose, so its pump leaves the client open.
    private sealed class Link { public TcpClient Tcp; public string Key; public volatile bool Retired; }

    private static readonly object Gate = new object();
    private static readonly List<Inbound> Inbounds = new List<Inbound>();
    private static readonly Queue<string> Recent = new Queue<string>();
    private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
    private static readonly Stream Out = Console.OpenStandardOutput();
    private static int Total, Active;

    private static int Main(string[] args) {
        if (args.Length != 3 || args[0] != "run" || args[1] != "-c") {
            Console.Error.WriteLine("usage: zalvinexcore run -c <config>");
            return 2;
        }
        var listeners = new List<TcpListener>();
        try {
            var config = (IDictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(args[2]));
            foreach (IDictionary<string, object> item in (IEnumerable)config["inbounds"]) {
                var inbound = new Inbound {
                    Tag = Clean(item.ContainsKey("tag") ? Convert.ToString(item["tag"]) : ""), Protocol = Convert.ToString(item["protocol"]),
                    Listen = item.ContainsKey("listen") ? Convert.ToString(item["listen"]) : "127.0.0.1", Port = Convert.ToInt32(item["port"])
                };
                if (inbound.Protocol != "http" && inbound.Protocol != "socks") throw new NotSupportedException("inbound " + inbound.Tag + ": protocol " + inbound.Protocol);
                var listener = new TcpListener(IPAddress.Parse(inbound.Listen), inbound.Port);
                listener.Start();
                listeners.Add(listener);
                Inbounds.Add(inbound);
            }
        } catch (Exception error) {
            Console.Error.WriteLine("zalvinexcore: " + error.Message);
            return 1;
        }
        // All listeners are listening; connections wait in the backlog until the first report is out.
        Report();
        for (int i = 0; i < listeners.Count; i++) {
            TcpListener listener = listeners[i];
            Inbound inbound = Inbounds[i];
            Background(delegate { while (true) { TcpClient client = listener.AcceptTcpClient(); Background(delegate { using (client) Serve(client, inbound); }); } });
        }
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }

    private static void Background(ThreadStart body) {
        // An exception escaping a thread would end the process, so each body swallows its own.
        new Thread(delegate() { try { body(); } catch (Exception) { } }) { IsBackground = true }.Start();
    }

    private static void Serve(TcpClient client, Inbound inbound) {
        client.NoDelay = true;
        var first = new byte[1];
        // The socks inbound tells SOCKS5 (first byte 5) from an HTTP proxy request.
        if (inbound.Protocol == "socks" && client.Client.Receive(first, 1, SocketFlags.Peek) == 1 && first[0] == 5) Socks(client, inbound);
        else Http(client, inbound);
    }

    private static void Socks(TcpClient client, Inbound inbound) {
        NetworkStream stream = client.GetStream();
        // Only the no-auth method is offered; a client without it gets 0xFF.
        bool noAuth = Array.IndexOf(Read(stream, Read(stream, 2)[1]), (byte)0) >= 0;
        stream.Write(new byte[] { 5, (byte)(noAuth ? 0 : 0xFF) }, 0, 2);
        if (!noAuth) return;
        byte[] request = Read(stream, 4);
        string host = request[3] == 1 ? new IPAddress(Read(stream, 4)).ToString() :
            request[3] == 4 ? new IPAddress(Read(stream, 16)).ToString() :
            request[3] == 3 ? Latin1.GetString(Read(stream, Read(stream, 1)[0])) : null;
        byte[] port = host == null ? null : Read(stream, 2);
        Link link = null;
        // Reply codes: 8 unknown address type, 7 not CONNECT, 5 refused, 4 any other connect failure.
        byte code = (byte)(host == null ? 8 : request[1] != 1 ? 7 : 0);
        try { if (code == 0) link = Open(inbound, host, port[0] << 8 | port[1]); } catch (Exception error) {
            code = (byte)((error as SocketException)?.SocketErrorCode == SocketError.ConnectionRefused ? 5 : 4);
        }
        // The bound address is always reported as 0.0.0.0:0.
        stream.Write(new byte[] { 5, code, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 10);
        if (link != null) Relay(client, link);
    }

    private static void Http(TcpClient client, Inbound inbound) {
        NetworkStream stream = client.GetStream();
        Link current = null;
        try {
            for (string line; (line = ReadLine(stream)) != null; ) {
                if (line.Length == 0) continue;
                string[] parts = line.Split(' ');
                var headers = new List<string>();
                for (string header; (header = ReadLine(stream)) != null && header.Length > 0; ) headers.Add(header);
                string host, authority = parts.Length == 3 ? parts[1] : "", path = "/";
                int port;
                bool connect = parts.Length == 3 && parts[0] == "CONNECT";
                bool absolute = !connect && parts.Length == 3 && authority.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
                if (absolute) {
                    // Absolute form: the authority (minus any user info) names the destination; the rest is the path.
                    string rest = authority.Substring(7);
                    int slash = rest.IndexOfAny(new[] { '/', '?', '#' });
                    authority = slash < 0 ? rest : rest.Substring(0, slash);
                    authority = authority.Substring(authority.LastIndexOf('@') + 1);
                    if (slash >= 0) path = (rest[slash] == '/' ? "" : "/") + rest.Substring(slash);
                }
                if (!(connect || absolute) || !SplitHost(authority, connect ? 443 : 80, out host, out port)) { Answer(stream, "400 Bad Request"); return; }
                // A request naming another destination replaces the upstream.
                if (connect || current == null || current.Key != Destination(host, port)) {
                    Retire(current);
                    current = null;
                    try { current = Open(inbound, host, port); } catch (Exception) { Answer(stream, "502 Bad Gateway"); return; }
                    if (connect) {
                        Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                        Relay(client, current);
                        return;
                    }
                    Link mine = current;
                    Background(delegate { Pump(mine.Tcp.GetStream(), stream); if (!mine.Retired) Shut(client); });
                }
                var head = new StringBuilder(parts[0] + " " + path + " " + parts[2] + "\r\n");
                long length = 0;
                bool chunked = false;
                foreach (string header in headers) {
                    string name = header.Split(':')[0].Trim(), value = header.Substring(header.IndexOf(':') + 1).Trim();
                    if (name.Equals("Proxy-Connection", StringComparison.OrdinalIgnoreCase)) continue;
                    if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) long.TryParse(value, out length);
                    chunked |= name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) && value.ToLowerInvariant().Contains("chunked");
                    head.Append(header).Append("\r\n");
                }
                NetworkStream upstream = current.Tcp.GetStream();
                Write(upstream, head.Append("\r\n").ToString());
                // A chunked body is not parsed: the rest of the connection goes upstream as it is.
                if (chunked) { Pump(stream, upstream); return; }
                var buffer = new byte[16384];
                for (int n; length > 0; length -= n) {
                    if ((n = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, length))) <= 0) return;
                    upstream.Write(buffer, 0, n);
                }
            }
        } finally {
            Retire(current);
        }
    }

    private static Link Open(Inbound inbound, string host, int port) {
        // Tries each resolved address in turn; the last failure is the one thrown.
        SocketException failure = new SocketException((int)SocketError.HostNotFound);
        foreach (IPAddress address in Dns.GetHostAddresses(host)) {
            var tcp = new TcpClient(address.AddressFamily);
            try { tcp.Connect(address, port); } catch (SocketException error) { tcp.Close(); failure = error; continue; }
            tcp.NoDelay = true;
            var link = new Link { Tcp = tcp, Key = Destination(host, port) };
            lock (Gate) {
                Active++;
                Recent.Enqueue("connection id=" + ++Total + " inbound=" + inbound.Tag + " destination=" + Clean(link.Key));
                if (Recent.Count > 16) Recent.Dequeue();
                Report();
            }
            return link;
        }
        throw failure;
    }

    private static void Retire(Link link) {
        // Closes an upstream once (only its owning thread calls this) and takes it off the active count.
        if (link == null || link.Retired) return;
        link.Retired = true;
        Shut(link.Tcp);
        lock (Gate) Active--;
    }

    private static void Relay(TcpClient client, Link link) {
        // Both directions run until either side closes; then both sockets are shut.
        Background(delegate { Pump(link.Tcp.GetStream(), client.GetStream()); Shut(client); Shut(link.Tcp); });
        Pump(client.GetStream(), link.Tcp.GetStream());
        Shut(client);
        Retire(link);
    }

    private static void Pump(Stream from, Stream to) {
        var buffer = new byte[16384];
        try { for (int n; (n = from.Read(buffer, 0, buffer.Length)) > 0; ) to.Write(buffer, 0, n); } catch (Exception) { }
    }

    private static void Shut(TcpClient tcp) {
        // Shutdown first so a read blocked on another thread returns.
        try { tcp.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
        tcp.Close();
    }

    private static void Report() {
        lock (Gate) {
            var text = new StringBuilder("jCore diagnostics v3\n");
            foreach (Inbound inbound in Inbounds) text.Append("listener tag=" + inbound.Tag + " protocol=" + inbound.Protocol + " listen=" + Destination(inbound.Listen, inbound.Port) + "\n");
            text.Append("connections total=" + Total + " active=" + Active + "\n");
            foreach (string line in Recent) text.Append(line).Append('\n');
            byte[] bytes = Encoding.UTF8.GetBytes(text.Append('\n').ToString());
            try { Out.Write(bytes, 0, bytes.Length); Out.Flush(); } catch (IOException) { }
        }
    }

    private static bool SplitHost(string authority, int fallback, out string host, out int port) {
        // Accepts host, host:port, [v6] and [v6]:port.
        int end = authority.StartsWith("[") ? authority.IndexOf(']') : -1;
        int colon = authority.IndexOf(':', end + 1);
        host = end > 0 ? authority.Substring(1, end - 1) : colon < 0 ? authority : authority.Substring(0, colon);
        port = fallback;
        return host.Length > 0 && (colon < 0 || int.TryParse(authority.Substring(colon + 1), out port)) && port > 0 && port < 65536;
    }

    private static string Destination(string host, int port) {
        return (host.IndexOf(':') >= 0 ? "[" + host + "]" : host) + ":" + port;
    }

    private static string Clean(string value) {
        // Keeps each report entry on one line, without spaces, and at most 255 chars.
        var text = new StringBuilder();
        foreach (char c in value.Length > 255 ? value.Substring(0, 255) : value) text.Append(c <= ' ' || c >= 0x7F ? '_' : c);
        return text.ToString();
    }

    private static void Answer(Stream stream, string status) {
        Write(stream, "HTTP/1.1 " + status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
    }

    private static void Write(Stream stream, string text) {
        byte[] bytes = Latin1.GetBytes(text);
        stream.Write(bytes, 0, bytes.Length);
    }

    private static byte[] Read(Stream stream, int count) {
        var bytes = new byte[count];
        for (int at = 0, n; at < count; at += n) if ((n = stream.Read(bytes, at, count - at)) <= 0) throw new EndOfStreamException();
        return bytes;
    }

    private static string ReadLine(Stream stream) {
        // Byte by byte, so nothing past the line is consumed; null at end of stream, at most 64 KB.
        var line = new StringBuilder();
        for (int b; (b = stream.ReadByte()) != '\n'; line.Append((char)b)) {
            if (b < 0) return line.Length == 0 ? null : line.ToString();
            if (line.Length > 65536) throw new IOException("line too long");
        }
        return line.ToString().TrimEnd('\r');
    }
}
