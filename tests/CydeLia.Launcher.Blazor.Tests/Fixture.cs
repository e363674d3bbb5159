using System.Net;
using System.Net.Sockets;
using AngleSharp.Dom;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using Photino.Blazor;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.Helpers;
using CydeLia.Launcher;
using CydeLia.Server.StandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LauncherTests;

/// <summary>The stand-in game server, started once on a free loopback port with its data in a temp folder.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public string Address { get; private set; } = "";
    private Microsoft.AspNetCore.Builder.WebApplication _app;

    public async Task InitializeAsync()
    {
        string data = Temp.Folder("server");
        Directory.CreateDirectory(Path.Join(data, "database"));
        await File.WriteAllTextAsync(Path.Join(data, "database", "templates.json"),
            """{ "profiles": { "Standard": { "bear": {}, "usec": {} }, "Edge Of Darkness": { "bear": {}, "usec": {} } } }""");

        int port = Temp.FreePort();
        _app = await StandInServer.BuildAsync(["--port", port.ToString(), "--data", data, "--mods", Path.Join(data, "mods")]);
        await _app.StartAsync();
        Address = $"http://127.0.0.1:{port}";
    }

    public async Task DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}

[CollectionDefinition("server")]
public class ServerCollection : ICollectionFixture<ServerFixture>;

public static class Temp
{
    public static string Folder(string name)
    {
        string folder = Path.Join(Path.GetTempPath(), "cydelia-blazor-tests", $"{name}-{Guid.NewGuid():N}");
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

/// <summary>
/// A launcher as Launcher.Main wires it (its services, its Photino app, not shown), over a fresh
/// config folder, with the dialog and popover hosts the layout provides.
/// </summary>
public abstract class LauncherTest : BunitContext, IAsyncLifetime
{
    private static readonly PhotinoBlazorApp App = PhotinoBlazorAppBuilder.CreateDefault([]).Build(null);

    protected LauncherTest()
    {
        Paths.ConfigFolder = Temp.Folder("config");
        JSInterop.Mode = JSRuntimeMode.Loose;
        Launcher.AddServices(Services);
        Launcher.App = App;
        Config.SetFirstRun(false);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    // MudBlazor's services dispose only asynchronously.
    Task IAsyncLifetime.DisposeAsync() => base.DisposeAsync().AsTask();

    protected ConfigHelper Config => Services.GetRequiredService<ConfigHelper>();
    protected StateHelper State => Services.GetRequiredService<StateHelper>();
    protected SessionHelper Session => Services.GetRequiredService<SessionHelper>();
    protected NavigationManager Nav => Services.GetRequiredService<NavigationManager>();
    protected ISnackbar Snackbar => Services.GetRequiredService<ISnackbar>();

    protected string Text(string key) => Services.GetRequiredService<LocaleHelper>().Get(key);

    /// <summary>The hosts for dialogs and popovers, rendered before the page as the layout does.</summary>
    protected IRenderedComponent<MudDialogProvider> Hosts()
    {
        Render<MudPopoverProvider>();
        return Render<MudDialogProvider>();
    }

    protected IElement Button<T>(IRenderedComponent<T> cut, string key) where T : IComponent =>
        cut.FindAll("button").First(b => b.TextContent.Trim().Equals(Text(key), StringComparison.OrdinalIgnoreCase));

    /// <summary>Clicks, again if the page re-rendered between finding the element and the click.</summary>
    protected static void Click(Func<IElement> find)
    {
        for (var i = 0; ; i++)
        {
            try
            {
                find().Click();
                return;
            }
            catch (Bunit.Rendering.UnknownEventHandlerIdException) when (i < 20)
            {
                Thread.Sleep(50);
            }
        }
    }

    protected bool SnackbarShows(string text) => Snackbar.ShownSnackbars.Any(s => s.Message.Contains(text));

    protected async Task<MiniProfile> ConnectWithProfile(string address, string username)
    {
        var server = new CydeLia.Core.Configuration.Server { ServerId = "standin", Name = "Stand-in", IpAddress = address };
        Config.SetServers([server]);
        Assert.True((await Session.ConnectToServerAsync(server)).Success);
        Assert.Equal(ProfileRequestResult.Success, await Session.CreateProfileAsync(username, "Standard"));
        return State.ProfileList.Single(p => p.Username == username);
    }
}
