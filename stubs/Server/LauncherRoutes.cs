// Part of the game-server stand-in (not a core type): the launchers' calls, as CydeLia.Core's
// SessionHelper, HttpHelper and GameHelper make them, answered from SaveServer's profiles, the
// edition templates (TemplateTable.Profiles), the loaded mods' web pages and the files in each
// mod's bundles/ folder. Every answer is a JSON object whose "response" holds the result.
using System.Reflection;
using System.Text.Json;
using CydeLia.Server.Core.Models.Alderel.Tables;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Models.Eft.Profile;
using CydeLia.Server.Core.Servers;
using CydeLia.Server.Core.Utils;
using Microsoft.AspNetCore.Components;

namespace CydeLia.Server.StandIn;

public static partial class StandInServer
{
    private static readonly object ProfileLock = new();

    static partial void MapLauncherRoutes(WebApplication app)
    {
        var launcher = app.MapGroup("/launcher/v2");

        launcher.MapGet("/ping", () => Answer("pong"));

        launcher.MapGet("/info", (TemplateTable templates, LocaleTable locales, IReadOnlyList<LoadedMod> mods) => Answer(new
        {
            Version = typeof(SaveServer).Assembly.GetName().Version?.ToString() ?? "",
            Editions = Editions(templates, locales),
            ModPages = mods.SelectMany(ModPages).Concat(ModPages(SainPages)).ToList()
        }));

        launcher.MapGet("/profiles", (SaveServer save, JsonUtil json, GlobalTable globals) => Answer(Profiles(save, json, globals)));

        // The launcher logs in by username; the stand-in keeps no passwords, so a known username is enough.
        launcher.MapPut("/login", (UsernameRequest request, SaveServer save, JsonUtil json, GlobalTable globals) =>
            Answer(Find(save, request.Username) is { } profile ? MiniProfile(profile, json, globals) : null));

        launcher.MapPut("/profile", (UsernameRequest request, SaveServer save, JsonUtil json, GlobalTable globals) =>
            Answer(Find(save, request.Username) is { } profile ? MiniProfile(profile, json, globals) : null));

        launcher.MapPut("/register", async (EditionRequest request, SaveServer save, JsonUtil json, GlobalTable globals, TemplateTable templates, HashUtil hash) =>
        {
            MongoId? created = null;
            lock (ProfileLock)
            {
                if (!string.IsNullOrWhiteSpace(request.Username) && Find(save, request.Username) == null && templates.Profiles.ContainsKey(request.Edition))
                {
                    created = new MongoId();
                    save.CreateProfile(new Info
                    {
                        ProfileId = created, ScavengerId = new MongoId(), Aid = hash.GenerateAccountId(),
                        Username = request.Username.Trim(), Password = "", Edition = request.Edition, IsWiped = true
                    });
                }
            }

            if (created is { } id)
            {
                await save.SaveProfileAsync(id);
            }

            return ProfilesAnswer(created != null, save, json, globals);
        });

        // A wipe keeps the account (id, username) and starts the characters over in the chosen edition.
        launcher.MapPut("/wipe", async (EditionRequest request, SaveServer save, JsonUtil json, GlobalTable globals, TemplateTable templates) =>
        {
            AlderelProfile? wiped;
            lock (ProfileLock)
            {
                wiped = templates.Profiles.ContainsKey(request.Edition) ? Find(save, request.Username) : null;
                if (wiped?.ProfileInfo is { } info)
                {
                    info.Edition = request.Edition;
                    info.IsWiped = true;
                    wiped.CharacterData = new Characters();
                }
            }

            if (wiped?.ProfileInfo?.ProfileId is { } id)
            {
                await save.SaveProfileAsync(id);
            }

            return ProfilesAnswer(wiped != null, save, json, globals);
        });

        launcher.MapPut("/remove", (UsernameRequest request, SaveServer save, JsonUtil json, GlobalTable globals) =>
        {
            bool removed;
            lock (ProfileLock)
            {
                removed = Find(save, request.Username)?.ProfileInfo?.ProfileId is { } id && save.RemoveProfile(id);
            }

            return ProfilesAnswer(removed, save, json, globals);
        });

        launcher.MapGet("/bundles", (IReadOnlyList<LoadedMod> mods) => Answer(mods.SelectMany(Bundles).ToList()));

        launcher.MapGet("/bundle/{mod}/{**file}", (string mod, string file, IReadOnlyList<LoadedMod> mods) =>
        {
            var folder = mods.FirstOrDefault(m => Path.GetFileName(m.Directory) == mod) is { } found ? Path.Combine(found.Directory, "bundles") : null;
            var path = folder == null ? null : Path.GetFullPath(Path.Combine(folder, file));
            return path != null && path.StartsWith(folder + Path.DirectorySeparatorChar) && File.Exists(path)
                ? Results.File(path, "application/octet-stream")
                : Results.NotFound();
        });
    }

