/*
 * Renders a labelled drop-down of languages and switches the interface language when one is
 * picked. Options maps each locale key to its display text, and the keys are the select values.
 * OnInitialized seeds the selection from the language stored in the config. A change updates
 * LocaleHelper, writes the choice to the config, then navigates so that the page is built again in
 * the new language.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using CydeLia.Core.Configuration;
using CydeLia.Core.Helpers;

namespace CydeLia.Launcher.Components.Settings;

public class SettingLocaleComponent : ComponentBase
{
    [Inject] private NavigationManager NavigationManager { get; set; }
    [Inject] private ConfigHelper ConfigHelper { get; set; }
    [Inject] private LocaleHelper LocaleHelper { get; set; }
    [Parameter] public bool Disabled { get; set; } = false;
    [Parameter] public bool AddDiv { get; set; } = false;
    /// <summary>
    /// The key is what gets stored and passed to SetLocale, and the value is the text shown. An
    /// empty dictionary renders a select with no items.
    /// </summary>
    [Parameter] public Dictionary<string, string> Options { get; set; } = new();
    [Parameter] public string OptionName { get; set; } = "";
    private string _selectedOption = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudContainer>(0);
        builder.AddComponentParameter(1, "Class", "pa-0");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(containerBuilder =>
        {
            containerBuilder.OpenElement(3, "a");
            // The row is a plain anchor without an href; when Disabled, only the pointer and hover
            // classes are dropped.
            containerBuilder.AddAttribute(4, "class", "d-flex justify-center align-center " + (Disabled ? "" : "cursor-pointer setting-on-hover") + " py-2 px-5");

            containerBuilder.OpenComponent<MudText>(5);
            containerBuilder.AddComponentParameter(6, "Class", "no-select");
            containerBuilder.AddAttribute(7, "ChildContent", (RenderFragment)(textBuilder =>
            {
                textBuilder.AddContent(8, OptionName);
            }));
            containerBuilder.CloseComponent();

            containerBuilder.OpenComponent<MudSpacer>(10);
            containerBuilder.CloseComponent();

            containerBuilder.OpenComponent<MudSelect<string>>(12);
            containerBuilder.AddComponentParameter(13, "Value", _selectedOption);
            containerBuilder.AddComponentParameter(14, "Disabled", Disabled);
            containerBuilder.AddComponentParameter(15, "Clearable", false);
            containerBuilder.AddComponentParameter(16, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) =>
            {
                OnLocaleChange(value);
            }));
            containerBuilder.AddAttribute(17, "ChildContent", (RenderFragment)(selectBuilder =>
            {
                // Each loop iteration has its own item, so every item lambda renders its own text.
                // Reusing sequence numbers 18 to 21 inside the loop is allowed.
                foreach (var item in Options)
                {
                    selectBuilder.OpenComponent<MudSelectItem<string>>(18);
                    selectBuilder.AddComponentParameter(19, "Value", item.Key);
                    selectBuilder.AddAttribute(20, "ChildContent", (RenderFragment)(itemBuilder =>
                    {
                        itemBuilder.AddContent(21, item.Value);
                    }));
                    selectBuilder.CloseComponent();
                }
            }));
            containerBuilder.CloseComponent();

            containerBuilder.CloseElement();
        }));
        builder.CloseComponent();

        if (AddDiv)
        {
            builder.OpenComponent<MudDivider>(22);
            builder.AddComponentParameter(23, "DividerType", DividerType.Middle);
            builder.AddComponentParameter(24, "Class", "ma-0");
            builder.CloseComponent();
        }
    }

    protected override void OnInitialized()
    {
        _selectedOption = ConfigHelper.GetConfig().Language;
        base.OnInitialized();
    }

    private void OnLocaleChange(string locale)
    {
        // The order matters: the in-memory locale is set first, then persisted, and navigation
        // comes last so that the rebuilt page sees both.
        _selectedOption = locale;
        LocaleHelper.SetLocale(_selectedOption);
        ConfigHelper.SetLocale(_selectedOption);
        NavigationManager.NavigateTo("/ServerPageWrapper/true");
    }
}
