using CydeLia.DI.Annotations;
using SAIN.Preset.Shared.Preset;
using SAINServerMod.Utils;

namespace SAINServerMod.Services;

/// <summary>
/// The preset files in the mod's folder: the defaults shipped with the mod in Presets/Default, and the
/// admin's own presets in Presets/Custom, one JSON file each, named after the preset.
/// </summary>
[Injectable(InjectionType.Singleton)]
public class PresetService
{
    /// <summary>The mod's data folder, beside its assembly.</summary>
    public static string ModFolder => Path.Combine(Path.GetDirectoryName(typeof(PresetService).Assembly.Location)!, "SAIN");

    public PresetService() : this(ModFolder)
    {
    }

    public PresetService(string modFolder)
    {
        DefaultFolder = Path.Combine(modFolder, "Presets", "Default");
        CustomFolder = Path.Combine(modFolder, "Presets", "Custom");
    }

    /// <summary>Raised after a custom preset is written or deleted.</summary>
    public event Action? CustomPresetsChanged;

    public string DefaultFolder { get; }
    public string CustomFolder { get; }

    public List<SAINPresetBundle> LoadAll(bool custom)
    {
        var folder = custom ? CustomFolder : DefaultFolder;
        if (!Directory.Exists(folder))
            return [];

        return Directory.GetFiles(folder, "*.json")
            .Select(Read)
            .OrderBy(bundle => bundle.Info.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public SAINPresetBundle? Load(string name, bool custom)
    {
        var path = PathOf(name, custom);
        return File.Exists(path) ? Read(path) : null;
    }

    public bool Exists(string name, bool custom) => File.Exists(PathOf(name, custom));

    public Task SaveCustomAsync(SAINPresetBundle bundle)
    {
        Directory.CreateDirectory(CustomFolder);
        File.WriteAllText(PathOf(bundle.Info.Name, custom: true), SAINJsonUtil.Serialize(bundle));
        CustomPresetsChanged?.Invoke();
        return Task.CompletedTask;
    }

    public bool DeleteCustom(string name)
    {
        var path = PathOf(name, custom: true);
        if (!File.Exists(path))
            return false;

        File.Delete(path);
        CustomPresetsChanged?.Invoke();
        return true;
    }

    private static SAINPresetBundle Read(string path)
    {
        var bundle = SAINJsonUtil.Deserialize<SAINPresetBundle>(File.ReadAllText(path));
        if (string.IsNullOrWhiteSpace(bundle.Info.Name))
            bundle.Info.Name = Path.GetFileNameWithoutExtension(path);
        return bundle;
    }

    /// <summary>The preset's file; characters a file name can't hold become '_'.</summary>
    private string PathOf(string name, bool custom)
    {
        var fileName = string.Concat(name.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        return Path.Combine(custom ? CustomFolder : DefaultFolder, fileName + ".json");
    }
}
