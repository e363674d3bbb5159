namespace SAINServerMod.Web.Services;

/// <summary>
/// One row of the preset picker: a bundled preset or a saved custom one.
/// </summary>
/// <param name="Disabled">A custom preset that can no longer be offered.</param>
public sealed record PresetListItem(
    string Name,
    string Description,
    bool IsCustom,
    string BaseDifficulty,
    bool Disabled = false);
