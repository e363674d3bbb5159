/*
 * Confirm completes the dialog's Result task, unless Settings reports errors. In that case confirm
 * shows an error toast and leaves the task pending, so the user can correct the input and confirm
 * again.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using CydeLia.Core.Helpers;
using CydeLia.Launcher.Controls;

namespace CydeLia.Launcher.Views.Dialogs;

public partial class LinuxSetupDialog : UserControl
{
    private readonly TaskCompletionSource _result = new();

    public LinuxSetupDialog()
    {
        InitializeComponent();
    }

    public Task Result => _result.Task;

    private void OnConfirm(object? sender, RoutedEventArgs e)
    {
        var locale = App.Services.GetRequiredService<LocaleHelper>();

        if (Settings.HasErrors)
        {
            ToastHost.Show(locale.Get("setting_confirm_error_1"), ToastSeverity.Error);
            return;
        }

        ToastHost.Show(locale.Get("linux_add_success"), ToastSeverity.Success);
        // TrySetResult ignores any confirm after the task has already completed.
        _result.TrySetResult();
    }
}
