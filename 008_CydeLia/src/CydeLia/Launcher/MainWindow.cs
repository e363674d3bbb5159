/*
 * Declares MainWindow as an Avalonia Window and holds the flag that tells an explicit exit apart
 * from closing to the tray.
 */
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using CydeLia.Launcher.Views;
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Markup.Xaml;

namespace CydeLia.Launcher;

public partial class MainWindow : Window
{
    private bool _exitRequested;
}
