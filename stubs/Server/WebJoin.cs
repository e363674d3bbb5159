// Part of the game-server stand-in: the web join. Starts the server's web UI (011, ALDERELWeb) in the
// server's own web application, with the page assemblies the mods in the mods folder bring, and the
// SAIN pages (002), a page-only assembly with no mod metadata that the host references itself.
using System.Reflection;
using CydeLia.Server.Web;

namespace CydeLia.Server.StandIn;

public static partial class StandInServer
{
    private static readonly Assembly SainPages = typeof(SAINServerMod.Web.Pages.SainPresetsPage).Assembly;

    static partial void AddWeb(WebApplicationBuilder builder, IReadOnlyList<LoadedMod> mods)
    {
        ALDERELWeb.AddServices(builder);
        ModLoader.RegisterInjectables(builder.Services, [SainPages]);
    }

    static partial void UseWeb(WebApplication app, IReadOnlyList<LoadedMod> mods) =>
        ALDERELWeb.Map(app, mods.SelectMany(mod => mod.Assemblies).Where(IsPageAssembly).Append(SainPages));

    private static bool IsPageAssembly(Assembly assembly) =>
        assembly.GetReferencedAssemblies().Any(name => name.Name == typeof(ALDERELWeb).Assembly.GetName().Name);
}
