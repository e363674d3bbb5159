/*
 * Renders a settings row that lets the user turn a custom game folder on or off and edit, pick or
 * save that folder. OnInitialized reads the switch state and the text value from ConfigHelper, and
 * each toggle writes the flag back at once through SetEnabled. Typed text only changes NewValue.
 * It reaches the config through Save, called from the save button or after a folder is picked in
 * SetGamePath. Save checks that the folder exists and sets the error flag, while IsSaved compares
 * the text with the stored path to colour and enable the save button.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MudBlazor.Utilities;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Settings;

public class SettingGamePath : ComponentBase
{
    [Inject]
    private ISnackbar Snackbar { get; set; }

    [Inject]
    private LocaleHelper LocaleHelper { get; set; }

    [Inject]
    private ConfigHelper ConfigHelper { get; set; }

    /// <summary>
    /// Holds the text shown in the field, which can differ from the stored path until Save
    /// succeeds; IsSaved depends on that difference.
    /// </summary>
    private string NewValue { get; set; } = "";
    /// <summary>
    /// Set by Save when the folder is missing and cleared on success or when a new folder is
    /// picked; it drives the field's error state and ErrorText.
    /// </summary>
    bool HasError;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so Blazor's diff can match frames between
        // renders; a new element needs its own unused number.
        builder.OpenComponent<MudContainer>(0);
        builder.AddComponentParameter(1, "Class", "pa-0");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(containerContent =>
        {
            containerContent.OpenComponent<SettingSwitchComponent>(3);
            containerContent.AddComponentParameter(4, "Switch", Enabled);
            containerContent.AddComponentParameter(5, "OptionName", LocaleHelper.Get("setting_set_game_path"));
            containerContent.AddComponentParameter(6, "SwitchFunc", (Func<Task>)SetEnabled);
            containerContent.CloseComponent();
            containerContent.AddMarkupContent(7, "\n    ");
            containerContent.OpenComponent<MudLink>(8);
            containerContent.AddComponentParameter(9, "Color", Color.Default);
            containerContent.AddComponentParameter(10, "Underline", Underline.None);
            // While the switch is off, both the link wrapper and the text field are disabled, and
            // GetLinkClasses leaves out the pointer and hover classes.
            containerContent.AddComponentParameter(11, "Disabled", !Enabled);
            containerContent.AddComponentParameter(12, "Class", GetLinkClasses());
            containerContent.AddAttribute(13, "ChildContent", (RenderFragment)(linkContent =>
            {
                linkContent.OpenComponent<MudTextField<string>>(14);
                linkContent.AddComponentParameter(15, "Label", LocaleHelper.Get("setting_game_path"));
                linkContent.AddComponentParameter(16, "Variant", Variant.Outlined);
                // Immediate makes the field raise ValueChanged on each input rather than on blur,
                // so IsSaved and the save button update as the user types.
                linkContent.AddComponentParameter(17, "Immediate", true);
                linkContent.AddComponentParameter(18, "Margin", Margin.Dense);
                linkContent.AddComponentParameter(19, "Adornment", Adornment.End);
                linkContent.AddComponentParameter(20, "AdornmentIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2h-8l-2-2z\"/>");
                linkContent.AddComponentParameter(21, "AdornmentColor", Color.Info);
                // Clicking the end adornment opens the folder picker through SetGamePath.
                linkContent.AddComponentParameter(22, "OnAdornmentClick", EventCallback.Factory.Create<MouseEventArgs>(this, SetGamePath));
                linkContent.AddComponentParameter(23, "Error", HasError);
                linkContent.AddComponentParameter(24, "ErrorText", LocaleHelper.Get("setting_save_path_error_1"));
                linkContent.AddComponentParameter(25, "Disabled", !Enabled);
                linkContent.AddComponentParameter(26, "Value", NewValue);
                // ValueChanged only writes NewValue; nothing is persisted until Save runs.
                linkContent.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<string>(this, RuntimeHelpers.CreateInferredEventCallback(this, value => NewValue = value, NewValue)));
                linkContent.CloseComponent();
                linkContent.AddMarkupContent(28, "\n        ");
                linkContent.OpenComponent<MudIconButton>(29);
                // The button shows the Success colour only while the text differs from the stored
                // path, and it is clickable only then and only while the switch is on.
                linkContent.AddComponentParameter(30, "Color", IsSaved ? Color.Default : Color.Success);
                linkContent.AddComponentParameter(31, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>");
                linkContent.AddComponentParameter(32, "Disabled", IsSaved || !Enabled);
                linkContent.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
                linkContent.CloseComponent();
            }));
            containerContent.CloseComponent();
        }));
        builder.CloseComponent();

        // The divider has its own sequence numbers, so toggling AddDiv adds or removes only this
        // frame.
        if (AddDiv)
        {
            builder.OpenComponent<MudDivider>(34);
            builder.AddComponentParameter(35, "DividerType", DividerType.Middle);
            builder.AddComponentParameter(36, "Class", "ma-0");
            builder.CloseComponent();
        }
    }

    [Parameter]
    public bool Enabled { get; set; }

    [Parameter]
    public bool AddDiv { get; set; }

    /// <summary>
    /// Reads the config on each evaluation. For example, with a stored path of C:\Game and text
    /// C:\Game2 it is false, so the save button is enabled.
    /// </summary>
    private bool IsSaved => NewValue == ConfigHelper.GetConfig().GamePath;

    protected override void OnInitialized()
    {
        // OnInitialized replaces the parent-supplied Enabled value with the stored flag, and the
        // field starts from GetGamePath rather than from the config's GamePath.
        Enabled = ConfigHelper.GetConfig().EnableGamePath;
        NewValue = ConfigHelper.GetGamePath();
        base.OnInitialized();
    }

    private string GetLinkClasses()
    {
        CssBuilder cssBuilder = new CssBuilder()
            .AddClass("d-flex")
            .AddClass("justify-center")
            .AddClass("align-center")
            .AddClass("py-2")
            .AddClass("pl-5");

        // The pointer and hover classes are added only while the row is enabled.
        if (Enabled)
        {
            cssBuilder = cssBuilder.AddClass("cursor-pointer")
                .AddClass("setting-on-hover");
        }

        return cssBuilder.Build();
    }

    private async Task SetGamePath()
    {
        // FilePickerHelper.StartDirectory derives the dialog's starting folder from the current
        // text; the result is a collection of chosen folders.
        var result = await Launcher.App.MainWindow.ShowOpenFolderAsync(
            "Choose Folder",
            FilePickerHelper.StartDirectory(NewValue)
        );
        // An empty result means no folder was chosen, so the text and error state stay as they
        // were.
        if (!result.Any())
        {
            return;
        }

        NewValue = result.FirstOrDefault();
        // The error is cleared before Save runs, because Save sets it again if the folder does not
        // exist. Save also resets HasError when the folder exists.
        HasError = false;

        Save();
    }

    /// <summary>
    /// Returns a completed task because the switch takes a Func&lt;Task&gt;. The toggle is saved at
    /// once, and reloading NewValue from the config discards any unsaved edit.
    /// </summary>
    private Task SetEnabled()
    {
        Enabled = !Enabled;
        ConfigHelper.SetEnableGamePath(Enabled);
        NewValue = ConfigHelper.GetGamePath();

        return Task.CompletedTask;
    }

    private void Save()
    {
        // Directory.Exists returns false for a null or empty path, so saving an empty field counts
        // as a missing folder. The error then shows under the field and as a snackbar, and the
        // config is left unchanged.
        if (!Directory.Exists(NewValue))
        {
            HasError = true;
            Snackbar.Add(LocaleHelper.Get("setting_save_path_error_2"), Severity.Error);
            return;
        }

        HasError = false;
        ConfigHelper.SetGamePath(NewValue);
        StateHasChanged();
    }
}
