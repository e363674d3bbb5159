/*
 * Builds the launcher's helpers over a new config folder, sharing one StateHelper, HttpHelper and
 * ConfigHelper among them, and adds helpers for adding servers and for connecting with a new
 * profile. Test parallelization is turned off for the whole assembly, because Paths.ConfigFolder
 * and the environment variables the tests change are process-wide.
 */
using CydeLia.Core.ALDEREL;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoreTests;

/// <summary>The launcher's helpers over a fresh config folder.</summary>
public sealed class Launcher
{
    public Launcher()
    {
        // This must be set first, so the ConfigHelper and the helpers built on it use a folder
        // that belongs to this Launcher alone.
        Paths.ConfigFolder = Temp.Folder("config");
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
        // A random id keeps each added server distinct. The whole list is then written back
        // through SetServers.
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
