using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using AlderelCoop.Core;
using Xunit;

namespace AlderelCoop.Tests
{
    public class ServerHostTests
    {
        /// This code base's stand-in game server (stubs/Server), built beside the tests.
        static string StandInServer()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (d != null && !Directory.Exists(Path.Combine(d.FullName, "stubs", "Server"))) d = d.Parent;
            var exe = Path.Combine(d.FullName, "stubs", "Server", "bin", "Debug", "net10.0", "CydeLia.Server");
            Assert.True(File.Exists(exe), "Build stubs/Server first: " + exe);
            return exe;
        }

        static (string dir, int port) Install()
        {
            var dir = Fake.Dir();
            Directory.CreateDirectory(Path.Combine(dir, "ALDEREL_Runtime"));
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return (dir, port);
        }

        [Fact]
        public async Task StartAsync_RunsTheServerUntilStop()
        {
            var (dir, port) = Install();
            // The install's server reads its port from http.json; the stand-in takes it from its environment.
            Environment.SetEnvironmentVariable("STANDIN_port", port.ToString());
            var host = new ServerHost(dir, StandInServer());
            var lines = new List<string>();
            host.Line += l => { lock (lines) lines.Add(l); };
            var status = new Sync<string>();
            Assert.False(await host.IsUp(port));

            try
            {
                Assert.True(await host.StartAsync(port, status, CancellationToken.None));
                Assert.True(host.OwnsServer);
                Assert.True(await host.IsUp(port));
                Assert.Equal("Server running", status.Seen.Last());
            }
            finally
            {
                host.Stop();
            }

            Assert.False(host.OwnsServer);
            Assert.False(await host.IsUp(port));
            Assert.NotEmpty(lines);
            Assert.Contains(lines[0], File.ReadAllText(host.LogPath));
        }

        [Fact]
        public async Task StartAsync_UsesAServerThatIsAlreadyUpWithoutOwningIt()
        {
            var (dir, port) = Install();
            var other = new TcpListener(IPAddress.Loopback, port);
            other.Start();
            try
            {
                var host = new ServerHost(dir);
                var status = new Sync<string>();
                Assert.True(await host.StartAsync(port, status, CancellationToken.None));
                Assert.False(host.OwnsServer);
                Assert.Equal("Server already running", status.Seen.Single());
            }
            finally
            {
                other.Stop();
            }
        }

        [Fact]
        public async Task StartAsync_FailsWhenTheServerExitsOrIsMissing()
        {
            var (dir, port) = Install();
            var status = new Sync<string>();

            Assert.False(await new ServerHost(dir, "/bin/false").StartAsync(port, status, CancellationToken.None));
            Assert.Equal("The server stopped (exit code 1)", status.Seen.Last());

            Assert.False(await new ServerHost(dir).StartAsync(port, status, CancellationToken.None));
            Assert.StartsWith("The server is missing", status.Seen.Last());
        }
    }
}