    public sealed record UsernameRequest(string Username);

    public sealed record EditionRequest(string Edition, string Username);

    private static IResult Answer(object? response) => Results.Json(new { response });

    private static IResult ProfilesAnswer(bool accepted, SaveServer save, JsonUtil json, GlobalTable globals) =>
        Results.Json(new { response = accepted, profiles = Profiles(save, json, globals) });

    private static AlderelProfile? Find(SaveServer save, string? username) =>
        save.GetProfiles().Values.FirstOrDefault(p => string.Equals(p.ProfileInfo?.Username, username?.Trim(), StringComparison.OrdinalIgnoreCase));

    private static List<object> Profiles(SaveServer save, JsonUtil json, GlobalTable globals)
    {
        lock (ProfileLock)
        {
            return save.GetProfiles().Values.Select(p => MiniProfile(p, json, globals)).ToList();
        }
    }

    /// <summary>Edition name → its description (the edition's name looked up in the English locale, else empty).</summary>
    private static Dictionary<string, string> Editions(TemplateTable templates, LocaleTable locales)
    {
        var english = locales.Global.TryGetValue("en", out var en) ? en.Value ?? [] : [];
        return templates.Profiles.Keys.ToDictionary(name => name, name => english.GetValueOrDefault(name, ""));
    }

    /// <summary>A mod's web pages: the routes without parameters of the pages its assemblies hold, the shortest being its home.</summary>
    private static IEnumerable<object> ModPages(LoadedMod mod) =>
        ModPages(mod.Assemblies, mod.Metadata.Name, $"{mod.Metadata.Author} · {mod.Metadata.Version}");

    /// <summary>The pages of an assembly the host hands to the web UI itself (the SAIN pages): named by the assembly.</summary>
    private static IEnumerable<object> ModPages(Assembly pages) =>
        ModPages([pages], pages.GetName().Name!, pages.GetName().Version?.ToString(3) ?? "");

