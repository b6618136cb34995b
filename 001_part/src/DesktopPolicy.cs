using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

/// <summary>
/// Checks the panel's connection and transport policies, keeps them with their local receipt time,
/// and builds the proxy core's configuration. A cached policy lives for its server lifetime
/// (expires_at - issued_at) counted from the local receipt, whatever the local clock says of the
/// server's timestamps.
/// </summary>
internal static class DesktopPolicy {
    private const string Receipt = "received_at";
    private static readonly string[] Usages = { "general", "gaming", "iran-ip" };
    private static readonly string[] Routes = { "direct", "proxy" };
    /// <summary>
    /// The addresses Iran's filter answers DNS queries with: they are tunnelled on every port so a
    /// poisoned answer still reaches the real site through the proxy.
    /// </summary>
    private static readonly object[] FilterIps = { "10.10.34.34", "10.10.34.35", "10.10.34.36", "2001:4188:2:600:10:10:34:34", "2001:4188:2:600:10:10:34:35", "2001:4188:2:600:10:10:34:36" };
    private static readonly object[] FilmDomains = { "domain:filimo.com", "domain:filmnet.ir", "domain:namava.ir" };
    /// <summary>
    /// Private, loopback, link-local, shared (CGNAT), benchmark, documentation, multicast and
    /// reserved ranges, and IPv4-mapped IPv6: none of them may serve the policy's DNS.
    /// </summary>
    private static readonly string[] Special = { "0.0.0.0/8", "10.0.0.0/8", "100.64.0.0/10", "127.0.0.0/8", "169.254.0.0/16", "172.16.0.0/12", "192.0.0.0/24", "192.0.2.0/24", "192.168.0.0/16", "198.18.0.0/15", "198.51.100.0/24", "203.0.113.0/24", "224.0.0.0/3", "::/127", "::ffff:0:0/96", "fc00::/7", "fe80::/10", "ff00::/8", "2001:db8::/32" };
    /// <summary>
    /// The protocols each outbound tag may carry; any other tag is refused.
    /// </summary>
    private static readonly Dictionary<string, string[]> Protocols = new Dictionary<string, string[]> {
        { "proxy", new[] { "vless", "vmess", "trojan", "shadowsocks" } }, { "direct", new[] { "freedom" } },
        { "block", new[] { "blackhole" } }, { "dns-out", new[] { "dns" } }
    };

    private static object Field(Dictionary<string, object> map, string key) {
        object value = null;
        WindowsOwner.Require(map != null && map.TryGetValue(key, out value), "ساختار سیاست اتصال معتبر نیست.");
        return value;
    }

    private static void OneOf(string value, string[] allowed) {
        WindowsOwner.Require(allowed.Contains(value), "مقدار سیاست اتصال پشتیبانی نمی‌شود.");
    }

    /// <summary>
    /// A canonical address (its own ToString, so "1.1.1.01" fails) outside every special range.
    /// </summary>
    internal static void PublicAddress(string address) {
        IPAddress parsed;
        WindowsOwner.Require(address != null && IPAddress.TryParse(address, out parsed) && parsed.ToString() == address &&
            !Special.Any(range => Within(parsed, range)), "نشانی DNS سیاست اتصال عمومی نیست.");
    }

    private static bool Within(IPAddress address, string range) {
        var parts = range.Split('/');
        byte[] network = IPAddress.Parse(parts[0]).GetAddressBytes(), bytes = address.GetAddressBytes();
        if (network.Length != bytes.Length) return false;
        int bits = int.Parse(parts[1]);
        for (int index = 0; index < bits; index++) {
            int mask = 0x80 >> (index % 8);
            if ((network[index / 8] & mask) != (bytes[index / 8] & mask)) return false;
        }
        return true;
    }

    /// <summary>
    /// Schema 1, a version, and a server lifetime above zero and at most one day.
    /// </summary>
    private static void Lifetime(Dictionary<string, object> value) {
        WindowsOwner.Require(value != null && WindowsOwner.Number(value, "schema_version") == 1 && WindowsOwner.Number(value, "version") >= 1, "نسخهٔ سیاست اتصال پشتیبانی نمی‌شود.");
        long lifetime = WindowsOwner.Number(value, "expires_at") - WindowsOwner.Number(value, "issued_at");
        WindowsOwner.Require(lifetime > 0 && lifetime <= 86400, "مدت اعتبار سیاست اتصال معتبر نیست.");
    }

