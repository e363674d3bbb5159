/*
 * Builds one service container of singleton helpers plus a file logger writing to the launcher
 * log. It then loads the XAML and, under the classic desktop lifetime, creates the main window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NReco.Logging.File;
using CydeLia.Core.ALDEREL;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher;

public partial class App : Application
{
    /// <summary>The launcher's helpers, one of each, shared by the window and every view.</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Services is filled before the XAML loads, so anything resolved while the markup loads or the
    /// window is built finds the container ready.
    /// </summary>
    public override void Initialize()
    {
        // The log file is opened on first use, at the config folder and Debug logging switch then in use.
        Services = new ServiceCollection()
            .AddLogging(logging => logging.SetMinimumLevel(LogLevel.Debug))
            .AddSingleton<ILoggerProvider>(s => new FileLoggerProvider(Paths.LauncherLog, new FileLoggerOptions
            {
                MinLevel = s.GetRequiredService<ConfigHelper>().GetConfig().DebugLogging ? LogLevel.Debug : LogLevel.Information
            }))
            .AddSingleton<ConfigHelper>()
            .AddSingleton<LocaleHelper>()
            .AddSingleton<StateHelper>()
            .AddSingleton<HttpHelper>()
            .AddSingleton<SessionHelper>()
            .AddSingleton<GameHelper>()
            .AddSingleton<LinuxHelper>()
            .AddSingleton<TroubleshootingHelper>()
            .AddSingleton<TrayHelper>()
            .AddSingleton<WindowTitle>()
            .BuildServiceProvider();

        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a window; under any other lifetime no window is
        // created.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
