/*
 * Loads the progress dialog's layout from its markup when constructed.
 */
using Avalonia.Controls;

namespace CydeLia.Launcher.Views.Dialogs;

public partial class ProgressDialog : UserControl
{
    public ProgressDialog()
    {
        InitializeComponent();
    }
}