    internal static void Validate(Dictionary<string, object> policy) {
        Lifetime(policy);
        var dns = WindowsOwner.Map(Field(policy, "dns"));
        var servers = WindowsOwner.List(Field(dns, "servers")).Select(WindowsOwner.Map).ToArray();
        WindowsOwner.Require(servers.Length > 0, "سرور DNS در سیاست اتصال نیست.");
        foreach (var server in servers) {
            PublicAddress(WindowsOwner.Text(server, "address", null));
            OneOf(WindowsOwner.Text(server, "protocol", ""), new[] { "udp", "tcp" });
            OneOf(WindowsOwner.Text(server, "route", ""), Routes);
            WindowsOwner.Require(WindowsOwner.Number(server, "timeout_ms") > 0, "مهلت DNS سیاست اتصال معتبر نیست.");
        }
        OneOf(WindowsOwner.Text(dns, "query_strategy", ""), new[] { "UseIP", "UseIPv4", "UseIPv6" });
        var routing = WindowsOwner.Map(Field(policy, "routing"));
        OneOf(WindowsOwner.Text(routing, "domain_strategy", ""), new[] { "AsIs", "IPIfNonMatch", "IPOnDemand" });
        OneOf(WindowsOwner.Text(routing, "direct_strategy", ""), new[] { "AsIs", "UseIP", "UseIPv4", "UseIPv6", "ForceIP", "ForceIPv4", "ForceIPv6" });
        var modes = WindowsOwner.Map(Field(routing, "modes"));
        foreach (string usage in Usages) {
            var mode = WindowsOwner.Map(Field(modes, usage));
            OneOf(WindowsOwner.Text(mode, "iran", ""), Routes);
            OneOf(WindowsOwner.Text(mode, "default", ""), Routes);
        }
    }

    internal static void Accept(Dictionary<string, object> value, Dictionary<string, object> previous) {
        Validate(value);
        Versioned(value, previous);
    }

    internal static void AcceptTransport(Dictionary<string, object> value, Dictionary<string, object> previous) {
        Lifetime(value);
        var endpoints = WindowsOwner.List(Field(value, "endpoints")).Select(WindowsOwner.Map).ToArray();
        WindowsOwner.Require(endpoints.Length > 0, "نشانی سرور در سیاست ارتباط نیست.");
        foreach (var endpoint in endpoints) {
            Uri url;
            IPAddress address;
            WindowsOwner.Require(Uri.TryCreate(WindowsOwner.Text(endpoint, "url", ""), UriKind.Absolute, out url) && url.Scheme == "https" &&
                IPAddress.TryParse(WindowsOwner.Text(endpoint, "connect_ip", ""), out address) &&
                Uri.CheckHostName(WindowsOwner.Text(endpoint, "tls_server_name", "")) == UriHostNameType.Dns, "نشانی سرور در سیاست ارتباط معتبر نیست.");
        }
        Versioned(value, previous);
    }

    /// <summary>
    /// A lower version is a rollback; the same version must carry the same content, timestamps and
    /// the local receipt aside.
    /// </summary>
    private static void Versioned(Dictionary<string, object> value, Dictionary<string, object> previous) {
        if (previous == null) return;
        long version = WindowsOwner.Number(value, "version"), before = WindowsOwner.Number(previous, "version");
        WindowsOwner.Require(version >= before, "سیاست قدیمی‌تر از نسخهٔ پذیرفته‌شده است.");
        WindowsOwner.Require(version > before || Content(value) == Content(previous), "محتوای سیاست بدون تغییر نسخه عوض شده است.");
    }

    private static string Content(Dictionary<string, object> value) {
        var copy = (Dictionary<string, object>)Canonical(value);
        foreach (string key in new[] { "issued_at", "expires_at", Receipt }) copy.Remove(key);
        return WindowsOwner.Encode(copy);
    }

    /// <summary>
    /// Keys in ordinal order and lists as arrays, so an encode/decode round trip compares equal.
    /// </summary>
    private static object Canonical(object value) {
        var map = value as Dictionary<string, object>;
        if (map != null) return map.OrderBy(pair => pair.Key, StringComparer.Ordinal).ToDictionary(pair => pair.Key, pair => Canonical(pair.Value));
        if (value is System.Collections.IEnumerable && !(value is string)) return WindowsOwner.List(value).Select(Canonical).ToArray();
        return value;
    }

    internal static Dictionary<string, object> Remember(Dictionary<string, object> value, long localNow) {
        var copy = WindowsOwner.Clone(value);
        copy[Receipt] = localNow;
        return copy;
    }

    private static bool Fresh(Dictionary<string, object> value, long now) {
        if (value == null || !value.ContainsKey(Receipt)) return false;
        long receipt = WindowsOwner.Number(value, Receipt);
        return receipt <= now && now < receipt + WindowsOwner.Number(value, "expires_at") - WindowsOwner.Number(value, "issued_at");
    }

