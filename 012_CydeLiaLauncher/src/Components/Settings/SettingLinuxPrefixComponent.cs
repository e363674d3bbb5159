using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MudBlazor.Utilities;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Settings;

/// <summary>
/// Text field for the prefix folder with a picker on the adornment. A path reaches the config only
/// if the directory exists.
/// </summary>
public class SettingLinuxPrefixComponent : ComponentBase
{
    private string NewValue { get; set; } = "";

    private bool HasError;

    [Parameter]
    public bool Disabled { get; set; }

    [Parameter]
    public bool AddDiv { get; set; }

    /// <summary>
    /// Reads the config on every evaluation, so the button and error state always follow what is
    /// stored. The comparison is an exact string match.
    /// </summary>
    private bool IsSaved => NewValue == ConfigHelper.GetConfig().LinuxSettings.PrefixPath;

    [Inject]
    private ISnackbar Snackbar { get; set; }

    [Inject]
    private LocaleHelper LocaleHelper { get; set; }

    [Inject]
    private ConfigHelper ConfigHelper { get; set; }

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
                linkBuilder.AddComponentParameter(17, "OnAdornmentClick", EventCallback.Factory.Create<MouseEventArgs>(this, SetPrefixPath));
                // A successful save clears HasError, and the error is shown only while the text differs
                // from the stored path. Once the text matches the stored path again, the red state
                // goes away.
                linkBuilder.AddComponentParameter(18, "Error", !IsSaved && HasError);
                linkBuilder.AddComponentParameter(19, "Value", NewValue);
                linkBuilder.AddComponentParameter(20, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, (string value) => { NewValue = value; }));
                linkBuilder.CloseComponent();

                linkBuilder.OpenComponent<MudIconButton>(22);
                linkBuilder.AddComponentParameter(23, "Color", IsSaved ? Color.Default : Color.Success);
                linkBuilder.AddComponentParameter(24, "Icon",
                    "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>");
                linkBuilder.AddComponentParameter(25, "Disabled", IsSaved);
                linkBuilder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
                linkBuilder.CloseComponent();
            }));
            containerBuilder.CloseComponent();
        }));
        builder.CloseComponent();

        if (AddDiv)
        {
            builder.OpenComponent<MudDivider>(27);
            builder.AddComponentParameter(28, "DividerType", DividerType.Middle);
            builder.AddComponentParameter(29, "Class", "ma-0");
            builder.CloseComponent();
        }
    }
    
    protected override void OnInitialized()
    {
        NewValue = ConfigHelper.GetConfig().LinuxSettings.PrefixPath;
        
        base.OnInitialized();
    }
    
    private string GetLinkClasses()
    {
        return new CssBuilder()
            .AddClass("d-flex", true)
            .AddClass("justify-center", true)
            .AddClass("align-center", true)
            .AddClass("py-2", true)
            .AddClass("pl-5", true)
            .AddClass("cursor-pointer", !Disabled)
            .AddClass("setting-on-hover", !Disabled)
            .Build();
    }
    
    /// <summary>
    /// A picked folder is saved at once, without pressing the save button. The picker opens at a
    /// directory derived from the current text.
    /// </summary>
    private async Task SetPrefixPath()
    {
        string[] folders = await Launcher.App.MainWindow.ShowOpenFolderAsync("Choose Folder", FilePickerHelper.StartDirectory(NewValue), false);
        // A cancelled dialog returns no folders, and the current text is kept.
        if (!folders.Any()) return;
        NewValue = folders.FirstOrDefault();
        // Drop the earlier failure so that only this pick's check decides the error state.
        HasError = false;
        Save();
    }

    private void Save()
    {
        // Directory.Exists is false for an empty string, so a cleared field reports an error and
        // the stored path stays as it was.
        if (!Directory.Exists(NewValue))
        {
            HasError = true;
            Snackbar.Add(LocaleHelper.Get("setting_save_path_error_1"), Severity.Error);
            return;
        }

        HasError = false;
        ConfigHelper.SetLinuxPrefixPath(NewValue);
        StateHasChanged();
    }
} 
