/*
 * Lets the user pick or type the path to the umu-run executable, and stores it in the Linux
 * section of the config only after checking it. The text field edits NewValue. The adornment icon
 * opens a native file picker through the main window and saves the chosen file at once, while the
 * save button calls Save directly. Save accepts only an existing file named exactly umu-run;
 * otherwise it flags the field and shows an error snackbar. IsSaved compares the edit with the
 * stored config on every render, so the button greys out once they match.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MudBlazor.Utilities;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Settings;

public class SettingLinuxUmuComponent : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; }
    [Inject] private LocaleHelper LocaleHelper { get; set; }
    [Inject] private ConfigHelper ConfigHelper { get; set; }
    [Parameter] public bool Disabled { get; set; } = false;
    [Parameter] public bool AddDiv { get; set; } = false;
    private string NewValue { get; set; } = "";
    /// <summary>
    /// Set by a failed Save and cleared only when a file is chosen in the picker, so typing alone
    /// does not clear it.
    /// </summary>
    private bool HasError = false;
    
    /// <summary>
    /// Reads the config each time it is evaluated, so it picks up a path written by Save on the
    /// next render.
    /// </summary>
    private bool IsSaved => NewValue == ConfigHelper.GetConfig().LinuxSettings.UmuPath;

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
                linkBuilder.AddComponentParameter(10, "Label", LocaleHelper.Get("linux_add_umu"));
                linkBuilder.AddComponentParameter(11, "Variant", Variant.Outlined);
                linkBuilder.AddComponentParameter(12, "Immediate", true);
                linkBuilder.AddComponentParameter(13, "Margin", Margin.Dense);
                linkBuilder.AddComponentParameter(14, "Adornment", Adornment.End);
                linkBuilder.AddComponentParameter(15, "AdornmentIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M10 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2h-8l-2-2z\"/>");
                linkBuilder.AddComponentParameter(16, "AdornmentColor", Color.Info);
                linkBuilder.AddComponentParameter(17, "OnAdornmentClick", EventCallback.Factory.Create<MouseEventArgs>(this, SetUmuPath));
                // The field is red only while the text differs from the stored path and the last
                // Save failed; typing the stored path back hides the error.
                linkBuilder.AddComponentParameter(18, "Error", !IsSaved && HasError);
                linkBuilder.AddComponentParameter(19, "Value", NewValue);
                linkBuilder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) =>
                {
                    NewValue = value;
                }));
                linkBuilder.CloseComponent();

                linkBuilder.OpenComponent<MudIconButton>(22);
                // Green marks a pending change, and the button is disabled whenever there is
                // nothing new to save.
                linkBuilder.AddComponentParameter(23, "Color", IsSaved ? Color.Default : Color.Success);
                linkBuilder.AddComponentParameter(24, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>");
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
        // Seeding from the stored path makes IsSaved true on the first render, so the save button
        // starts disabled.
        NewValue = ConfigHelper.GetConfig().LinuxSettings.UmuPath;
        base.OnInitialized();
    }

    private string GetLinkClasses()
    {
        var cssBuilder = new CssBuilder()
            .AddClass("d-flex")
            .AddClass("justify-center")
            .AddClass("align-center")
            .AddClass("py-2")
            .AddClass("pl-5");
        // Pointer and hover classes are left out when the row is disabled.
        if (!Disabled)
        {
            cssBuilder.AddClass("cursor-pointer")
                .AddClass("setting-on-hover");
        }

        return cssBuilder.Build();
    }

    private async Task SetUmuPath()
    {
        var result = await Launcher.App.MainWindow.ShowOpenFileAsync("Choose umu-run",
            FilePickerHelper.StartDirectory(NewValue));
        // A cancelled picker returns no paths, so the current value is kept and nothing is saved.
        if (!result.Any())
        {
            return;
        }

        // Only the first selected path is used, and the error is reset so that Save alone decides
        // whether it comes back.
        NewValue = result.FirstOrDefault();
        HasError = false;
        Save();
    }

    private void Save()
    {
        // The file name must match exactly and case-sensitively, so /opt/umu/umu-run passes while
        // umu-run.sh or Umu-Run fails.
        if (!File.Exists(NewValue) || Path.GetFileName(NewValue) != "umu-run")
        {
            HasError = true;
            Snackbar.Add(LocaleHelper.Get("setting_save_path_error_1"), Severity.Error);
            return;
        }

        HasError = false;
        ConfigHelper.SetLinuxUmuPath(NewValue);
        // Re-renders so IsSaved is recomputed against the stored path and the save button is
        // disabled again.
        StateHasChanged();
    }
}
