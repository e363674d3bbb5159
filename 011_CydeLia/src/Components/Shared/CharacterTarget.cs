namespace CydeLia.Server.Web.Components.Shared;

/// <summary>Which of a profile's two characters an edit applies to.</summary>
public enum CharacterTarget
{
    Pmc,
    Scav
}
