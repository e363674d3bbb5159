/*
 * Avalonia control typed to ModInfoViewModel whose layout is loaded from its XAML markup.
 */
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using ALDEREL.Launcher.ViewModels;

namespace ALDEREL.Launcher.Views;

public class ModInfoView : ReactiveUserControl<ModInfoViewModel>
{
    public ModInfoView()
    {
        // Builds the visual tree from XAML when the control is constructed.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