    private static IEnumerable<object> ModPages(IEnumerable<Assembly> assemblies, string name, string description)
    {
        var home = assemblies
            .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>().ToArray(); } })
            .SelectMany(t => t.GetCustomAttributes<RouteAttribute>())
            .Select(r => r.Template)
            .Where(t => !t.Contains('{'))
            .OrderBy(t => t.Length)
            .ThenBy(t => t, StringComparer.Ordinal)
            .FirstOrDefault();
        return home == null ? [] : [new { Name = name, Description = description, HomePage = home }];
    }

    private static IEnumerable<object> Bundles(LoadedMod mod)
    {
        var folder = Path.Combine(mod.Directory, "bundles");
        if (!Directory.Exists(folder))
        {
            return [];
        }

        var name = Path.GetFileName(mod.Directory);
        return Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order().Select(file =>
        {
            var relative = Path.GetRelativePath(folder, file).Replace('\\', '/');
            return new
            {
                Key = $"{name}/{relative}",
                Path = $"/launcher/v2/bundle/{Uri.EscapeDataString(name)}/{string.Join('/', relative.Split('/').Select(Uri.EscapeDataString))}",
                Size = new FileInfo(file).Length
            };
        });
    }

    /// <summary>
    /// The launcher's view of a profile: the account from its info, the PMC character's name, side,
    /// level, experience, money (stacks of the four currency items) and raid counters.
    /// </summary>
    private static object MiniProfile(AlderelProfile profile, JsonUtil json, GlobalTable globals)
    {
        using var document = JsonDocument.Parse(json.Serialize(profile.CharacterData?.PmcData) is { Length: > 0 } pmc ? pmc : "null");
        var character = document.RootElement;
        var info = Get(character, "Info");
        var level = Number(Get(info, "Level"));
        var table = globals.Configuration.Exp.Level.ExperienceTable;

        return new
        {
            Username = profile.ProfileInfo?.Username ?? "",
            Nickname = Get(info, "Nickname") is { ValueKind: JsonValueKind.String } nickname ? nickname.GetString() : "unknown",
            ProfileId = profile.ProfileInfo?.ProfileId?.ToString() ?? "",
            Edition = profile.ProfileInfo?.Edition ?? "",
            Side = Get(info, "Side") is { ValueKind: JsonValueKind.String } side ? side.GetString() : "",
            CurrentLevel = (int)level,
            CurrentExp = Number(Get(info, "Experience")),
            // Experience the next level takes in all: the table's steps up to it.
            NextLevel = table.Take((int)level + 1).Sum(step => (long)step.Experience),
            Wipe = profile.ProfileInfo?.IsWiped ?? false,
            InvalidOrUnloadableProfile = profile.ProfileInfo?.InvalidOrUnloadableProfile ?? false,
            ProfileCurrency = Currency(Get(Get(character, "Inventory"), "items")),
            ProfileStats = Stats(character, info)
        };
    }

    private static object Currency(JsonElement items)
    {
        long Sum(string template) => items.ValueKind != JsonValueKind.Array ? 0 : items.EnumerateArray()
            .Where(item => Get(item, "_tpl") is { ValueKind: JsonValueKind.String } tpl && tpl.GetString() == template)
            .Sum(item => Math.Max(1, Number(Get(Get(item, "upd"), "StackObjectsCount"))));

        return new
        {
            Roubles = Sum("5449016a4bdc2d6f028b456f"),
            Dollars = Sum("5696686a4bdc2da3298b456a"),
            Euros = Sum("569668774bdc2da2298b4568"),
            GP = Sum("5d235b4d86f7742e017bc88a")
        };
    }

    /// <summary>The raid counters (Stats.Eft.OverallCounters: a key path and a value each) summed per side.</summary>
    private static object Stats(JsonElement character, JsonElement info)
    {
        var counters = Get(Get(Get(Get(character, "Stats"), "Eft"), "OverallCounters"), "Items");
        var entries = counters.ValueKind != JsonValueKind.Array ? [] : counters.EnumerateArray()
            .Select(c => (Key: Get(c, "Key") is { ValueKind: JsonValueKind.Array } key ? key.EnumerateArray().Select(k => k.GetString() ?? "").ToList() : [], Value: Number(Get(c, "Value"))))
            .ToList();
        var inGame = Number(Get(Get(Get(character, "Stats"), "Eft"), "TotalInGameTime"));
        var registered = Number(Get(info, "RegistrationDate"));

        Dictionary<string, string> For(string? side)
        {
            long Count(params string[] key) => entries
                .Where(e => e.Key.Take(key.Length).SequenceEqual(key) && (side == null || e.Key.Contains(side)))
                .Sum(e => e.Value);

            var raids = Count("Sessions");
            var survived = Count("ExitStatus", "Survived");
            var killed = Count("ExitStatus", "Killed");
            var left = Count("ExitStatus", "Left");
            var kills = Count("Kills");
            string Rate(long part) => raids == 0 ? "0%" : $"{part * 100.0 / raids:0.#}%";

            return new Dictionary<string, string>
            {
                ["Raids"] = raids.ToString(),
                ["Survived"] = survived.ToString(),
                ["KIA"] = killed.ToString(),
                ["MIA"] = Count("ExitStatus", "MissingInAction").ToString(),
                ["AWOL"] = left.ToString(),
                ["RunThrough"] = Count("ExitStatus", "Runner").ToString(),
                ["Kills"] = kills.ToString(),
                ["KD"] = $"{kills / (double)Math.Max(1, killed):0.##}",
                ["SurvivalRate"] = Rate(survived),
                ["LeaveRate"] = Rate(left),
                ["AverageLifeSpan"] = $"{TimeSpan.FromSeconds(raids == 0 ? 0 : Count("LifeTime") / raids):m\\:ss}",
                ["SurvivalsInARow"] = Count("LongestWinStreak").ToString(),
                ["Online"] = $"{inGame / 3600}h {inGame % 3600 / 60}m",
                ["AccountLifetime"] = registered == 0 ? "0d" : $"{(DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(registered)).Days}d"
            };
        }

        return new { Overall = For(null), Pmc = For("Pmc"), Scav = For("Scav") };
    }

    private static JsonElement Get(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;

    private static long Number(JsonElement element) =>
        element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var value) ? value
        : element.ValueKind == JsonValueKind.Number ? (long)element.GetDouble() : 0;
}