    internal static Dictionary<string, object> Cached(Dictionary<string, object> value, long now) {
        WindowsOwner.Require(Fresh(value, now), "سیاست اتصال منقضی شده است؛ دوباره دریافت می‌شود.");
        Validate(value);
        return value;
    }

    /// <summary>
    /// The endpoints as (TLS host, connect address) while the transport policy is fresh, else the
    /// seed endpoint. ZALVINEX_SEED_ADDRESS points the seed elsewhere (a local panel stand-in).
    /// </summary>
    internal static Tuple<string, string>[] CachedTransport(Dictionary<string, object> value, long now) {
        if (Fresh(value, now)) {
            return WindowsOwner.List(value["endpoints"]).Select(WindowsOwner.Map).Select(endpoint =>
                Tuple.Create(WindowsOwner.Text(endpoint, "tls_server_name", ""), WindowsOwner.Text(endpoint, "connect_ip", ""))).ToArray();
        }
        string seed = Environment.GetEnvironmentVariable("ZALVINEX_SEED_ADDRESS");
        return new[] { Tuple.Create("panel.zalvinex.example", string.IsNullOrEmpty(seed) ? "203.0.113.10" : seed) };
    }

    private static void Port(int port) {
        WindowsOwner.Require(port >= 1 && port <= 65535, "درگاه محلی معتبر نیست.");
    }

    /// <summary>
    /// Copies the outbounds, refusing an unknown or repeated tag, a protocol that doesn't fit its
    /// tag, socket options and TLS without certificate checks.
    /// </summary>
    private static List<Dictionary<string, object>> Outbounds(object[] outbounds) {
        var result = outbounds.Select(WindowsOwner.Map).Select(WindowsOwner.Clone).ToList();
        var tags = new HashSet<string>();
        foreach (var outbound in result) {
            string tag = WindowsOwner.Text(outbound, "tag", "");
            WindowsOwner.Require(Protocols.ContainsKey(tag) && Protocols[tag].Contains(WindowsOwner.Text(outbound, "protocol", "")) && tags.Add(tag), "خروجی سرور معتبر نیست.");
            object stream;
            if (!outbound.TryGetValue("streamSettings", out stream)) continue;
            var settings = WindowsOwner.Map(stream);
            object tls;
            WindowsOwner.Require(!settings.ContainsKey("sockopt") && (!settings.TryGetValue("tlsSettings", out tls) || !WindowsOwner.Flag(WindowsOwner.Map(tls), "allowInsecure")), "تنظیمات امنیتی سرور مجاز نیست.");
        }
        WindowsOwner.Require(tags.Contains("proxy"), "خروجی سرور معتبر نیست.");
        return result;
    }

    private static Dictionary<string, object> Sniffing(bool fakeDns) {
        var destinations = new List<object> { "http", "tls", "quic" };
        if (fakeDns) destinations.Add("fakedns");
        return WindowsOwner.Obj("enabled", true, "destOverride", destinations.ToArray());
    }

