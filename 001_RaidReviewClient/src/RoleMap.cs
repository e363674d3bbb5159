/*
 * Translates bot role names into the ROLE|SIDE display keys that Raid Review uses. Map looks the
 * name up in the Types table and otherwise builds a key from the name itself, so every non-null
 * input yields a two-part string. Types is a static dictionary filled once at type initialization,
 * and Map only reads it.
 */
using System;
using System.Collections.Generic;
using EFT;
using EFT.AssetsManager;
using EFT.InventoryLogic;
using HarmonyLib;
using UnityEngine;

namespace RaidReviewClient;

/// <summary>
/// WildSpawnType strings -> Raid Review ROLE|SIDE keys. Unknown special roles get
/// the enum string with a _MOD suffix so they show up grouped rather than vanishing.
/// </summary>
internal static class RoleMap
{
    /// <summary>
    /// Lookup is exact and case-sensitive, because the dictionary uses the default string comparer.
    /// For example, "bossKilla" returns "KILLA|BOSS", while an unlisted "bossFoo" becomes
    /// "BOSSFOO|FACTION_MOD". "BossKilla", which differs only in case, also takes the fallback path
    /// and becomes "BOSSKILLA|FACTION_MOD". A null role throws from TryGetValue.
    /// </summary>
    internal static string Map(string role) =>
        Types.TryGetValue(role, out string v) ? v : role.ToUpperInvariant() + "|FACTION_MOD";

