// Part of the game-server stand-in (not a core type): where the stand-in keeps its data.
namespace CydeLia.Server.StandIn;

public sealed partial class ServerSettings
{
    /// <summary>The server's data folder: profiles/ (and database/locales/global/) lie under it.</summary>
    public string DataDirectory { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "user");

    /// <summary>The mods folder: one subfolder per mod, holding its DLL(s) and data.</summary>
    public string ModsDirectory { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "user", "mods");

    public int Port { get; set; } = 6969;
}
