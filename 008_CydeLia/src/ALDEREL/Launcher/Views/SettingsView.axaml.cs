/*
 * Avalonia settings view for a SettingsViewModel that registers an empty activation handler, then
 * loads its XAML markup.
 */
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using ReactiveUI;
using ALDEREL.Launcher.ViewModels;
using System;

namespace ALDEREL.Launcher.Views;

public partial class SettingsView : ReactiveUserControl<SettingsViewModel>
{
    public SettingsView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        ReactiveUI.ViewForMixins.WhenActivated((IActivatableView)this, delegate (Action<IDisposable> disposables)
        {
        });
        AvaloniaXamlLoader.Load(this);
    }
}
