/*
 * A drop-down field with an outlined look, exposing its label, items, selection and error state as
 * styled properties so it can be bound and styled. Item templates pass straight through to the
 * inner Picker, while the error state is mirrored onto the control's "error" class and the Helper
 * text whenever either error property changes.
 */
using System.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace CydeLia.Launcher.Controls;

/// <summary>
/// A drop-down with an outlined field look: a label that sits in a notch cut into the
/// top edge of the outline, above a combo-box.
/// </summary>
public partial class OutlinedSelect : UserControl
{
    public static readonly StyledProperty<string?> LabelProperty =
        AvaloniaProperty.Register<OutlinedSelect, string?>(nameof(Label));

    public static readonly StyledProperty<IEnumerable?> ItemsSourceProperty =
        AvaloniaProperty.Register<OutlinedSelect, IEnumerable?>(nameof(ItemsSource));

    /// <summary>
    /// Bindings to SelectedItem are two-way unless the markup picks another mode, so a selection
    /// can flow back to the bound source.
    /// </summary>
    public static readonly StyledProperty<object?> SelectedItemProperty =
        AvaloniaProperty.Register<OutlinedSelect, object?>(
            nameof(SelectedItem),
            defaultBindingMode: Avalonia.Data.BindingMode.TwoWay);

    /// <summary>Explanation shown under the select. Only shown when <see cref="HasError"/> is
    /// set.</summary>
    public static readonly StyledProperty<string?> ErrorTextProperty =
        AvaloniaProperty.Register<OutlinedSelect, string?>(nameof(ErrorText));

    public static readonly StyledProperty<bool> HasErrorProperty =
        AvaloniaProperty.Register<OutlinedSelect, bool>(nameof(HasError));

    public OutlinedSelect()
    {
        InitializeComponent();
    }

    public string? Label
    {
        get => GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public IEnumerable? ItemsSource
    {
        get => GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public string? ErrorText
    {
        get => GetValue(ErrorTextProperty);
        set => SetValue(ErrorTextProperty, value);
    }

    public bool HasError
    {
        get => GetValue(HasErrorProperty);
        set => SetValue(HasErrorProperty, value);
    }

    /// <summary>
    /// This is not a styled property. It reads and writes Picker's template directly, so it cannot
    /// be a binding target and only works once InitializeComponent has created Picker.
    /// </summary>
    public IDataTemplate? ItemTemplate
    {
        get => Picker.ItemTemplate;
        set => Picker.ItemTemplate = value;
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // A change to either property re-derives all three updates from the current values. For
        // example, HasError true with an empty ErrorText sets the error class but keeps Helper
        // hidden.
        if (change.Property == HasErrorProperty || change.Property == ErrorTextProperty)
        {
            Classes.Set("error", HasError);
            Helper.Text = ErrorText;
            Helper.IsVisible = HasError && !string.IsNullOrEmpty(ErrorText);
        }
    }
}
