/*
 * Renders a settings row for a custom game path: an on/off switch, a text field with a
 * folder-picker adornment, a save button, and an optional divider. Text edits only change
 * NewValue. IsSaved compares that text to the configured path on every render, and the result
 * drives the save button's color and disabled state and whether the error outline shows. Save
 * writes to the config only when the directory exists; otherwise it sets HasError and shows a
 * snackbar. Choosing a folder in the picker saves right away, and toggling the switch persists the
 * flag and reloads the path from the config.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MudBlazor.Utilities;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using System.IO;

namespace CydeLia.Launcher.Components.Settings;

public class SettingGamePath : ComponentBase
{
    private const string FolderIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2h-8l-2-2z\"/>";
    private const string SaveIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>";

    [Inject]
    private ISnackbar Snackbar { get; set; }

    [Inject]
    private LocaleHelper LocaleHelper { get; set; }

    [Inject]
    private ConfigHelper ConfigHelper { get; set; }

    [Parameter]
    public bool Enabled { get; set; }

    [Parameter]
    public bool AddDiv { get; set; }

    /// <summary>
    /// Holds the edited, not-yet-persisted path text.
    /// </summary>
    private string NewValue { get; set; } = "";
    /// <summary>
    /// Set by a failed Save and cleared by a successful save or a folder pick.
    /// </summary>
    private bool HasError = false;

    /// <summary>
    /// Re-evaluated on each read, for example config "/games/a" with typed "/games/b" gives false,
    /// turning the save button green and enabling it.
    /// </summary>
    private bool IsSaved
    {
        get { return NewValue == ConfigHelper.GetConfig().GamePath; }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudContainer>(0);
        builder.AddComponentParameter(1, "Class", "pa-0");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)BuildContent);
        builder.CloseComponent();

        // The divider sits outside the container, so it spans below the whole row.
        if (AddDiv)
        {
            builder.OpenComponent<MudDivider>(33);
            builder.AddComponentParameter(34, "DividerType", DividerType.Middle);
            builder.AddComponentParameter(35, "Class", "ma-0");
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// The switch stays usable even when Enabled is false, since it is the only control that can
    /// turn the row back on.
    /// </summary>
    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SettingSwitchComponent>(3);
        builder.AddComponentParameter(4, "Switch", Enabled);
        builder.AddComponentParameter(5, "OptionName", LocaleHelper.Get("setting_set_game_path"));
        builder.AddComponentParameter(6, "SwitchFunc", new Func<Task>(SetEnabled));
        builder.CloseComponent();

        builder.OpenComponent<MudLink>(8);
        builder.AddComponentParameter(9, "Color", Color.Default);
        builder.AddComponentParameter(10, "Underline", Underline.None);
        builder.AddComponentParameter(11, "Disabled", !Enabled);
        builder.AddComponentParameter(12, "Class", GetLinkClasses());
        builder.AddAttribute(13, "ChildContent", (RenderFragment)BuildLinkContent);
        builder.CloseComponent();
    }

    private void BuildLinkContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTextField<string>>(14);
        builder.AddComponentParameter(15, "Label", LocaleHelper.Get("setting_game_path"));
        builder.AddComponentParameter(16, "Variant", Variant.Outlined);
        builder.AddComponentParameter(17, "Immediate", true);
        builder.AddComponentParameter(18, "Margin", Margin.Dense);
        builder.AddComponentParameter(19, "Adornment", Adornment.End);
        builder.AddComponentParameter(20, "AdornmentIcon", FolderIcon);
        builder.AddComponentParameter(21, "AdornmentColor", Color.Info);
        builder.AddComponentParameter(22, "OnAdornmentClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(SetGamePath)));
        // The outline needs both conditions, so after a failed save, editing the text back to the
        // stored path removes the highlight.
        builder.AddComponentParameter(23, "Error", !IsSaved && HasError);
        builder.AddComponentParameter(24, "Disabled", !Enabled);
        builder.AddComponentParameter(25, "Value", NewValue);
        // Because Immediate is true, every keystroke updates NewValue and re-evaluates IsSaved,
        // but nothing is persisted until Save.
        builder.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<string>(this, new Action<string>(value => NewValue = value)));
        builder.CloseComponent();

        builder.OpenComponent<MudIconButton>(28);
        builder.AddComponentParameter(29, "Color", IsSaved ? Color.Default : Color.Success);
        builder.AddComponentParameter(30, "Icon", SaveIcon);
        builder.AddComponentParameter(31, "Disabled", IsSaved || !Enabled);
        builder.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(Save)));
        builder.CloseComponent();
    }

    /// <summary>
    /// The configured flag replaces whatever Enabled value the parent passed, and the text starts
    /// from the config's game path.
    /// </summary>
    protected override void OnInitialized()
    {
        Enabled = ConfigHelper.GetConfig().EnableGamePath;
        NewValue = ConfigHelper.GetGamePath();

        base.OnInitialized();
    }

    private string GetLinkClasses()
    {
        // Base layout classes apply in every state.
        var builder = new CssBuilder().AddClass("d-flex").AddClass("justify-center").AddClass("align-center").AddClass("py-2").AddClass("pl-5");

        // Hover and pointer classes are added only while the row is enabled.
        if (Enabled)
        {
            builder.AddClass("cursor-pointer").AddClass("setting-on-hover");
        }

        return builder.Build();
    }

    #region Logic
    private async Task SetGamePath()
    {
        // The picker opens at a start directory derived from the current text; an empty result
        // means the dialog was dismissed, and nothing changes.
        var folder = await Launcher.App.MainWindow.ShowOpenFolderAsync("Choose Folder", FilePickerHelper.StartDirectory(NewValue), false);

        if (!folder.Any())
        {
            return;
        }

        // Only the first selected folder is used, and Save still validates that it exists.
        NewValue = folder.FirstOrDefault();
        HasError = false;
        Save();
    }

    /// <summary>
    /// Reloading NewValue after the toggle throws away any unsaved edit, so the field always shows
    /// the path that goes with the new state.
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
        // Directory.Exists is false for empty, nonexistent or inaccessible paths, so these show an
        // error and leave the config untouched.
        if (!Directory.Exists(NewValue))
        {
            HasError = true;
            Snackbar.Add(LocaleHelper.Get("setting_save_path_error_1"), Severity.Error);
            return;
        }

        HasError = false;
        ConfigHelper.SetGamePath(NewValue);

        // Requests a re-render so that IsSaved, the button color and the error outline reflect the
        // path just stored.
        StateHasChanged();
    }
    #endregion
}
