/*
 * Collects the Linux launch settings (a prefix folder, the umu-run path, extra launch settings and
 * a Proton version) and saves them through ConfigHelper. The markup is built in code:
 * BuildRenderTree wraps BuildDialogContent, which holds a warning alert, a MudForm filled by
 * BuildFormContent and a confirm button. OnParametersSetAsync loads ProtonList from LinuxHelper
 * and settles the chosen version before the select lists its items. Every field writes straight
 * into the LinuxSettings instance. Submit saves only when both paths exist on disk, and on success
 * it closes the dialog with Ok(true).
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Dialogs.Linux;

public class LinuxSettingsDialog : ComponentBase
{
    /// <summary>
    /// SVG path markup used as the end adornment of both path fields; clicking that adornment opens
    /// the matching file or folder picker.
    /// </summary>
    private const string FolderIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2h-8l-2-2z\"/>";

    /// <summary>
    /// Starts false, so the confirm button stays disabled until the form first reports itself valid
    /// through IsValidChanged.
    /// </summary>
    private bool _formValid;
    /// <summary>
    /// Filled by the reference capture when the form renders, and null before the first render; the
    /// picker handlers revalidate through it.
    /// </summary>
    private MudForm? _form;

    /// <summary>
    /// Supplied by MudBlazor when the component is shown as a dialog; Submit closes the dialog
    /// through it.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance? MudDialog { get; set; }

    /// <summary>
    /// True for an empty path, a file that does not exist, or a file not named exactly "umu-run".
    /// For example, an existing "/opt/umu/umu-run" passes, while "/opt/umu/umu-run.sh" fails. The
    /// property is recomputed, and so checks the disk, on every access.
    /// </summary>
    private bool UmuError =>
        string.IsNullOrEmpty(LinuxSettings.UmuPath) || !File.Exists(LinuxSettings.UmuPath) || Path.GetFileName(LinuxSettings.UmuPath) != "umu-run";

    /// <summary>
    /// The prefix must be an existing directory; an empty string counts as an error without
    /// touching the disk.
    /// </summary>
    private bool PrefixError => string.IsNullOrEmpty(LinuxSettings.PrefixPath) || !Directory.Exists(LinuxSettings.PrefixPath);
    /// <summary>
    /// Submit checks this again because the button state comes from the last render, and a path can
    /// vanish from the disk after that.
    /// </summary>
    private bool PathsAreValid => !UmuError && !PrefixError;

    [Inject]
    private LinuxHelper LinuxHelper { get; set; }

    [Inject]
    private ConfigHelper ConfigHelper { get; set; }

    [Inject]
    private LocaleHelper LocaleHelper { get; set; }

    [Inject]
    private ISnackbar Snackbar { get; set; }

    /// <summary>
    /// Replaced on each parameter set; empty until the first GetProtonVersions call completes.
    /// </summary>
    private List<string> ProtonList { get; set; } = [];

    /// <summary>
    /// The fields edit this instance in place, and Submit passes this same object to
    /// SetLinuxSettings.
    /// </summary>
    public LinuxSettings LinuxSettings { get; set; } = new();

    /// <summary>
    /// Sequence numbers are written by hand and stay fixed per call site, so Blazor's diff can
    /// match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "mud-background-gray border-2 border-solid mud-border-lines-default");
        builder.AddComponentParameter(2, "DialogContent", (RenderFragment)BuildDialogContent);
        builder.CloseComponent();
    }

    private void BuildDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudContainer>(0);
        builder.AddComponentParameter(1, "Class", "py-4");
        // Each nested RenderFragment gets its own builder, so its sequence numbers start again at
        // 0.
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudAlert>(0);
            content.AddComponentParameter(1, "Variant", Variant.Outlined);
            content.AddComponentParameter(2, "Severity", Severity.Warning);
            content.AddComponentParameter(3, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, LocaleHelper.Get("linux_add_warning"))));
            content.CloseComponent();

            // The numbering continues at 4 after the alert because the form shares the container's
            // builder.
            content.OpenComponent<MudForm>(4);
            content.AddComponentParameter(5, "Model", LinuxSettings);
            content.AddComponentParameter(6, "Class", "gap-2 mt-3");
            // IsValid and IsValidChanged form a two-way binding that keeps _formValid in step with
            // the form's own validation.
            content.AddComponentParameter(7, "IsValid", _formValid);
            content.AddComponentParameter(8, "IsValidChanged", EventCallback.Factory.Create<bool>(this, value => _formValid = value));
            content.AddComponentParameter(9, "ChildContent", (RenderFragment)BuildFormContent);
            content.AddComponentReferenceCapture(10, form => _form = (MudForm)form);
            content.CloseComponent();

            content.OpenComponent<MudContainer>(11);
            content.AddComponentParameter(12, "Class", "mt-3 d-flex justify-end pa-0 gap-2");
            content.AddComponentParameter(13, "ChildContent", (RenderFragment)(buttons =>
            {
                buttons.OpenComponent<MudButton>(0);
                buttons.AddComponentParameter(1, "Class", "mud-button-border-copy border-2 border-solid mud-button-inner-text-copy ml-auto");
                buttons.AddComponentParameter(2, "Variant", Variant.Filled);
                buttons.AddComponentParameter(3, "Color", Color.Primary);
                // Evaluates both path checks on each render, on top of the form's own validity.
                // This covers path errors the Required rule does not see, such as a path that is
                // typed but missing on disk.
                buttons.AddComponentParameter(4, "Disabled", !_formValid || UmuError || PrefixError);
                buttons.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
                buttons.AddComponentParameter(6, "ChildContent", (RenderFragment)(text => text.AddContent(0, LocaleHelper.Get("linux_add_confirm"))));
                buttons.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildFormContent(RenderTreeBuilder builder)
    {
        // The sequence numbers 0 and 1 become region numbers, so the fields inside each call can
        // reuse sequences 0 to 15 without clashing.
        BuildPathField(
            builder,
            0,
            LocaleHelper.Get("linux_add_prefix"),
            LocaleHelper.Get("linux_add_prefix_required"),
            "/home/user/Games/tarkov",
            SetPrefixPath,
            PrefixError,
            LinuxSettings.PrefixPath,
            value => LinuxSettings.PrefixPath = value);

        BuildPathField(
            builder,
            1,
            LocaleHelper.Get("linux_add_umu"),
            LocaleHelper.Get("linux_add_umu_required"),
            "/home/user/.local/share/alderel-additions/runtime/umu-run",
            SetUmuPath,
            UmuError,
            LinuxSettings.UmuPath,
            value => LinuxSettings.UmuPath = value);

        // Free text with no Required rule, so an empty value is allowed.
        builder.OpenComponent<MudTextField<string>>(2);
        builder.AddComponentParameter(3, "Immediate", true);
        builder.AddComponentParameter(4, "Label", LocaleHelper.Get("linux_add_launch_settings"));
        builder.AddComponentParameter(5, "Variant", Variant.Outlined);
        builder.AddComponentParameter(6, "Margin", Margin.Dense);
        builder.AddComponentParameter(7, "Placeholder", LocaleHelper.Get("linux_add_launch_settings_placeholder"));
        builder.AddComponentParameter(8, "Value", LinuxSettings.LaunchSettings);
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<string>(this, value => LinuxSettings.LaunchSettings = value));
        builder.CloseComponent();

        // Required, with its items taken from ProtonList. A value that is not in the list can
        // still be held, such as the fallback chosen in OnParametersSetAsync.
        builder.OpenComponent<MudSelect<string>>(10);
        builder.AddComponentParameter(11, "Clearable", false);
        builder.AddComponentParameter(12, "Required", true);
        builder.AddComponentParameter(13, "PopoverClass", "limited-height-select");
        builder.AddComponentParameter(14, "Label", LocaleHelper.Get("linux_add_proton"));
        builder.AddComponentParameter(15, "RequiredError", LocaleHelper.Get("linux_add_proton_required"));
        builder.AddComponentParameter(16, "Variant", Variant.Outlined);
        builder.AddComponentParameter(17, "Margin", Margin.Dense);
        builder.AddComponentParameter(18, "Placeholder", LocaleHelper.Get("linux_add_proton_placeholder"));
        builder.AddComponentParameter(19, "Value", LinuxSettings.ProtonVersion);
        builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<string>(this, value => LinuxSettings.ProtonVersion = value));
        builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(items =>
        {
            // Every item uses sequence 0 and has no key, so Blazor matches items by their position
            // when the list changes.
            foreach (var item in ProtonList)
            {
                items.OpenComponent<MudSelectItem<string>>(0);
                items.AddComponentParameter(1, "Value", item);
                items.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, item)));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    private void BuildPathField(
        RenderTreeBuilder builder,
        int sequence,
        string label,
        string requiredError,
        string placeholder,
        Func<Task> onBrowse,
        bool error,
        string value,
        Action<string> valueChanged)
    {
        // The region gives this call its own sequence scope, which lets the two path fields share
        // one set of numbers.
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudTextField<string>>(0);
        builder.AddComponentParameter(1, "Immediate", true);
        builder.AddComponentParameter(2, "Label", label);
        builder.AddComponentParameter(3, "Required", true);
        builder.AddComponentParameter(4, "RequiredError", requiredError);
        builder.AddComponentParameter(5, "Variant", Variant.Outlined);
        builder.AddComponentParameter(6, "Margin", Margin.Dense);
        builder.AddComponentParameter(7, "Placeholder", placeholder);
        builder.AddComponentParameter(8, "Clearable", true);
        builder.AddComponentParameter(9, "Adornment", Adornment.End);
        builder.AddComponentParameter(10, "AdornmentIcon", FolderIcon);
        builder.AddComponentParameter(11, "AdornmentColor", Color.Default);
        builder.AddComponentParameter(12, "OnAdornmentClick", EventCallback.Factory.Create<MouseEventArgs>(this, onBrowse));
        // The error is driven from outside the form's validation, so a missing file is flagged
        // even when Required is met.
        builder.AddComponentParameter(13, "Error", error);
        builder.AddComponentParameter(14, "Value", value);
        // Wrapping the setter in an EventCallback bound to this component makes each typed change
        // trigger a re-render of the dialog. That re-render updates Error and the button's
        // Disabled state.
        builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<string>(this, valueChanged));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Runs on every parameter set, not just once, so the Proton list is fetched again each time.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        ProtonList = await LinuxHelper.GetProtonVersions();
        // An installed ProtonVersion already held in LinuxSettings is kept. Otherwise the first
        // listed version is chosen, and with an empty version list this falls back to "GE-Proton11-1".
        if (!ProtonList.Contains(LinuxSettings.ProtonVersion))
            LinuxSettings.ProtonVersion = ProtonList.FirstOrDefault("GE-Proton11-1");

        await base.OnParametersSetAsync();
    }

    /// <summary>
    /// Triggered by the confirm button. It saves the settings, shows a snackbar and closes the
    /// dialog, or only shows an error snackbar when a path fails its check.
    /// </summary>
    private void Submit()
    {
        if (!PathsAreValid)
        {
            Snackbar.Add(LocaleHelper.Get("setting_save_path_error_1"), Severity.Error);
            return;
        }

        // Saving happens before the dialog closes, so the caller sees the stored settings once it
        // reads the Ok result.
        ConfigHelper.SetLinuxSettings(LinuxSettings);
        Snackbar.Add(LocaleHelper.Get("linux_add_success"), Severity.Success);
        MudDialog.Close(DialogResult.Ok(true));
    }

    /// <summary>
    /// Opens a single-file picker that starts from the folder derived from the current umu path.
    /// </summary>
    private async Task SetUmuPath()
    {
        var result = await Launcher.App.MainWindow.ShowOpenFileAsync("Choose umu-run", Core.Helpers.FilePickerHelper.StartDirectory(LinuxSettings.UmuPath), false);

        // An empty result means the picker was dismissed, and the current path stays as it is.
        if (!result.Any())
        {
            return;
        }

        LinuxSettings.UmuPath = result.FirstOrDefault()!;
        // Setting the model directly does not raise the field's ValueChanged, so the form is
        // revalidated here to refresh _formValid and the button state. _form is set by then, since
        // the picker opens from a rendered field.
        await _form!.Validate();
    }

    /// <summary>
    /// Works the same way as SetUmuPath, but uses a folder picker for the prefix path.
    /// </summary>
    private async Task SetPrefixPath()
    {
        var result = await Launcher.App.MainWindow.ShowOpenFolderAsync("Choose Folder", Core.Helpers.FilePickerHelper.StartDirectory(LinuxSettings.PrefixPath), false);

        if (!result.Any())
        {
            return;
        }

        LinuxSettings.PrefixPath = result.FirstOrDefault()!;
        await _form!.Validate();
    }
}
