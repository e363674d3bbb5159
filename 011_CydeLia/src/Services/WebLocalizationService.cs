using System.Text.Json;

namespace CydeLia.Server.Web.Services;

/// <summary>
/// Gives the web pages their text from the English locale file embedded as Locales/en.json (one JSON
/// object of key to text); the pages ask for no other language. A key it lacks is shown as the key itself.
/// </summary>
public class WebLocalizationService
{
    private readonly Dictionary<string, string> _texts = JsonSerializer.Deserialize<Dictionary<string, string>>(
        typeof(WebLocalizationService).Assembly.GetManifestResourceStream("CydeLia.Server.Web.Locales.en.json")!)!;

    public string GetText(string key, string? language = null) => _texts.GetValueOrDefault(key, key);
}
