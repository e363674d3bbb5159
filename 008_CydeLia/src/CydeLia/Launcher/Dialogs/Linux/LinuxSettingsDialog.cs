/*
 * Shows a modal for Linux launch settings: a warning banner, four setting editors for prefix, umu,
 * launch options and Proton, and a confirm button. When parameters arrive, the installed Proton
 * versions are fetched and the saved settings are loaded from the configuration, and a Proton
 * version that is not installed is replaced. The confirm button runs Submit. Submit checks the
 * loaded prefix path, umu path and Proton version through ConfigHelper, then either reports an
 * error and stays open or closes with a true result. Submit writes no settings itself; it only
 * validates and closes.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;
using CydeLia.Launcher.Components.Settings;

namespace CydeLia.Launcher.Dialogs.Linux;

public class LinuxSettingsDialog : ComponentBase
{
    /// <summary>
    /// Settings section of the loaded configuration. It is set in OnParametersSetAsync and read by
    /// HasError, so it is null until that method has run once.
    /// </summary>
    private LinuxSettings LinuxSettings;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Each integer passed to the builder is the sequence number Blazor diffs on. Keep them
        // unique and rising within this method when adding or moving content.
        __builder.OpenComponent<MudDialog>(0);
        __builder.AddComponentParameter(1, "Class", (object)"mud-background-gray border-2 border-solid mud-border-lines-default");
        __builder.AddAttribute(2, "DialogContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenComponent<MudContainer>(3);
            __builder2.AddComponentParameter(4, "Class", "py-4");
            __builder2.AddAttribute(5, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
            {
                __builder3.OpenComponent<MudAlert>(6);
                __builder3.AddComponentParameter(7, "Variant", (object)Variant.Outlined);
                __builder3.AddComponentParameter(8, "Severity", (object)Severity.Warning);
                __builder3.AddAttribute(9, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.AddContent(10, LocaleHelper.Get("linux_add_warning"));
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(11, "\n            ");
                // All four setting editors are enabled and told not to add their own wrapper div.
                // None of them gets LinuxSettings or ProtonList as a parameter from this dialog.
                __builder3.OpenComponent<SettingLinuxPrefixComponent>(12);
                __builder3.AddComponentParameter(13, "Disabled", (object)false);
                __builder3.AddComponentParameter(14, "AddDiv", (object)false);
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(15, "\n            ");
                __builder3.OpenComponent<SettingLinuxUmuComponent>(16);
                __builder3.AddComponentParameter(17, "Disabled", (object)false);
                __builder3.AddComponentParameter(18, "AddDiv", (object)false);
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(19, "\n            ");
                __builder3.OpenComponent<SettingLinuxLaunchComponent>(20);
                __builder3.AddComponentParameter(21, "Disabled", (object)false);
                __builder3.AddComponentParameter(22, "AddDiv", (object)false);
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(23, "\n            ");
                __builder3.OpenComponent<SettingLinuxProtonComponent>(24);
                __builder3.AddComponentParameter(25, "Disabled", (object)false);
                __builder3.AddComponentParameter(26, "AddDiv", (object)false);
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(27, "\n            ");
                __builder3.OpenComponent<MudContainer>(28);
                __builder3.AddComponentParameter(29, "Class", "mt-3 d-flex justify-end pa-0 gap-2");
                __builder3.AddAttribute(30, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.OpenComponent<MudButton>(31);
                    __builder4.AddComponentParameter(32, "Class", "mud-button-border-copy border-2 border-solid mud-button-inner-text-copy ml-auto");
                    __builder4.AddComponentParameter(33, "Variant", (object)Variant.Filled);
                    __builder4.AddComponentParameter(34, "Color", (object)Color.Primary);
                    // Creating the callback with this as receiver makes Blazor re-render this
                    // component after Submit runs, so the dialog refreshes even when Submit keeps
                    // it open.
                    __builder4.AddComponentParameter(35, "OnClick", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new System.Action(Submit)));
                    __builder4.AddAttribute(36, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder5) =>
                    {
                        __builder5.AddContent(37, LocaleHelper.Get("linux_add_confirm"));
                    }));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; }

    [Inject] private LinuxHelper LinuxHelper { get; set; }
    [Inject] private ConfigHelper ConfigHelper { get; set; }
    [Inject] private LocaleHelper LocaleHelper { get; set; }
    [Inject] private ISnackbar Snackbar { get; set; }

    private List<string> ProtonList { get; set; } = [];

    /// <summary>
    /// True when any one of the three checks fails. The checks read the current LinuxSettings
    /// values each time Submit asks, so no result is cached.
    /// </summary>
    private bool HasError =>
        !ConfigHelper.IsPrefixPathValid(LinuxSettings.PrefixPath) ||
        !ConfigHelper.IsUmuPathValid(LinuxSettings.UmuPath) ||
        !ConfigHelper.IsProtonVersionValid(LinuxSettings.ProtonVersion);

    /// <summary>
    /// Runs again whenever parameters are set, and each run keeps an installed Proton version and
    /// otherwise falls back to the first installed one.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        ProtonList = await LinuxHelper.GetProtonVersions();
        LinuxSettings = ConfigHelper.GetConfig().LinuxSettings;
        // Example: a saved "A" with installed ["B", "C"] becomes "B". With no installed versions
        // it becomes the empty string, and IsProtonVersionValid then judges that value for
        // HasError.
        if (!ProtonList.Contains(LinuxSettings.ProtonVersion))
            LinuxSettings.ProtonVersion = ProtonList.FirstOrDefault("");
        await base.OnParametersSetAsync();
    }

    private void Submit()
    {
        // On failure the dialog stays open, so the user can correct the fields and press confirm
        // again.
        if (HasError)
        {
            Snackbar.Add(LocaleHelper.Get("setting_confirm_error_1"), Severity.Error);
            return;
        }

        Snackbar.Add(LocaleHelper.Get("linux_add_success"), Severity.Success);
        // The true result is all the opener receives; this method has not saved the settings.
        MudDialog.Close(DialogResult.Ok(true));
    }
}
