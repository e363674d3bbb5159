using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MudBlazor.Services;
using NReco.Logging.File;
using Photino.Blazor;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.Helpers;
using CydeLia.Launcher.Helpers;
using CydeLia.Launcher.Platform;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("CydeLia.Launcher.Blazor.Tests")]

namespace CydeLia.Launcher;

/// <summary>
/// Start of the Blazor launcher: one instance per user, the services the pages inject, and the
/// Photino window that hosts the App component.
/// </summary>
public static class Launcher
{
    public static PhotinoBlazorApp App { get; internal set; }

    [STAThread]
    public static void Main(string[] args)
    {
        using var instance = new SingleInstanceGuard();
        if (!instance.TryClaimPrimary())
        {
            return;
        }

        var builder = PhotinoBlazorAppBuilder.CreateDefault(args);
        AddServices(builder.Services);
        builder.RootComponents.Add<global::CydeLia.Launcher.App>("#app");

        App = builder.Build();
        // Made here, the file logger's writer loop gets a thread of its own; made on Photino's first message
        // it would take that message's task scheduler, which runs it on the UI thread, forever.
        App.Services.GetRequiredService<ILoggerFactory>();

        var config = App.Services.GetRequiredService<ConfigHelper>();
        var settings = config.GetConfig();
        App.MainWindow
            .SetTitle(WindowTitle.AppName)
            .SetSize(settings.StartSize.Width, settings.StartSize.Height)
            .SetMinSize(960, 600)
            .SetTopMost(settings.AlwaysTop)
            .Center();

        // The size is kept for the next start, and the first-run setup is not shown again.
        App.MainWindow.WindowClosing += (_, _) =>
        {
            config.SetClientSize(App.MainWindow.Size.Height, App.MainWindow.Size.Width);
            config.SetFirstRun(false);
            return false;
        };

        App.Run();
    }

    /// <summary>Everything the pages and components inject.</summary>
    public static void AddServices(IServiceCollection services)
    {
        var level = new ConfigHelper().GetConfig().DebugLogging ? LogLevel.Debug : LogLevel.Information;
        services.AddLogging(logging => logging.SetMinimumLevel(level).AddConsole().AddFile(Paths.LauncherLog));
        services.AddMudServices();

        services.AddSingleton<ConfigHelper>();
        services.AddSingleton<StateHelper>();
        services.AddSingleton<HttpHelper>();
        services.AddSingleton<SessionHelper>();
        services.AddSingleton<LocaleHelper>();
        services.AddSingleton<GameHelper>();
        services.AddSingleton<LinuxHelper>();
        services.AddSingleton<TroubleshootingHelper>();
        services.AddSingleton<BackgroundHelper>();
        services.AddSingleton<WindowTitle>();
        services.AddSingleton<WindowsClipboard>();

        services.AddSingleton<BrowserBridge>();
        services.AddSingleton<TitleHelper>();
    }

    /// <summary>Closes the window, which ends Run and so the launcher.</summary>
    public static void RequestExit()
    {
        App.MainWindow.Close();
    }
}
