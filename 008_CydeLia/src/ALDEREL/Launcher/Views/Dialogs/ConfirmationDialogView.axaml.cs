/*
 * Avalonia control whose visual content is loaded from its matching XAML at construction.
 */
namespace ALDEREL.Launcher.Views.Dialogs;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

public class ConfirmationDialogView : UserControl
{
    public ConfirmationDialogView()
    {
        // Elements from the markup exist only after this load runs.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
