/*
 * Renders a settings row for the Wine prefix folder: a text field with a folder-picker adornment
 * and a save button, plus an optional divider. No saved copy is kept: IsSaved compares the field
 * text with the config on every render, and HasError asks ConfigHelper whether the path is valid.
 * The picker and the save button both go through Save. Save refuses invalid paths with an error
 * snackbar and otherwise writes the path to the config. On initialization an empty stored path is
 * replaced by one detected from the game path, if any, and that path is saved at once.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Settings;

public class SettingLinuxPrefixComponent : ComponentBase
{
    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    [Inject]
    private LocaleHelper LocaleHelper { get; set; } = null!;

    [Inject]
    private ConfigHelper ConfigHelper { get; set; } = null!;

    [Parameter]
    public bool Disabled { get; set; }

    [Parameter]
    public bool AddDiv { get; set; }

    private string NewValue { get; set; } = "";
    /// <summary>
    /// Recomputed on each access, so every render and every Save call validates the current text.
    /// </summary>
    private bool HasError => !ConfigHelper.IsPrefixPathValid(NewValue);
    /// <summary>
    /// Reads the config each time; once SetLinuxPrefixPath stores NewValue this becomes true and
    /// the save button disables itself.
    /// </summary>
    private bool IsSaved => NewValue == ConfigHelper.GetConfig().LinuxSettings.PrefixPath;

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
                linkBuilder.OpenComponent<MudTextField<string>>(9);
                linkBuilder.AddComponentParameter(10, "Label", LocaleHelper.Get("linux_wine_prefix"));
                linkBuilder.AddComponentParameter(11, "Variant", Variant.Outlined);
                linkBuilder.AddComponentParameter(12, "Immediate", true);
                linkBuilder.AddComponentParameter(13, "Margin", Margin.Dense);
                linkBuilder.AddComponentParameter(14, "Adornment", Adornment.End);
                linkBuilder.AddComponentParameter(15, "AdornmentIcon",
                    "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2h-8l-2-2z\"/>");
                linkBuilder.AddComponentParameter(16, "AdornmentColor", Color.Info);
                linkBuilder.AddComponentParameter(17, "OnAdornmentClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, SetPrefixPath));
                // The help text is shown as an error when the path is invalid and also when it
                // differs from the stored one, so any unsaved edit is flagged until it is saved.
                linkBuilder.AddComponentParameter(18, "Error", !IsSaved || HasError);
                linkBuilder.AddComponentParameter(19, "ErrorText", LocaleHelper.Get("setting_help_prefix"));
                linkBuilder.AddComponentParameter(20, "Value", NewValue);
                linkBuilder.AddComponentParameter(21, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => { NewValue = value; }));
                linkBuilder.CloseComponent();
                linkBuilder.AddMarkupContent(22, "\n        ");
                linkBuilder.OpenComponent<MudIconButton>(23);
                // The button is success-colored and clickable only while the text differs from the
                // stored path.
                linkBuilder.AddComponentParameter(24, "Color", IsSaved ? Color.Default : Color.Success);
                linkBuilder.AddComponentParameter(25, "Icon",
                    "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>");
                linkBuilder.AddComponentParameter(26, "Disabled", IsSaved);
                linkBuilder.AddComponentParameter(27, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, Save));
                linkBuilder.CloseComponent();
            }));
            containerBuilder.CloseComponent();
        }));
        builder.CloseComponent();

        if (AddDiv)
        {
            builder.OpenComponent<MudDivider>(28);
            builder.AddComponentParameter(29, "DividerType", DividerType.Middle);
            builder.AddComponentParameter(30, "Class", "ma-0");
            builder.CloseComponent();
        }
    }

    protected override void OnInitialized()
    {
        NewValue = ConfigHelper.GetConfig().LinuxSettings.PrefixPath;
        // Auto-detection runs only when no prefix is stored. A detected path is saved immediately.
        // If it fails validation, Save shows the error snackbar and the text stays in the field
        // for correction.
        if (string.IsNullOrEmpty(NewValue))
        {
            var autoPath = ConfigHelper.TryDetectPrefixFromGamePath();
            if (!string.IsNullOrEmpty(autoPath))
            {
                NewValue = autoPath;
                Save();
            }
        }
        base.OnInitialized();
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

    private async Task SetPrefixPath()
    {
        // The picker's start folder is derived from the current text; an empty selection leaves
        // both the field and the config untouched.
        var path = await Launcher.App.MainWindow.ShowOpenFolderAsync("Choose Folder", FilePickerHelper.StartDirectory(NewValue), false);
        if (!path.Any()) return;

        // Only the first chosen folder is used, and it is saved right away without pressing the
        // save button.
        NewValue = path.FirstOrDefault() ?? "";
        Save();
    }

    /// <summary>
    /// Example: text that IsPrefixPathValid rejects shows the error snackbar and nothing is
    /// written; a valid path is stored and the row is re-rendered, after which IsSaved is true.
    /// </summary>
    private void Save()
    {
        if (HasError)
        {
            Snackbar.Add(LocaleHelper.Get("setting_save_path_error_1"), Severity.Error);
            return;
        }

        ConfigHelper.SetLinuxPrefixPath(NewValue);
        StateHasChanged();
    }
}
