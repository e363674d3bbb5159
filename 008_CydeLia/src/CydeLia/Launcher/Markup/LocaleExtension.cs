/*
 * Looks up a localized string for Key through the LocaleHelper registered in App.Services,
 * optionally uppercased with invariant culture rules.
 */
using System;
using Microsoft.Extensions.DependencyInjection;

namespace CydeLia.Launcher.Markup;

public class LocaleExtension
{
    public LocaleExtension(string key)
    {
        Key = key;
    }

    public string Key { get; }

    public bool Upper { get; set; }

    public object ProvideValue(IServiceProvider serviceProvider)
    {
        // The serviceProvider argument is ignored; the helper always comes from the app-wide
        // container.
        var text = App.Services.GetRequiredService<CydeLia.Core.Helpers.LocaleHelper>().Get(Key);

        if (!Upper)
        {
            return text;
        }

        return text.ToUpperInvariant();
    }
}
