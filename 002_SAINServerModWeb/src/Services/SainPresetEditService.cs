using CydeLia.DI.Annotations;
using SAIN.Preset.Shared.Preset;
using SAINServerMod.Services;

namespace SAINServerMod.Web.Services;

/// <summary>
/// What the presets page does with presets: list, open, save (a changed name renames), duplicate and
/// delete. Defaults are never written: saving one creates a custom preset.
/// </summary>
[Injectable(InjectionType.Singleton)]
public class SainPresetEditService(PresetService presets)
{
    public IReadOnlyList<PresetListItem> ListAll() =>
        presets.LoadAll(custom: false).Select(b => ToItem(b, isCustom: false))
            .Concat(presets.LoadAll(custom: true).Select(b => ToItem(b, isCustom: true)))
            .ToList();

    public Task<OpenedPreset?> OpenAsync(string name)
    {
        var custom = presets.Load(name, custom: true);
        var bundle = custom ?? presets.Load(name, custom: false);
        return Task.FromResult(bundle is null ? null : new OpenedPreset(bundle, IsNewCustom: custom is null, name));
    }

    /// <param name="originalName">The custom preset's name when it was opened; null for a new one.</param>
    public async Task SaveAsync(SAINPresetBundle bundle, string? originalName)
    {
        await presets.SaveCustomAsync(bundle);
        if (originalName is not null && !string.Equals(originalName, bundle.Info.Name, StringComparison.Ordinal))
            presets.DeleteCustom(originalName);
    }

    public bool CustomExists(string name) => presets.Exists(name, custom: true);

    /// <summary>Copies a preset (custom first, else default) to a new custom one; null when there is none or the name is taken.</summary>
    public async Task<string?> DuplicateAsync(string source, string newName)
    {
        var bundle = presets.Load(source, custom: true) ?? presets.Load(source, custom: false);
        if (bundle is null || CustomExists(newName))
            return null;

        bundle.Info.Name = newName;
        await presets.SaveCustomAsync(bundle);
        return newName;
    }

    public Task<bool> DeleteAsync(string name) => Task.FromResult(presets.DeleteCustom(name));

    private static PresetListItem ToItem(SAINPresetBundle bundle, bool isCustom) =>
        new(bundle.Info.Name, bundle.Info.Description, isCustom, bundle.Info.BaseDifficulty);
}
