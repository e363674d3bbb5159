using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace AlderelCoop.Core
{
    /// <summary>
    /// Trust on first use for servers with their own certificate: the SHA-256 of a server's
    /// certificate is remembered per address:port in the install, and a later different one is
    /// reported as changed.
    /// </summary>
    public static class TlsTrust
    {
        const string StoreFile = @"ALDEREL_Runtime\user\Launcher\trusted-servers.json";
        const string OwnCertFile = @"ALDEREL_Runtime\user\certs\certificate.pem";

        /// The SHA-256 of the certificate the server at host:port presents.
        public static async Task<byte[]> FetchFingerprint(string host, int port, int timeoutMs)
        {
            using (var tcp = new TcpClient())
            {
                var connect = tcp.ConnectAsync(host, port);
                if (await Task.WhenAny(connect, Task.Delay(timeoutMs)) != connect)
                    throw new TimeoutException("No answer from " + host + ":" + port + ".");
                await connect;
                // Any certificate is accepted here: the fingerprint is what gets checked.
                using (var ssl = new SslStream(tcp.GetStream(), false, (_, c, _, _) => true))
                {
                    var auth = ssl.AuthenticateAsClientAsync(host);
                    if (await Task.WhenAny(auth, Task.Delay(timeoutMs)) != auth)
                        throw new TimeoutException(host + ":" + port + " did not complete the TLS handshake.");
                    await auth;
                    using (var sha = SHA256.Create())
                        return sha.ComputeHash(ssl.RemoteCertificate.GetRawCertData());
                }
            }
        }

        public static TrustState Check(string dir, string endpoint, byte[] fingerprint, out string pinnedBase64)
        {
            Load(dir).TryGetValue(endpoint, out pinnedBase64);
            if (pinnedBase64 == null) return TrustState.FirstConnection;
            return pinnedBase64 == Convert.ToBase64String(fingerprint) ? TrustState.Trusted : TrustState.Changed;
        }

        public static void Save(string dir, string endpoint, byte[] fingerprint)
        {
            var pins = Load(dir);
            pins[endpoint] = Convert.ToBase64String(fingerprint);
            var path = Path.Combine(dir, StoreFile);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            Json.WriteObject(path, pins);
        }

        static Dictionary<string, string> Load(string dir)
        {
            var path = Path.Combine(dir, StoreFile);
            if (!File.Exists(path)) return new Dictionary<string, string>();
            return Json.ReadObject(path).ToDictionary(kv => kv.Key, kv => kv.Value as string);
        }

        /// The fingerprint in the form "SHA256:" + unpadded base64, as SSH shows host keys.
        public static string Ssh(byte[] fingerprint)
        {
            return "SHA256:" + Convert.ToBase64String(fingerprint).TrimEnd('=');
        }

        public static string Ssh(string base64)
        {
            return Ssh(Convert.FromBase64String(base64));
        }

        /// The first bytes as colon-separated hex, for a quick read-out.
        public static string ShortHex(byte[] fingerprint)
        {
            return string.Join(":", fingerprint.Take(6).Select(b => b.ToString("X2")));
        }

        /// The fingerprint of the certificate this install's server made on its first start, or null.
        public static byte[] OwnServerFingerprint(string dir)
        {
            var path = Path.Combine(dir, OwnCertFile);
            if (!File.Exists(path)) return null;
            var m = Regex.Match(File.ReadAllText(path), "-----BEGIN CERTIFICATE-----(.*?)-----END CERTIFICATE-----", RegexOptions.Singleline);
            if (!m.Success) return null;
            using (var sha = SHA256.Create())
                return sha.ComputeHash(Convert.FromBase64String(Regex.Replace(m.Groups[1].Value, @"\s", "")));
        }
    }
}
