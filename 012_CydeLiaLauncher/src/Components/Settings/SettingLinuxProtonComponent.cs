using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MudBlazor.Utilities;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Settings;

/// <summary>
/// Drop-down of compatibility-layer versions, plus a button that adds another folder of versions to
/// the config.
/// </summary>
public class SettingLinuxProtonComponent : ComponentBase
{
    /// <summary>
    /// The folder picked last. It is never displayed; it only sets the picker's start directory and
    /// is passed to the config.
    /// </summary>
    private string NewValue { get; set; } = "";
    private List<string> Options { get; set; } = new();
    private string _selectedOption = "";

    [Parameter]
    public bool Disabled { get; set; }

    [Parameter]
    public bool AddDiv { get; set; }

    [Inject]
    private ISnackbar Snackbar { get; set; }

    [Inject]
    private LinuxHelper LinuxHelper { get; set; }

    [Inject]
    private ConfigHelper ConfigHelper { get; set; }

    [Inject]
    private LocaleHelper LocaleHelper { get; set; }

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
                linkBuilder.AddComponentParameter(13, "Style", "margin-right: 20px;");
                linkBuilder.AddComponentParameter(14, "Variant", Variant.Outlined);
                linkBuilder.AddComponentParameter(15, "Value", _selectedOption);
                linkBuilder.AddComponentParameter(16, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, (string v) => { OnValueChanged(v); }));
                linkBuilder.AddAttribute(17, "ChildContent", (RenderFragment)(selectBuilder =>
                {
                    // Each item shows its own value, so the stored version string is also the text
                    // the user sees.
                    foreach (var item in Options)
                    {
                        selectBuilder.OpenComponent<MudSelectItem<string>>(18);
                        selectBuilder.AddComponentParameter(19, "Value", item);
                        selectBuilder.AddAttribute(20, "ChildContent", (RenderFragment)(itemBuilder =>
                        {
                            itemBuilder.AddContent(21, item);
                        }));
                        selectBuilder.CloseComponent();
                    }
                }));
                linkBuilder.CloseComponent();
            }));
            containerBuilder.CloseComponent();

            containerBuilder.OpenElement(23, "a");
            containerBuilder.AddAttribute(24, "class", "d-flex justify-center align-center py-2 px-5");
            containerBuilder.OpenComponent<MudButton>(25);
            containerBuilder.AddComponentParameter(26, "Variant", Variant.Text);
            containerBuilder.AddComponentParameter(27, "StartIcon",
                "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>");
            containerBuilder.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddProtonPath));
            containerBuilder.AddComponentParameter(29, "Color", Color.Primary);
            containerBuilder.AddComponentParameter(30, "Size", Size.Small);
            containerBuilder.AddAttribute(31, "ChildContent", (RenderFragment)(buttonBuilder =>
            {
                buttonBuilder.AddContent(32, LocaleHelper.Get("linux_add_proton_path"));
            }));
            containerBuilder.CloseComponent();
            containerBuilder.CloseElement();
        }));
        builder.CloseComponent();

        if (AddDiv)
        {
            builder.OpenComponent<MudDivider>(33);
            builder.AddComponentParameter(34, "DividerType", DividerType.Middle);
            builder.AddComponentParameter(35, "Class", "ma-0");
            builder.CloseComponent();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // Blazor renders once at the first await. The stored version can therefore appear with an
        // empty option list until GetProtonVersions returns.
        _selectedOption = ConfigHelper.GetConfig().LinuxSettings.ProtonVersion;
        Options = await LinuxHelper.GetProtonVersions();
        await base.OnInitializedAsync();
    }

    private async Task AddProtonPath()
    {
        string[] folders =
            await Launcher.App.MainWindow.ShowOpenFolderAsync("Choose a Folder", FilePickerHelper.StartDirectory(NewValue), false);
        if (!folders.Any()) return;
        NewValue = folders.FirstOrDefault();
        // The list is reloaded only when the config accepted the folder. After a rejection, the
        // warning appears and the current options stay.
        if (Save()) Options = await LinuxHelper.GetProtonVersions();
        StateHasChanged();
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
    /// Returns whether the config accepted the folder and tells the user either way with a
    /// snackbar.
    /// </summary>
    private bool Save()
    {
        var addSuccessfully = ConfigHelper.AddLinuxProtonSearchPath(NewValue);
        if (!addSuccessfully)
        {
            Snackbar.Add(LocaleHelper.Get("setting_save_path_error_2"), Severity.Warning);
            return false;
        }
            
        Snackbar.Add(LocaleHelper.Get("setting_save_path_success"), Severity.Success);
        return true;
    }

    /// <summary>
    /// The value is stored as given, without checking that it is one of Options.
    /// </summary>
    private void OnValueChanged(string value)
    {
        _selectedOption = value;
        ConfigHelper.SetLinuxProtonVersion(value);
        StateHasChanged();
    }
}
