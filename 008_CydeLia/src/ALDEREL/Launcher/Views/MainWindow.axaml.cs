/*
 * Builds the launcher's main window and shares a notification manager tied to that window through
 * the Splat service locator.
 */
using Avalonia.Controls;
using Avalonia.ReactiveUI;
using Avalonia.Controls.Notifications;
using Avalonia;
using ALDEREL.Launcher.ViewModels;
using Splat;
using ALDEREL.Launcher;
using Avalonia.Layout;

namespace ALDEREL.Launcher.Views;

public partial class MainWindow : ReactiveWindow<MainWindowViewModel>
{
    public MainWindow()
    {
        InitializeComponent();

        var manager = new WindowNotificationManager(this);

        // Registered as a constant, so code resolving WindowNotificationManager from the locator
        // receives this window's instance.
        Locator.CurrentMutable.RegisterConstant(manager, typeof(WindowNotificationManager));
    }
}
