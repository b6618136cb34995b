/*
 * Verifies a signed release envelope. The envelope is JSON with algorithm, key_id, base64url
 * payload and signature fields. The signature is checked as RSA SHA-256 using a certificate
 * embedded as an assembly resource, whose SHA-256 must equal a pinned constant that key_id must
 * also name. The payload is then decoded as strict UTF-8 JSON and validated by
 * ParseVerifiedPayload. VerifyArchive binds a downloaded file to the release's size and hash.
 * Every check fails through Require as InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// Filled only by ParseVerifiedPayload, after the signature check in Verify.
/// </summary>
sealed class WindowsRelease {
    internal long Build, Minimum, Size, Expires;
    internal string Version, Url, Hash;
}

static class WindowsUpdateManifest {
    internal const string CertificateHash = "7dafe8f8b7335d0dc8e9ead95cb844e6c551a547136b42f6ea3c9a4f8fac425d", Channel = "stable", ReleasePath = "/api/app/v1/releases/windows/stable";
    /// <summary>
    /// Caps input length and nesting depth. The instance is shared, so Decode locks on it.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 65536, RecursionLimit = 16 };
    internal static void Require(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
    internal static void RequireBuild(long current, long minimum) { Require(current >= minimum, "برای اتصال، به‌روزرسانی برنامه الزامی است."); }
    internal static Dictionary<string, object> Decode(string value) { lock (Json) return Json.Deserialize<Dictionary<string,object>>(value); }
    internal static string Text(Dictionary<string,object> value, string key) { object x; Require(value.TryGetValue(key, out x) && x is string, "ساختار انتشار معتبر نیست."); return (string)x; }
    /// <summary>
    /// JavaScriptSerializer returns whole numbers as int or long. A value such as 1.5 comes back as
    /// a decimal and is rejected, as is a quoted number.
    /// </summary>
    internal static long Number(Dictionary<string,object> value, string key) { object x; Require(value.TryGetValue(key, out x) && (x is int || x is long), "عدد انتشار معتبر نیست."); return Convert.ToInt64(x); }
    internal static string Hash(Stream stream) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Converts base64url to standard base64 and pads to a multiple of 4; for example, 10
    /// characters are padded with "==" to 12.
    /// </summary>
    static byte[] Unbase64(string value) { Require(value.Length <= 65536, "انتشار بیش از اندازه است."); value = value.Replace('-', '+').Replace('_', '/'); return Convert.FromBase64String(value.PadRight(((value.Length + 3) / 4) * 4, '=')); }
    internal static WindowsRelease Verify(string envelope, long current, long highest, long now) {
        var value = Decode(envelope);
        Require(Text(value, "algorithm") == "SHA256withRSA" && Text(value, "key_id") == CertificateHash, "کلید انتشار معتبر نیست.");
        byte[] certBytes;
        using (Stream cert = Assembly.GetExecutingAssembly().GetManifestResourceStream("zalvinex-update-cert")) {
            Require(cert != null && cert.Length <= 16384, "گواهی انتشار پیدا نشد.");
            using (MemoryStream memory = new MemoryStream()) { cert.CopyTo(memory); certBytes = memory.ToArray(); }
        }
        using (MemoryStream stream = new MemoryStream(certBytes)) Require(Hash(stream) == CertificateHash, "گواهی انتشار معتبر نیست.");
        byte[] payload = Unbase64(Text(value, "payload"));
        Require(payload.Length <= 16384, "اطلاعات انتشار بیش از اندازه است.");
        using (X509Certificate2 certificate = new X509Certificate2(certBytes))
        using (RSACryptoServiceProvider key = (RSACryptoServiceProvider)certificate.PublicKey.Key)
            Require(key.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Unbase64(Text(value, "signature"))), "امضای انتشار معتبر نیست.");
        // The UTF8Encoding is created with throwOnInvalidBytes set, so malformed UTF-8 throws
        // instead of being replaced.
        return ParseVerifiedPayload(Decode(new UTF8Encoding(false, true).GetString(payload)), current, highest, now);
    }
    internal static WindowsRelease ParseVerifiedPayload(Dictionary<string,object> data, long current, long highest, long now) {
        Require(Text(data, "platform") == "windows" && Text(data, "abi") == "x64" && Text(data, "package_name") == "com.zalvinex.windows" && Text(data, "channel") == Channel, "انتشار مخصوص این نسخهٔ ویندوز نیست.");
        var release = new WindowsRelease { Build=Number(data,"version_code"), Minimum=Number(data,"minimum_build"), Version=Text(data,"version_name"), Url=Text(data,"archive_url"), Hash=Text(data,"sha256"), Size=Number(data,"size"), Expires=Number(data,"expires_at") };
        long published=Number(data,"published_at");
        // The build is capped at 65535, and the minimum must lie between 1 and the build.
        Require(release.Build >= current && release.Build >= highest && release.Build <= 65535 && release.Minimum >= 1 && release.Minimum <= release.Build, "نسخهٔ انتشار قدیمی یا نامعتبر است.");
        // Allows published_at up to 300 seconds in the future. Expiry must be after both now and
        // published_at, and the signed lifetime may be at most 7776000 seconds (90 days).
        Require(published > 0 && published <= now+300 && release.Expires > now && release.Expires > published && release.Expires-published <= 7776000, "اطلاعات انتشار منقضی یا نامعتبر است.");
        // The URL must match exactly; for build 42 it must end in ReleasePath + "/42/zip".
        Require(release.Url == "https://panel.zalvinex.example" + ReleasePath + "/" + release.Build + "/zip", "نشانی دریافت انتشار مجاز نیست.");
        Require(Regex.IsMatch(release.Hash, "^[0-9a-f]{64}$") && release.Size > 0 && release.Size <= 536870912 && release.Version.Length <= 64, "مشخصات فایل انتشار معتبر نیست.");
        return release;
    }
    internal static void VerifyArchive(string path, WindowsRelease release) { using (FileStream file=File.OpenRead(path)) VerifyArchive(file, release); }
    /// <summary>
    /// The position is reset before and after hashing, so the caller can read the same stream from
    /// the start, as Main does when it extracts.
    /// </summary>
    internal static void VerifyArchive(Stream input, WindowsRelease release) { input.Position = 0; Require(input.Length == release.Size && Hash(input) == release.Hash, "اندازه یا هش بستهٔ دریافتی معتبر نیست."); input.Position = 0; }
}
