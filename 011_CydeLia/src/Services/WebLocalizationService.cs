using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;

namespace CydeLia.Server.Web.Services;

/// <summary>
/// Gives the web pages their text from the locale files embedded under Locales/ (one JSON object of
/// key to text per language). A language that lacks a key falls back to English, and a key that no
/// locale holds is shown as the key itself.
/// </summary>
public class WebLocalizationService
{
    public const string DefaultLanguage = "en";

    private readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> _locales = new(StringComparer.OrdinalIgnoreCase);

    public string GetText(string key, string? language = null)
    {
        if (GetLocale(language ?? DefaultLanguage).TryGetValue(key, out var text)
            || GetLocale(DefaultLanguage).TryGetValue(key, out text))
        {
            return text;
        }

        return key;
    }

    private IReadOnlyDictionary<string, string> GetLocale(string language) =>
        _locales.GetOrAdd(language, LoadLocale);

    private static IReadOnlyDictionary<string, string> LoadLocale(string language)
    {
        var assembly = typeof(WebLocalizationService).Assembly;
        using var stream = assembly.GetManifestResourceStream($"CydeLia.Server.Web.Locales.{language.ToLowerInvariant()}.json");
        if (stream is null)
        {
            return new Dictionary<string, string>();
        }

        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
    }
}
