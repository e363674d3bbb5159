/*
 * Avalonia view hosting a ProfileViewModel through ReactiveUI.
 */
using Avalonia.ReactiveUI;
using ALDEREL.Launcher.ViewModels;

namespace ALDEREL.Launcher.Views;

public partial class ProfileView : ReactiveUserControl<ProfileViewModel>
{
    public ProfileView()
    {
        // Builds the controls from the paired XAML markup.
        InitializeComponent();
    }
}
