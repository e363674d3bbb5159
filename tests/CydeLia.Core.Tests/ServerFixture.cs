using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using CydeLia.Server.StandIn;

// Also built into CydeLia.Launcher.Blazor.Tests.
namespace CoreTests;

/// <summary>The stand-in game server, started once for all tests on a free loopback port with its data in a temp folder.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public string DataFolder { get; } = Temp.Folder("server");
    public string Address { get; private set; } = "";
    private WebApplication? _app;

    public async Task InitializeAsync()
    {
        // The editions a new profile may take come from the server's templates.
        Directory.CreateDirectory(Path.Join(DataFolder, "database"));
        await File.WriteAllTextAsync(Path.Join(DataFolder, "database", "templates.json"),
            """{ "profiles": { "Standard": { "bear": {}, "usec": {} }, "Edge Of Darkness": { "bear": {}, "usec": {} } } }""");

        int port = Temp.FreePort();
        _app = await StandInServer.BuildAsync(["--port", port.ToString(), "--data", DataFolder, "--mods", Path.Join(DataFolder, "mods")]);
        await _app.StartAsync();
        Address = $"http://127.0.0.1:{port}";
    }

    public async Task DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
        }
    }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>;

public static class Temp
{
    public static string Folder(string name)
    {
        string folder = Path.Join(Path.GetTempPath(), "cydelia-tests", $"{name}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
