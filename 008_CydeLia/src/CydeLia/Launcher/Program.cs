using Avalonia;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher;

public static class Program
{
    public static SingleInstanceGuard InstanceGuard { get; } = new();

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        if (!InstanceGuard.TryClaimPrimary())
        {
            InstanceGuard.Dispose();

            return;
        }

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            InstanceGuard.Dispose();
        }
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            // Prefer Wayland; falls back to X11 if Wayland isn't available.
            .UseWaylandWithFallback()
            .With(new Win32PlatformOptions
            {
                // Use software rendering on Windows.
                RenderingMode = [Win32RenderingMode.Software]
            })
            .With(new X11PlatformOptions
            {
                // WM_CLASS for X11 — lets KDE / GNOME / i3 group the window under one
                // taskbar entry and apply per-app rules.
                WmClass = "ALDEREL.Launcher",
            })
            .LogToTrace();
    }
}
