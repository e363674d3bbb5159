using CydeLia.Core.ALDEREL;

namespace CydeLia.Core.Helpers;

/// <summary>
/// Rotates the window's background through the images the user put in Paths.BackgroundsPath, in
/// name order; with none there, the shipped /images/bg.jpg stays. An image is handed out as a data
/// URL, so the page shows it without serving the folder.
/// </summary>
public class BackgroundHelper
{
    public const string DefaultUrl = "/images/bg.jpg";

    private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
    {
        [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".png"] = "image/png", [".webp"] = "image/webp", [".gif"] = "image/gif"
    };

    private readonly ConfigHelper _config;
    private string? _currentFile;

    public BackgroundHelper(ConfigHelper config)
    {
        _config = config;
    }

    public string CurrentUrl { get; private set; } = DefaultUrl;

    public TimeSpan Interval => TimeSpan.FromSeconds(_config.GetConfig().BackgroundRotationSeconds);

    public void EnsureFolderExists() => Directory.CreateDirectory(Paths.BackgroundsPath);

    /// <summary>Moves to the next image; false when that leaves the background as it was.</summary>
    public bool Advance()
    {
        List<string> images = Directory.Exists(Paths.BackgroundsPath)
            ? Directory.GetFiles(Paths.BackgroundsPath).Where(f => Types.ContainsKey(Path.GetExtension(f))).Order(StringComparer.Ordinal).ToList()
            : [];

        string? next = images.Count == 0 ? null : images[(images.IndexOf(_currentFile ?? "") + 1) % images.Count];
        if (next == _currentFile && (next is not null || CurrentUrl == DefaultUrl))
        {
            return false;
        }

        try
        {
            CurrentUrl = next is null
                ? DefaultUrl
                : $"data:{Types[Path.GetExtension(next)]};base64,{Convert.ToBase64String(File.ReadAllBytes(next))}";
            _currentFile = next;
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }
}
