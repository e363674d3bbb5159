/*
 * Collects a profile edition and a name, then hands them back through the Result task. Edition
 * choices and their descriptions come from a shared StateHelper map. Every text or selection
 * change reruns Update, which enables confirming only when both inputs are non-blank and recolors
 * the header from the typed name. OnConfirm (also reached by Enter) or OnCancel completes Result
 * with the pair or with null.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using CydeLia.Core.Helpers;
using CydeLia.Launcher.Controls;

namespace CydeLia.Launcher.Views.Dialogs;

public partial class CreateProfileDialog : UserControl
{
    /// <summary>
    /// TrySetResult ignores later calls, so the first confirm or cancel wins and any later one
    /// leaves that answer in place.
    /// </summary>
    private readonly TaskCompletionSource<(string Edition, string Username)?> _result = new();
    private readonly Dictionary<string, string> _editions = App.Services.GetRequiredService<StateHelper>().ProfileTypes;
    public Task<(string Edition, string Username)?> Result => _result.Task;

    public CreateProfileDialog()
    {
        InitializeComponent();

        LocaleHelper locale = App.Services.GetRequiredService<LocaleHelper>();

        Edition.Label = locale.Get("profile_add_edition") + "*";
        Edition.ItemsSource = _editions.Keys.ToList();

        Username.Label = locale.Get("profile_add_name") + "*";

        Edition.PropertyChanged += OnInputChanged;
        Username.PropertyChanged += OnInputChanged;
        KeyDown += OnKeyDown;

        // Called once here so the button and header match the empty starting inputs.
        Update();
    }

    private string? SelectedEdition => Edition.SelectedItem as string;

    private bool CanSubmit => !string.IsNullOrWhiteSpace(SelectedEdition) && !string.IsNullOrWhiteSpace(Username.Text);

    private void OnInputChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // PropertyChanged fires for every property, so only text and selection changes trigger a
        // refresh.
        if (e.Property == OutlinedField.TextProperty || e.Property == OutlinedSelect.SelectedItemProperty)
            Update();
    }

    private void Update()
    {
        ConfirmButton.IsEnabled = CanSubmit;

        // No selection, or an edition missing from the map, gives an empty description, which
        // hides the card.
        string description = SelectedEdition is string edition ? _editions.GetValueOrDefault(edition, "") : "";

        EditionDescription.Text = description;
        EditionCard.IsVisible = description != "";

        Color color = Color.Parse(Helpers.ModPageVisual.GetColor(Username.Text ?? ""));

        HeaderGlyph.Foreground = new SolidColorBrush(color, 1.0d);
        HeaderIcon.Background = new SolidColorBrush(color, 0.12d);
        HeaderIcon.BorderBrush = new SolidColorBrush(color, 0.4d);
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && CanSubmit)
            OnConfirm(sender, e);
    }

    private void OnConfirm(object? sender, RoutedEventArgs e)
    {
        // The null-forgiving operators rely on CanSubmit: the Enter path checks it, and
        // ConfirmButton is enabled only while it holds.
        _result.TrySetResult((SelectedEdition!, Username.Text!));
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        _result.TrySetResult(null);
    }
}
