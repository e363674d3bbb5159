using AngleSharp.Dom;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using Photino.Blazor;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.Helpers;
using CydeLia.Launcher;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LauncherTests;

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

    /// <summary>Runs on the renderer, so no render from a server's reply comes between finding an element and acting on it.</summary>
    protected void Act(Action action) => Renderer.Dispatcher.InvokeAsync(action).GetAwaiter().GetResult();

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
