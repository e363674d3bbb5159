namespace SAINServerMod.Web.Updates;

/// <summary>One row of the release's Version compatibility table.</summary>
public sealed record CompatibilityTag(string Text, string Platform, string Version);