    /// <summary>
    /// Keys must match the incoming role strings exactly, casing included: "followeruntar" is all
    /// lower case while "ISBFirefly" starts with capitals. The text before the bar is the role
    /// label and the text after it is the side or group. Several roles share one value; pmcBEAR and
    /// alderelBear both give "PMC|BEAR", and bossWedge and bossWedgeLab both give "WEDGE|BOSS". A
    /// new entry needs a key spelled exactly like the incoming string, or Map falls back to the
    /// FACTION_MOD form.
    /// </summary>
    internal static readonly Dictionary<string, string> Types = new()
    {
        ["assault"] = "SCAV|SCAV",
        ["assaultGroup"] = "SCAV GROUP|SCAV",
        ["marksman"] = "SCAV SNIPER|SNIPER",
        ["cursedAssault"] = "TAGGED AND CURSED SCAV|SCAV",
        ["bossKnight"] = "KNIGHT|GOON",
        ["followerBigPipe"] = "BIGPIPE|GOON",
        ["followerBirdEye"] = "BIRDEYE|GOON",
        ["exUsec"] = "ROGUE|FOLLOWER",
        ["pmcBot"] = "RAIDER|FOLLOWER",
        ["arenaFighterEvent"] = "BLOODHOUND|BLOODHOUND",
        ["sectantPriest"] = "CULTIST PRIEST|CULT",
        ["sectantWarrior"] = "CULTIST|CULT",
        ["bossKilla"] = "KILLA|BOSS",
        ["bossBully"] = "RASHALA|BOSS",
        ["followerBully"] = "RASHALA GUARD|FOLLOWER",
        ["bossKojaniy"] = "SHTURMAN|BOSS",
        ["followerKojaniy"] = "SHTURMAN GUARD|FOLLOWER",
        ["bossTagilla"] = "TAGILLA|BOSS",
        ["followerTagilla"] = "TAGILLA GUARD|FOLLOWER",
        ["bossSanitar"] = "SANITAR|BOSS",
        ["followerSanitar"] = "SANITAR GUARD|FOLLOWER",
        ["bossGluhar"] = "GLUHAR|BOSS",
        ["followerGluharSnipe"] = "GLUHAR GUARD SNIPE|FOLLOWER",
        ["followerGluharScout"] = "GLUHAR GUARD SCOUT|FOLLOWER",
        ["followerGluharSecurity"] = "GLUHAR GUARD SECURITY|FOLLOWER",
        ["followerGluharAssault"] = "GLUHAR GUARD ASSAULT|FOLLOWER",
        ["bossZryachiy"] = "ZRYACHIY|BOSS",
        ["followerZryachiy"] = "ZRYACHIY GUARD|FOLLOWER",
        ["bossBoar"] = "KABAN|BOSS",
        ["followerBoar"] = "KABAN GUARD|FOLLOWER",
        ["bossBoarSniper"] = "KABAN SNIPER|FOLLOWER",
        ["bossKolontay"] = "KOLONTAY|BOSS",
        ["followerKolontayAssault"] = "KOLONTAY ASSAULT|FOLLOWER",
        ["followerKolontaySecurity"] = "KOLONTAY SECURITY|FOLLOWER",
        ["bossPartisan"] = "PARTIZAN|BOSS",
        ["shooterBTR"] = "BTR|OTHER",
        ["bossTagillaAgro"] = "SHADOW TAGILLA|BOSS",
        ["bossKillaAgro"] = "VENGEFUL KILLA|BOSS",
        ["tagillaHelperAgro"] = "SHADOW TAGILLA GUARD|FOLLOWER",
        ["infectedAssault"] = "INFECTED|INFECTED",
        ["infectedPmc"] = "INFECTED PMC|INFECTED",
        ["infectedCivil"] = "INFECTED CIVILIAN|INFECTED",
        ["infectedLaborant"] = "INFECTED LABORANT|INFECTED",
        ["infectedTagilla"] = "INFECTED TAGILLA|BOSS",
        ["spiritWinter"] = "SPIRIT WINTER|SPECIAL",
        ["spiritSpring"] = "SPIRIT SPRING|SPECIAL",
        ["pmcBEAR"] = "PMC|BEAR",
        ["pmcUSEC"] = "PMC|USEC",
        ["alderelBear"] = "PMC|BEAR",
        ["alderelUsec"] = "PMC|USEC",
        ["mercenary"] = "MERCENARY|MERCENARY",
        ["ruafRifleman"] = "RUAF RIFLEMAN|RUAF",
        ["ruafRiflemanSenior"] = "RUAF SENIOR RIFLEMAN|RUAF",
        ["ruafAutorifleman"] = "RUAF AUTORIFLEMAN|RUAF",
        ["ruafGrenadier"] = "RUAF GRENADIER|RUAF",
        ["ruafMarksman"] = "RUAF MARKSMAN|RUAF",
        ["ruafMachinegunner"] = "RUAF MACHINEGUNNER|RUAF",
        ["remnantRifleman"] = "REMNANT RIFLEMAN|RUAF",
        ["remnantRiflemanSenior"] = "REMNANT SENIOR RIFLEMAN|RUAF",
        ["remnantAutorifleman"] = "REMNANT AUTORIFLEMAN|RUAF",
        ["remnantGrenadier"] = "REMNANT GRENADIER|RUAF",
        ["remnantMarksman"] = "REMNANT MARKSMAN|RUAF",
        ["remnantMachinegunner"] = "REMNANT MACHINEGUNNER|RUAF",
        ["followeruntar"] = "UNTAR GUARD|UNTAR",
        ["bossuntarlead"] = "UNTAR SQUAD LEADER|UNTAR",
        ["followeruntarmarksman"] = "UNTAR MARKSMAN|UNTAR",
        ["bossuntarofficer"] = "UNTAR OFFICER|UNTAR",
        ["blackDivLead"] = "BLACK DIV LEAD|BLACKDIV",
        ["blackDivAssault"] = "BLACK DIV ASSAULT|BLACKDIV",
        ["blackDivBreacher"] = "BLACK DIV BREACHER|BLACKDIV",
        ["blackDivSupport"] = "BLACK DIV SUPPORT|BLACKDIV",
        ["ISBSpecialForces"] = "ISB SPECIAL FORCES|ISB",
        ["ISBTeamLeader"] = "ISB TEAM LEADER|ISB",
        ["ISBSecondLeader"] = "ISB SECOND LEADER|ISB",
        ["ISBFirefly"] = "ISB FIREFLY|ISB",
        ["ISBFireflyFollowerLoghan"] = "ISB FIREFLY LOGHAN|ISB",
        ["ISBFireflyFollowerVipper"] = "ISB FIREFLY VIPPER|ISB",
        ["infectedScreamer"] = "INFECTED SCREAMER|INFECTED",
        ["blackDivision"] = "BLACK DIVISION|BLACKDIV",
        ["bossBullyBlackDiv"] = "RESHALA BLACK DIV|BOSS",
        ["followerBullyBlackDiv"] = "RESHALA BLACK DIV GUARD|FOLLOWER",
        ["pmcBotBlackDivSeason"] = "BLACK DIV RAIDER|BLACKDIV",
        ["pmcBotBlackDiv"] = "BLACK DIV RAIDER|BLACKDIV",
        ["vsRF"] = "VSRF|RUAF",
        ["vsRFSniper"] = "VSRF SNIPER|RUAF",
        ["vsRFFight"] = "VSRF|RUAF",
        ["sentry"] = "SENTRY|SPECIAL",
        ["civilian"] = "CIVILIAN|SPECIAL",
        ["exUsecFree"] = "ROGUE|FOLLOWER",
        ["assaultTutorial"] = "SCAV|SCAV",
        ["bossWedge"] = "WEDGE|BOSS",
        ["bossWedgeLab"] = "WEDGE|BOSS",
        ["followerWedgeLab"] = "WEDGE GUARD|FOLLOWER",
        ["bossScourgeEventLab"] = "SCOURGE|BOSS",
        ["followerScourgeEventLab"] = "SCOURGE GUARD|FOLLOWER"
    };
}
