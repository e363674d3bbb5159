/*
 * Renders the Proton version setting: a dropdown of versions found by LinuxHelper and a button
 * that adds a folder to the Proton search paths. Choosing a version is persisted immediately
 * through OnValueChanged, with no separate save step. HasError re-validates the selected version
 * on each render. Adding a folder opens the picker and registers the folder with ConfigHelper.
 * Only when that succeeds is the version list reloaded, so versions under the new path can appear.
 * Options are loaded in OnInitializedAsync and reloaded only after a successful add.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Settings;

public class SettingLinuxProtonComponent : ComponentBase
{
    /// <summary>
    /// Currently selected version; it starts from the config and is also the value written to the
    /// config on each change.
    /// </summary>
    private string _selectedOption = "";
    /// <summary>
    /// Last folder chosen through the add-path button; it sets the picker's start directory and is
    /// the path passed to ConfigHelper.
    /// </summary>
    private string NewValue { get; set; } = "";
    /// <summary>
    /// Version names shown in the dropdown; each entry serves as both the item's value and its
    /// label.
    /// </summary>
    private List<string> Options { get; set; } = new();

    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private LinuxHelper LinuxHelper { get; set; } = null!;

    [Inject]
    private ConfigHelper ConfigHelper { get; set; } = null!;

    [Inject]
    private LocaleHelper LocaleHelper { get; set; } = null!;

    [Parameter]
    public bool Disabled { get; set; }

    [Parameter]
    public bool AddDiv { get; set; }

    /// <summary>
    /// Evaluated at render time, so whatever selection ConfigHelper rejects, including the one
    /// loaded from the config, is shown with the help text as an error.
    /// </summary>
    private bool HasError => !ConfigHelper.IsProtonVersionValid(_selectedOption);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudContainer>(0);
        builder.AddComponentParameter(1, "Class", "pa-0");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(containerBuilder =>
        {
            containerBuilder.OpenComponent<MudLink>(3);
            containerBuilder.AddComponentParameter(4, "Color", Color.Default);
            containerBuilder.AddComponentParameter(5, "Underline", Underline.None);
            containerBuilder.AddComponentParameter(6, "Disabled", Disabled);
            containerBuilder.AddComponentParameter(7, "Class", GetLinkClasses());
            containerBuilder.AddAttribute(8, "ChildContent", (RenderFragment)(linkBuilder =>
            {
                linkBuilder.OpenComponent<MudSelect<string>>(9);
                linkBuilder.AddComponentParameter(10, "PopoverClass", "limited-height-select");
                linkBuilder.AddComponentParameter(11, "Margin", Margin.Dense);
                linkBuilder.AddComponentParameter(12, "Label", LocaleHelper.Get("linux_proton_version"));
                linkBuilder.AddComponentParameter(13, "Error", HasError);
                linkBuilder.AddComponentParameter(14, "ErrorText", LocaleHelper.Get("setting_help_proton"));
                linkBuilder.AddComponentParameter(15, "Style", "margin-right: 20px;");
                linkBuilder.AddComponentParameter(16, "Variant", Variant.Outlined);
                linkBuilder.AddComponentParameter(17, "Value", _selectedOption);
                // Selection changes go through OnValueChanged so they are persisted, not just
                // stored locally.
                linkBuilder.AddComponentParameter(18, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, v => { OnValueChanged(v); }));
                linkBuilder.AddAttribute(19, "ChildContent", (RenderFragment)(selectBuilder =>
                {
                    // Sequence numbers 20 to 23 repeat for every item, which is how Blazor expects
                    // loop output to be numbered; the items appear in the order of Options.
                    foreach (var item in Options)
                    {
                        selectBuilder.OpenComponent<MudSelectItem<string>>(20);
                        selectBuilder.AddComponentParameter(21, "Value", item);
                        selectBuilder.AddAttribute(22, "ChildContent", (RenderFragment)(itemBuilder =>
                        {
                            itemBuilder.AddContent(23, item);
                        }));
                        selectBuilder.CloseComponent();
                    }
                }));
                linkBuilder.CloseComponent();
            }));
            containerBuilder.CloseComponent();
            containerBuilder.AddMarkupContent(24, "\n    ");
            // The add-path button sits in a plain anchor after the MudLink inside the container,
            // and Disabled is not passed to it.
            containerBuilder.OpenElement(25, "a");
            containerBuilder.AddAttribute(26, "class", "d-flex justify-center align-center py-2 px-5");
            containerBuilder.OpenComponent<MudButton>(27);
            containerBuilder.AddComponentParameter(28, "Variant", Variant.Text);
            containerBuilder.AddComponentParameter(29, "StartIcon",
                "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>");
            containerBuilder.AddComponentParameter(30, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, AddProtonPath));
            containerBuilder.AddComponentParameter(31, "Color", Color.Primary);
            containerBuilder.AddComponentParameter(32, "Size", Size.Small);
            containerBuilder.AddAttribute(33, "ChildContent", (RenderFragment)(buttonBuilder =>
            {
                buttonBuilder.AddContent(34, LocaleHelper.Get("linux_add_proton_path"));
            }));
            containerBuilder.CloseComponent();
            containerBuilder.CloseElement();
        }));
        builder.CloseComponent();

        if (AddDiv)
        {
            builder.OpenComponent<MudDivider>(35);
            builder.AddComponentParameter(36, "DividerType", DividerType.Middle);
            builder.AddComponentParameter(37, "Class", "ma-0");
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// The stored selection is set before the await. If GetProtonVersions does not complete
    /// synchronously, the first render can happen while Options is still empty, and the select
    /// shows no items until the list arrives.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _selectedOption = ConfigHelper.GetConfig().LinuxSettings.ProtonVersion;
        Options = await LinuxHelper.GetProtonVersions();

        await base.OnInitializedAsync();
    }

    private async Task AddProtonPath()
    {
        var path = await Launcher.App.MainWindow.ShowOpenFolderAsync("Choose a Folder", FilePickerHelper.StartDirectory(NewValue), false);
        
        // An empty selection returns without touching the config, the options or any snackbar.
        if (!path.Any()) return;

        // Takes the first chosen folder, or an empty string if there is none.
        NewValue = path.FirstOrDefault("");
        // Save reports the outcome with a snackbar. The version list is re-read only when the path
        // was accepted, so a rejected folder triggers no rescan.
        if (Save())
        {
            Options = await LinuxHelper.GetProtonVersions();
        }
        StateHasChanged();
    }

    private string GetLinkClasses()
    {
        return new MudBlazor.Utilities.CssBuilder()
            .AddClass("d-flex")
            .AddClass("justify-center")
            .AddClass("align-center")
            .AddClass("py-2")
            .AddClass("pl-5")
            .AddClass("cursor-pointer", !Disabled)
            .AddClass("setting-on-hover", !Disabled)
            .Build();
    }

    /// <summary>
    /// Returns whether ConfigHelper accepted NewValue as a search path and shows a matching warning
    /// or success snackbar; AddProtonPath uses the result to decide whether to reload Options.
    /// </summary>
    private bool Save()
    {
        if (!ConfigHelper.AddLinuxProtonSearchPath(NewValue))
        {
            Snackbar.Add(LocaleHelper.Get("setting_save_path_error_2"), Severity.Warning);
            return false;
        }
        
        Snackbar.Add(LocaleHelper.Get("setting_save_path_success"), Severity.Success);
        return true;
    }

    /// <summary>
    /// Writes every selection straight to the config, so, unlike the text-field settings, this
    /// component has no unsaved state to track.
    /// </summary>
    private void OnValueChanged(string value)
    {
        _selectedOption = value;
        ConfigHelper.SetLinuxProtonVersion(value);
        StateHasChanged();
    }
}
