/*
 * Avalonia control for the register dialog, typed to its view model, whose layout is built from
 * XAML at construction.
 */
using Avalonia.Markup.Xaml;
using Avalonia.ReactiveUI;
using ALDEREL.Launcher.ViewModels.Dialogs;

namespace ALDEREL.Launcher.Views.Dialogs
{
    public partial class RegisterDialogView : ReactiveUserControl<RegisterDialogViewModel>
    {
        public RegisterDialogView()
        {
            // Loads the XAML-defined visual tree; child controls don't exist until this runs.
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
