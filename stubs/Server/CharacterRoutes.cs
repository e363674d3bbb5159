// Part of the game-server stand-in (not a core type): the game's call that makes a profile's
// characters at its first start, POST /client/game/profile/create {side, nickname}, the session (the
// profile id) in the PHPSESSID cookie. The characters are built only as far as the launchers and the
// web UI's /profiles page read them: the edition's template character (Bear or Usec) at level 1 with
// the hideout areas (level 0) and traders (loyalty level 1, unlocked) of the tables as the PMC, the
// same template as a level 1 Savage as the scav; the profile is then no longer wiped. The answer's
// "response" is the profile id, or null when the session is unknown, already has a character or no
// nickname is given.
using System.Text.Json;
using CydeLia.Server.Core.Models.Alderel.Tables;
using CydeLia.Server.Core.Models.Common;
using CydeLia.Server.Core.Models.Eft.Common;
using CydeLia.Server.Core.Models.Eft.Common.Tables;
using CydeLia.Server.Core.Models.Eft.Profile;
using CydeLia.Server.Core.Servers;
using CydeLia.Server.Core.Utils;
using CharacterInfo = CydeLia.Server.Core.Models.Eft.Common.Tables.Info;

namespace CydeLia.Server.StandIn;

public static partial class StandInServer
{
    static partial void MapCharacterRoutes(WebApplication app) =>
        app.MapPost("/client/game/profile/create", async (CharacterRequest request, HttpContext context, SaveServer save, JsonUtil json,
            TemplateTable templates, HideoutTable hideout, TradersTable traders) =>
        {
            var session = context.Request.Cookies["PHPSESSID"];
            MongoId? created = null;
            lock (ProfileLock)
            {
                var profile = MongoId.IsValidMongoId(session) ? save.GetProfile(new MongoId(session)) : null;
                var bear = string.Equals(request.Side, "Bear", StringComparison.OrdinalIgnoreCase);
                var template = profile?.ProfileInfo?.Edition is { } edition && templates.Profiles.TryGetValue(edition, out var sides)
                    ? (bear ? sides.Bear : sides.Usec)?.Character
                    : null;
                if (profile?.ProfileInfo is { } info && profile.CharacterData?.PmcData?.Info == null && template != null
                    && !string.IsNullOrWhiteSpace(request.Nickname))
                {
                    var registered = JsonSerializer.SerializeToElement(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                    var pmc = Character(template, json, info.ProfileId, request.Nickname.Trim(), bear ? "Bear" : "Usec", registered);
                    pmc.Hideout = new PmcHideout { Areas = hideout.Areas.Select(area => new BotHideoutArea { Type = area.Type, Level = 0 }).ToList() };
                    pmc.TradersInfo = traders.Keys.ToDictionary(id => id, _ => new TraderInfo { LoyaltyLevel = 1, Standing = 0, SalesSum = 0, Unlocked = true });
                    profile.CharacterData = new Characters { PmcData = pmc, ScavData = Character(template, json, info.ScavengerId, null, "Savage", registered) };
                    info.IsWiped = false;
                    created = info.ProfileId;
                }
            }

            if (created is { } id)
            {
                await save.SaveProfileAsync(id);
            }

            return Answer(created?.ToString());
        });

    public sealed record CharacterRequest(string Side, string Nickname);

    /// <summary>A copy of the template character with this id and a level 1 info of this name and side.</summary>
    private static PmcData Character(TemplateCharacter template, JsonUtil json, MongoId? id, string? nickname, string side, JsonElement registered)
    {
        var character = json.Deserialize<PmcData>(json.Serialize(template))!;
        character.Id = id;
        character.Info ??= new CharacterInfo();
        character.Info.Nickname = nickname;
        character.Info.LowerNickname = nickname?.ToLowerInvariant();
        character.Info.Side = side;
        character.Info.Level = 1;
        character.Info.Experience = 0;
        character.Info.ExtensionData ??= [];
        character.Info.ExtensionData["RegistrationDate"] = registered;
        return character;
    }
}
