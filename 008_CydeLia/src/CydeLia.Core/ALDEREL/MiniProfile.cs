namespace CydeLia.Core.ALDEREL;

/// <summary>
/// A profile as the game server lists it to the launcher.
/// </summary>
public class MiniProfile
{
    public string Username { get; set; } = "";
    /// <summary>The character's name; "unknown" while the profile has no character yet.</summary>
    public string Nickname { get; set; } = "unknown";
    public string ProfileId { get; set; } = "";
    public string Edition { get; set; } = "";
    public string Side { get; set; } = "";
    public int CurrentLevel { get; set; }
    public long CurrentExp { get; set; }
    public long NextLevel { get; set; }
    public bool Wipe { get; set; }
    public bool InvalidOrUnloadableProfile { get; set; }
    public ProfileCurrency ProfileCurrency { get; set; } = new();
    public ProfileStats ProfileStats { get; set; } = new();
}

public class ProfileCurrency
{
    public long Roubles { get; set; }
    public long Dollars { get; set; }
    public long Euros { get; set; }
    public long GP { get; set; }
}

/// <summary>Stat name (Raids, KIA, SurvivalRate, …) to its display text, per side.</summary>
public class ProfileStats
{
    public Dictionary<string, string> Overall { get; set; } = new();
    public Dictionary<string, string> Pmc { get; set; } = new();
    public Dictionary<string, string> Scav { get; set; } = new();
}

/// <summary>A web page a server mod offers; HomePage is a path on the server, e.g. "/casino".</summary>
public class ModPage
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string HomePage { get; set; } = "";
}

/// <summary>What the server tells a connecting launcher: its version, the editions a new profile may
/// take (name to description) and the mod pages it serves.</summary>
public class ServerInfo
{
    public string Version { get; set; } = "";
    public Dictionary<string, string> Editions { get; set; } = new();
    public List<ModPage> ModPages { get; set; } = new();
}
