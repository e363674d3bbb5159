using System.Net;
using System.Net.Sockets;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using CydeLia.Server.StandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoreTests;

/// <summary>
/// Each test gets its own config folder, and helpers wired as the launchers wire them. The stand-in
/// game server runs once for all tests, on a free loopback port, with its data in a temp folder.
/// </summary>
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
        string folder = Path.Join(Path.GetTempPath(), "cydelia-core-tests", $"{name}-{Guid.NewGuid():N}");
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

/// <summary>The launcher's helpers over a fresh config folder.</summary>
public sealed class Launcher
{
    public Launcher(string? configFolder = null)
    {
        Paths.ConfigFolder = configFolder ?? Temp.Folder("config");
        Config = new ConfigHelper();
        State = new StateHelper();
        Http = new HttpHelper(State);
        Session = new SessionHelper(State, Http, Config);
        Game = new GameHelper(Config, State, Http);
        Linux = new LinuxHelper(Config);
    }

    public ConfigHelper Config { get; }
    public StateHelper State { get; }
    public HttpHelper Http { get; }
    public SessionHelper Session { get; }
    public GameHelper Game { get; }
    public LinuxHelper Linux { get; }

    public Server AddServer(string address)
    {
        var server = new Server { ServerId = Guid.NewGuid().ToString("N"), Name = "Test", IpAddress = address };
        List<Server> servers = Config.GetServers();
        servers.Add(server);
        Config.SetServers(servers);
        return server;
    }

    /// <summary>Connects to the server and creates a profile there.</summary>
    public async Task<MiniProfile> ConnectWithProfile(string address, string username)
    {
        Server server = AddServer(address);
        Assert.True((await Session.ConnectToServerAsync(server)).Success);
        Assert.Equal(ProfileRequestResult.Success, await Session.CreateProfileAsync(username, "Standard"));
        return State.ProfileList.Single(p => p.Username == username);
    }
}

/// <summary>Reports each step at once, in order (Progress&lt;T&gt; would post them).</summary>
public sealed class StepLog : IProgress<ConnectStep>
{
    public List<ConnectStep> Steps { get; } = new();
    public void Report(ConnectStep value) => Steps.Add(value);
}
