using System.Globalization;
using System.Text.Json;

namespace CydeLia.Core.Helpers;

/// <summary>
/// The launcher's texts. Each language is a JSON file of key to text, Locales/&lt;tag&gt;.json beside
/// the launcher (en.json ships). A key missing from the chosen language falls back to English, and
/// a key missing there too shows as the key itself.
/// </summary>
public class LocaleHelper
{
    public const string FallbackLocale = "en";

    private readonly string _folder;
    private readonly Dictionary<string, string> _fallback;
    private Dictionary<string, string> _current;

    public LocaleHelper(ConfigHelper config) : this(config, Path.Join(AppContext.BaseDirectory, "Locales"))
    {
    }

    internal LocaleHelper(ConfigHelper config, string folder)
    {
        _folder = folder;
        _fallback = Read(FallbackLocale);
        _current = Read(config.GetConfig().Language);
    }

    public string Get(string key) =>
        _current.TryGetValue(key, out string? text) || _fallback.TryGetValue(key, out text) ? text : key;

    /// <summary>Every locale file found: tag to the language's own name (e.g. "en" to "English").</summary>
    public Dictionary<string, string> GetAvailableLocales()
    {
        if (!Directory.Exists(_folder))
        {
            return new Dictionary<string, string> { [FallbackLocale] = Name(FallbackLocale) };
        }

        return Directory.GetFiles(_folder, "*.json")
            .Select(Path.GetFileNameWithoutExtension)
            .OfType<string>()
            .Order()
            .ToDictionary(tag => tag, Name);
    }

    public void SetLocale(string tag)
    {
        _current = Read(tag);
    }

    private Dictionary<string, string> Read(string tag)
    {
        string file = Path.Join(_folder, Path.GetFileName(tag) + ".json");
        try
        {
            if (File.Exists(file))
            {
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new();
            }
        }
        catch (JsonException)
        {
            // A damaged locale falls back to English below.
        }

        return new Dictionary<string, string>();
    }

    private static string Name(string tag)
    {
        try
        {
            CultureInfo culture = CultureInfo.GetCultureInfo(tag);
            return culture.NativeName.Length > 0 ? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(culture.NativeName) : tag;
        }
        catch (CultureNotFoundException)
        {
            return tag;
        }
    }
}
