/*
 * Provides an input control whose label, helper text, error state, placeholder, two-way text and
 * trailing content are styled properties for XAML binding. When the error flag, error text or
 * helper text changes, it toggles an "error" style class and picks what the helper line shows: the
 * error message if an error is flagged and that message is non-empty, otherwise the helper text.
 */
using Avalonia;
using Avalonia.Controls;

namespace CydeLia.Launcher.Controls;

public partial class OutlinedField : UserControl
{
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<OutlinedField, string?>(nameof(Label));

    public static readonly StyledProperty<string?> HelperTextProperty =
        AvaloniaProperty.Register<OutlinedField, string?>(nameof(HelperText));

    public static readonly StyledProperty<string?> ErrorTextProperty =
        AvaloniaProperty.Register<OutlinedField, string?>(nameof(ErrorText));

    public static readonly StyledProperty<bool> HasErrorProperty =
        AvaloniaProperty.Register<OutlinedField, bool>(nameof(HasError));

    public static readonly StyledProperty<string?> PlaceholderProperty =
        AvaloniaProperty.Register<OutlinedField, string?>(nameof(Placeholder));

    /// <summary>
    /// Text binds two-way by default, so edits flow back to a bound source without setting a Mode
    /// in XAML.
    /// </summary>
    public static readonly StyledProperty<string?> TextProperty =
        AvaloniaProperty.Register<OutlinedField, string?>(nameof(Text), defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    public static readonly StyledProperty<object?> TrailingProperty =
        AvaloniaProperty.Register<OutlinedField, object?>(nameof(Trailing));

    public OutlinedField()
    {
        InitializeComponent();
    }

    public string? Label { get => GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string? HelperText { get => GetValue(HelperTextProperty); set => SetValue(HelperTextProperty, value); }
    public string? ErrorText { get => GetValue(ErrorTextProperty); set => SetValue(ErrorTextProperty, value); }
    public bool HasError { get => GetValue(HasErrorProperty); set => SetValue(HasErrorProperty, value); }
    public string? Placeholder { get => GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
    public string? Text { get => GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public object? Trailing { get => GetValue(TrailingProperty); set => SetValue(TrailingProperty, value); }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Only these three properties affect the helper line. If none ever changes from its
        // default, this block never runs and Helper keeps whatever the markup sets.
        if (change.Property == HasErrorProperty || change.Property == ErrorTextProperty || change.Property == HelperTextProperty)
        {
            Classes.Set("error", HasError);
            // Example: HasError true with ErrorText "" falls back to HelperText rather than
            // showing an empty error.
            Helper.Text = HasError && !string.IsNullOrEmpty(ErrorText) ? ErrorText : HelperText;
            // Hidden whenever the chosen text is null or empty, such as when HasError is false and
            // HelperText is unset.
            Helper.IsVisible = !string.IsNullOrEmpty(Helper.Text);
        }
    }
}
