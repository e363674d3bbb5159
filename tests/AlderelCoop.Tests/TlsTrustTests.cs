using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using AlderelCoop.Core;
using Xunit;

namespace AlderelCoop.Tests
{
    public class TlsTrustTests
    {
        /// A loopback TLS server presenting the certificate to one connection; returns its port.
        static int Serve(X509Certificate2 cert)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using (var c = listener.AcceptTcpClient())
                using (var ssl = new SslStream(c.GetStream()))
                    try { ssl.AuthenticateAsServer(cert); ssl.ReadByte(); } catch (IOException) { }
                listener.Stop();
            });
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static X509Certificate2 Cert(string name) =>
            new X509Certificate2(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "certs", name)), "");

        static byte[] Sha256(byte[] der)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create()) return sha.ComputeHash(der);
        }

        [Fact]
        public async Task Check_TrustsTheFirstFingerprintAndFlagsAChange()
        {
            var dir = Fake.Dir();
            var a = Cert("server-a.pfx");
            byte[] first = await TlsTrust.FetchFingerprint("127.0.0.1", Serve(a), 5000);
            Assert.Equal(Sha256(a.RawData), first);

            Assert.Equal(TrustState.FirstConnection, TlsTrust.Check(dir, "127.0.0.1:6969", first, out var none));
            Assert.Null(none);
            TlsTrust.Save(dir, "127.0.0.1:6969", first);
            Assert.Equal(TrustState.Trusted, TlsTrust.Check(dir, "127.0.0.1:6969", first, out _));

            byte[] second = await TlsTrust.FetchFingerprint("127.0.0.1", Serve(Cert("server-b.pfx")), 5000);
            Assert.Equal(TrustState.Changed, TlsTrust.Check(dir, "127.0.0.1:6969", second, out var pinned));
            Assert.Equal(TlsTrust.Ssh(first), TlsTrust.Ssh(pinned));
            Assert.Equal(TrustState.FirstConnection, TlsTrust.Check(dir, "127.0.0.1:7000", second, out _));
        }

        [Fact]
        public void OwnServerFingerprint_IsTheServersCertificateHash()
        {
            var dir = Fake.Dir();
            Assert.Null(TlsTrust.OwnServerFingerprint(dir));
            var a = Cert("server-a.pfx");
            Fake.Write(dir, "ALDEREL_Runtime/user/certs/certificate.pem", "-----BEGIN CERTIFICATE-----\n" +
                Convert.ToBase64String(a.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");

            Assert.Equal(Sha256(a.RawData), TlsTrust.OwnServerFingerprint(dir));
        }
    }
}
