/*
 * Shows the current step text and raises Cancelled from the cancel handler; with no subscribers,
 * cancelling does nothing.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace CydeLia.Launcher.Views.Dialogs;

public partial class ProgressDialog : UserControl
{
    public event Action? Cancelled;

    public string Step
    {
        get => StepText.Text;
        set => StepText.Text = value;
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Cancelled?.Invoke();
}
