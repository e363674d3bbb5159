/*
 * Login dialog whose awaited Result yields the entered username, or null when cancelled. Login is
 * enabled only while the username holds non-whitespace text, and Enter calls the login handler
 * only when the login button is enabled.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace CydeLia.Launcher.Views.Dialogs;

public partial class LoginDialog : UserControl
{
    private readonly TaskCompletionSource<string?> _result = new();

    public LoginDialog()
    {
        InitializeComponent();

        Username.PropertyChanged += (_, e) =>
        {
            if (e.Property != Controls.OutlinedField.TextProperty) return;

            LoginButton.IsEnabled = !string.IsNullOrWhiteSpace(Username.Text);
        };

        KeyDown += (s, e) =>
        {
            if (e.Key != Key.Enter || !LoginButton.IsEnabled) return;

            OnLogin(s, e);
        };
    }

    public Task<string?> Result => _result.Task;

    private void OnLogin(object? sender, RoutedEventArgs e)
    {
        _result.TrySetResult(Username.Text);
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        // Null tells cancel apart from login, and TrySetResult means only the first of the two is
        // delivered.
        _result.TrySetResult(null);
    }
}
