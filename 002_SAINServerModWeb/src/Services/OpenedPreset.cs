using SAIN.Preset.Shared.Preset;

namespace SAINServerMod.Web.Services;

/// <summary>
/// An opened preset plus the two things the picker cannot derive from the bundle on its own.
/// </summary>
/// <param name="Bundle">The settings, as the reducer holds them.</param>
/// <param name="IsNewCustom">
/// True when this custom preset has not yet been written to disk.
/// </param>
/// <param name="OriginalName">
/// The name the preset was asked for by.
/// </param>
public sealed record OpenedPreset(SAINPresetBundle Bundle, bool IsNewCustom, string OriginalName);
