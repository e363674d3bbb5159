/*
 * Collects a server name and address in a dialog that is blank for a new server or prefilled from
 * an existing one. The constructor taking a server picks localized texts by prefix and routes
 * field changes and the Enter key to shared logic. The outcome is exposed as a task that completes
 * with a (name, address) pair on confirm or null on cancel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using CydeLia.Launcher.Helpers;

namespace CydeLia.Launcher.Views.Dialogs;

public partial class ServerFormDialog : UserControl
{
    /// <summary>
    /// TrySetResult only completes this once, so the first confirm or cancel wins and later ones
    /// are ignored.
    /// </summary>
    private readonly TaskCompletionSource<(string name, string address)?> _result = new();

    public ServerFormDialog()
    {
        InitializeComponent();
    }

    public ServerFormDialog(Server? editing) : this()
    {
        var locale = App.Services.GetRequiredService<LocaleHelper>();
        // Keys are built from this prefix, e.g. server_edit_title when editing, while both helper
        // texts always use the add keys.
        var prefix = editing == null ? "server_add" : "server_edit";
        Title.Text = locale.Get($"{prefix}_title");
        Description.Text = locale.Get($"{prefix}_text");
        NameField.Label = $"{locale.Get($"{prefix}_name")}*";
        NameField.HelperText = locale.Get("server_add_name_help");
        AddressField.Label = $"{locale.Get($"{prefix}_address")}*";
        AddressField.HelperText = locale.Get("server_add_address_help");
        ConfirmText.Text = locale.Get($"{prefix}_confirm").ToUpperInvariant();
        CancelText.Text = locale.Get($"{prefix}_cancel").ToUpperInvariant();
        NameField.Text = editing?.Name;
        AddressField.Text = editing?.IpAddress;
        NameField.PropertyChanged += OnFieldChanged;
        AddressField.PropertyChanged += OnFieldChanged;
        KeyDown += OnKeyDown;
        Update();
    }

    public Task<(string name, string address)?> Result => _result.Task;

    private bool CanSubmit => !string.IsNullOrWhiteSpace(NameField.Text)
        && !string.IsNullOrWhiteSpace(AddressField.Text);

    private void OnFieldChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        // PropertyChanged fires for every property, so only text changes refresh the button and
        // colors.
        if (e.Property == Controls.OutlinedField.TextProperty) Update();
    }

    private void Update()
    {
        ConfirmButton.IsEnabled = CanSubmit;
        // The accent color is derived from the combined text, so it changes as the user types.
        var color = Color.Parse(ModPageVisual.GetColor($"{NameField.Text}|{AddressField.Text}"));
        HeaderGlyph.Foreground = new SolidColorBrush(color);
        HeaderIcon.Background = new SolidColorBrush(color, 0.12);
        HeaderIcon.BorderBrush = new SolidColorBrush(color, 0.40);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter confirms only when both fields hold non-blank text, matching the button's enabled
        // state.
        if (e.Key == Key.Enter && CanSubmit) OnConfirm(sender, e);
    }

    private void OnConfirm(object? sender, RoutedEventArgs e)
    {
        var address = AddressField.Text!.Replace("https://", "").Trim();
        _result.TrySetResult((NameField.Text!, address));
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => _result.TrySetResult(null);
}
