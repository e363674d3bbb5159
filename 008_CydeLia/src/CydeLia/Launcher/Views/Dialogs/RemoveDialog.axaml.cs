/*
 * Builds the removal confirmation dialog's layout from its markup on construction.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace CydeLia.Launcher.Views.Dialogs;

public partial class RemoveDialog : UserControl
{
    public RemoveDialog()
    {
        InitializeComponent();
    }
}