    /// <summary>
    /// The core's configuration: loopback inbounds (one mixed SOCKS inbound when both ports are
    /// equal, no SOCKS inbound for port 0), the usage's default outbound first, and the rules: the
    /// core's DNS by each server's route, loopback direct, DNS dispatch, then either the panel's
    /// destination rules in order or the filter IPs, film exception and Iran routes.
    /// </summary>
    internal static Dictionary<string, object> Config(object[] outbounds, string usage, int httpPort, Dictionary<string, object> policy, long now, int socksPort, bool fakeDns, string iran, object[] destinationRules) {
        policy = Cached(policy, now);
        WindowsOwner.Require(Usages.Contains(usage), "نوع استفاده پشتیبانی نمی‌شود.");
        WindowsOwner.Require(iran == "direct" || iran == "iran", "مسیر سایت‌های ایرانی معتبر نیست.");
        Port(httpPort);
        if (socksPort != 0) Port(socksPort);
        var list = Outbounds(outbounds);
        var tags = list.Select(outbound => WindowsOwner.Text(outbound, "tag", "")).ToList();
        WindowsOwner.Require(tags.Contains("direct") && tags.Contains("dns-out"), "خروجی سرور معتبر نیست.");
        var routing = WindowsOwner.Map(policy["routing"]);
        var mode = WindowsOwner.Map(WindowsOwner.Map(routing["modes"])[usage]);
        var dns = WindowsOwner.Map(policy["dns"]);
        var servers = WindowsOwner.List(dns["servers"]).Select(WindowsOwner.Map).ToArray();
        var direct = list.First(outbound => WindowsOwner.Text(outbound, "tag", "") == "direct");
        if (!direct.ContainsKey("settings")) direct["settings"] = WindowsOwner.Obj();
        WindowsOwner.Map(direct["settings"])["domainStrategy"] = WindowsOwner.Text(routing, "direct_strategy", "");
        // The core sends unmatched traffic to its first outbound.
        string fallback = WindowsOwner.Text(mode, "default", "");
        var ordered = list.OrderBy(outbound => WindowsOwner.Text(outbound, "tag", "") == fallback ? 0 : 1).ToArray();
        // The core's own DNS queries to each server leave by that server's route.
        var rules = servers.Select(server => (object)WindowsOwner.Obj("type", "field", "inboundTag", new object[] { "dns-internal" },
            "ip", new object[] { WindowsOwner.Text(server, "address", "") }, "outboundTag", WindowsOwner.Text(server, "route", ""))).ToList();
        rules.Add(WindowsOwner.Obj("type", "field", "ip", new object[] { "127.0.0.0/8", "::1/128" }, "outboundTag", "direct"));
        rules.Add(WindowsOwner.Obj("type", "field", "port", 53, "outboundTag", "dns-out"));
        if (destinationRules != null) {
            foreach (object rule in destinationRules) {
                var copy = WindowsOwner.Clone(WindowsOwner.Map(rule));
                string tag = WindowsOwner.Text(copy, "outboundTag", "");
                WindowsOwner.Require(tag != "dns-out" && tags.Contains(tag), "قانون مسیر سرور معتبر نیست.");
                rules.Add(copy);
            }
        } else {
            string iranRoute = WindowsOwner.Text(mode, "iran", "");
            rules.Add(WindowsOwner.Obj("type", "field", "ip", FilterIps, "outboundTag", "proxy"));
            if (iran == "iran" || usage == "iran-ip") rules.Add(WindowsOwner.Obj("type", "field", "domain", FilmDomains, "outboundTag", "proxy"));
            rules.Add(WindowsOwner.Obj("type", "field", "domain", new object[] { "geosite:ir" }, "outboundTag", iranRoute));
            rules.Add(WindowsOwner.Obj("type", "field", "ip", new object[] { "geoip:ir" }, "outboundTag", iranRoute));
        }
        var inbounds = new List<object>();
        if (socksPort != httpPort) inbounds.Add(WindowsOwner.Obj("tag", "http-in", "listen", "127.0.0.1", "port", httpPort, "protocol", "http", "sniffing", Sniffing(fakeDns)));
        if (socksPort != 0) inbounds.Add(WindowsOwner.Obj("tag", "socks-in", "listen", "127.0.0.1", "port", socksPort, "protocol", "socks", "settings", WindowsOwner.Obj("auth", "noauth", "udp", true), "sniffing", Sniffing(fakeDns)));
        var dnsServers = new List<object>();
        if (fakeDns) dnsServers.Add("fakedns");
        foreach (var server in servers) {
            string address = WindowsOwner.Text(server, "address", "");
            dnsServers.Add(WindowsOwner.Obj("address", WindowsOwner.Text(server, "protocol", "") == "tcp" ? "tcp://" + address : address, "port", 53, "timeoutMs", WindowsOwner.Number(server, "timeout_ms")));
        }
        var config = WindowsOwner.Obj("inbounds", inbounds.ToArray(), "outbounds", ordered,
            "routing", WindowsOwner.Obj("domainStrategy", WindowsOwner.Text(routing, "domain_strategy", ""), "rules", rules.ToArray()),
            "dns", WindowsOwner.Obj("tag", "dns-internal", "queryStrategy", WindowsOwner.Text(dns, "query_strategy", ""), "servers", dnsServers.ToArray()));
        if (fakeDns) config["fakedns"] = new object[] { WindowsOwner.Obj("ipPool", "198.18.0.0/15", "poolSize", 65535) };
        return config;
    }

    /// <summary>
    /// A measurement core: one loopback HTTP inbound and only the proxy outbound, so a probe never
    /// falls back to a direct route.
    /// </summary>
    internal static Dictionary<string, object> ProbeConfig(object[] outbounds, int port) {
        Port(port);
        var proxy = Outbounds(outbounds).First(outbound => WindowsOwner.Text(outbound, "tag", "") == "proxy");
        return WindowsOwner.Obj("inbounds", new object[] { WindowsOwner.Obj("tag", "probe-in", "listen", "127.0.0.1", "port", port, "protocol", "http") },
            "outbounds", new object[] { proxy });
    }
}
