/*
 * Shows a removal confirmation with a table of label and value details, and exposes the user's
 * answer as an awaitable task. The constructor fills in the texts and adds one grid row per
 * detail. OnConfirm and OnCancel complete Result with true or false.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace CydeLia.Launcher.Views.Dialogs;

public partial class RemoveDialog : UserControl
{
    /// <summary>
    /// TrySetResult lets this complete only once, so clicks after the first answer are ignored.
    /// </summary>
    private readonly TaskCompletionSource<bool> _result = new();

    public RemoveDialog(string question, string confirm, string cancel, 
        
        IEnumerable<(string label, string value, bool monospace)> details) : this()
    {
        Question.Text = question;
        ConfirmText.Text = confirm.ToUpperInvariant();
        CancelText.Text = cancel.ToUpperInvariant();

        // The label sits in the default column 0 and the value in column 1 of the same row. For
        // example, three details fill rows 0, 1 and 2.
        var row = 0;
        foreach (var (label, value, monospace) in details)
        {
            Details.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            var labelBlock = new TextBlock
            {
                Classes = { "caption" },
                Text = label
            };

            var valueBlock = new TextBlock
            {
                Text = value
            };
            
            if (monospace)
            {
                valueBlock.Classes.Add("mono");
                valueBlock.LetterSpacing = 0.28;
            }

            Grid.SetRow(labelBlock, row);
            Grid.SetRow(valueBlock, row);
            Grid.SetColumn(valueBlock, 1);

            Details.Children.Add(labelBlock);
            Details.Children.Add(valueBlock);

            row++;
        }
    }

    public Task<bool> Result => _result.Task;

    private void OnConfirm(object? sender, RoutedEventArgs e) => _result.TrySetResult(true);

    private void OnCancel(object? sender, RoutedEventArgs e) => _result.TrySetResult(false);
}
