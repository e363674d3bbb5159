using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher;

public partial class App : Application
{
    /// <summary>The launcher's helpers, one of each, shared by the window and every view.</summary>
    public static IServiceProvider Services { get; private set; } = null!;

    public override void Initialize()
    {
        Services = new ServiceCollection()
            .AddLogging()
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
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
