/*
 * Exercises profile management against alice's seeded profile: listing, creating, viewing and
 * deleting profiles, writing edits, clearing messages, saving and reloading files, granting
 * prestige and refusing invalid edits. Each test opens a fresh ProfilesPage and acts through
 * component callbacks or SaveEditsAsync. It then checks both the status text in LastMessage and
 * the JSON written to the profile file. Edits are made on a Clone of the loaded EditModel.
 */
using System.Text.Json.Nodes;
using Bunit;
using CydeLia.Server.Core.Helpers.Profile;
using CydeLia.Server.Core.Models.Enums;
using CydeLia.Server.Web.Components.Profiles;
using CydeLia.Server.Web.Models.Profiles;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace CydeLia.Server.Web.Tests;

public class ProfilesTests
{
    /// <summary>
    /// Ids of quests and a trader in the seeded alice profile, used to find their entries in the
    /// saved JSON.
    /// </summary>
    private const string DebutQuest = "64b0a4f3c5d2e1a9b8c7d801";
    private const string FailedQuest = "64b0a4f3c5d2e1a9b8c7d802";
    private const string MedicTrader = "64b0a4f3c5d2e1a9b8c7d902";

    private static JsonNode Pmc(ProfilesPage page) => JsonNode.Parse(page.ReadFile())!["characters"]!["pmc"]!;

    [Fact]
    public async Task ListsCreatesShowsAndDeletesProfiles()
    {
        await using var page = await ProfilesPage.OpenAsync();
        Assert.Equal(["alice"], page.Profiles.Select(profile => profile.Username));

        var create = page.Page.FindComponent<ProfileCreatePanel>();
        await page.Page.InvokeAsync(() => create.Instance.UsernameChanged.InvokeAsync("bob"));
        await page.Page.InvokeAsync(() => create.Instance.OnCreate.InvokeAsync());
        // A newly created profile starts wiped, and its file is written at once with the username
        // in it.
        var bob = page.Profile("bob");
        Assert.True(bob.IsWiped);
        Assert.Contains("\"username\": \"bob\"", page.ReadFile(bob.Id));

        var details = await page.OpenDetailsAsync("alice");
        // The detail sections come in this fixed order, and Properties exposes JSON values by
        // their dotted path.
        Assert.Equal(["Account", "Character", "Hideout Timers", "Quests", "Skills"], details.DetailSections.Select(section => section.Title));
        Assert.Contains(details.Properties, property => property.Path == "characters.pmc.Info.Nickname" && property.Value == "Alice");
        Assert.Contains("\"username\": \"alice\"", details.PropertiesJson);

        await page.OpenDetailsAsync("bob");
        var selected = page.Page.FindComponent<ProfileSelectedPanel>();
        // Deleting stays disabled until the confirmation text equals the username exactly; a
        // longer text such as bobby is not enough.
        await page.Page.InvokeAsync(() => selected.Instance.DeleteConfirmationChanged.InvokeAsync("bobby"));
        Assert.False(selected.Instance.CanDelete);
        await page.Page.InvokeAsync(() => selected.Instance.DeleteConfirmationChanged.InvokeAsync("bob"));
        Assert.True(selected.Instance.CanDelete);
        await page.Page.InvokeAsync(() => selected.Instance.OnDelete.InvokeAsync());
        Assert.Equal(["alice"], page.Profiles.Select(profile => profile.Username));
        // Deleting removes the profile both from the list and from disk, where its file is named
        // by its id plus .json.
        Assert.False(File.Exists(Path.Combine(page.ProfilesDirectory, bob.Id + ".json")));
    }

    [Fact]
    public async Task EditsAreWrittenToTheProfileFile()
    {
        await using var page = await ProfilesPage.OpenAsync();
        var edit = (await page.OpenDetailsAsync("alice")).EditModel.Clone();
        // Experience is taken from ProfileHelper so that it matches the level; a mismatched pair
        // is refused, as the invalid-edits test shows.
        var experience = page.ServerServices.GetRequiredService<ProfileHelper>();

        edit.Username = "alice2";
        edit.PmcNickname = "Alicia";
        edit.PmcLevel = 5;
        edit.PmcExperience = experience.GetExperience(5);
        edit.ScavLevel = 3;
        edit.ScavExperience = experience.GetExperience(3);
        var strength = edit.Skills.Single(skill => skill.Id == "Strength");
        // Level 3 with 20 progress inside the level is saved as a total Progress of 3 × 100 + 20 =
        // 320.
        strength.Level = 3;
        strength.ProgressInLevel = 20;
        // Completing construction clears the area's constructing flag in the saved hideout.
        edit.HideoutAreas.Single().CompleteConstruction = true;
        var missing = edit.MissingQuests.First();
        // A missing quest added as new with no pending action is saved with status Started.
        edit.Quests.Add(new ProfileQuestEditModel { Id = missing.Id, Label = missing.Label, IsNew = true });
        edit.Quests.Single(quest => quest.Id == DebutQuest).PendingAction = ProfileQuestEditAction.AvailableForFinish;
        // Restarting the failed quest sets it back to Started, empties its completed conditions
        // and drops its Fail timer.
        edit.Quests.Single(quest => quest.Id == FailedQuest).PendingAction = ProfileQuestEditAction.Restart;
        var medic = edit.Traders.Single();
        (medic.LoyaltyLevel, medic.Standing, medic.SalesSum, medic.Unlocked) = (3, 0.5, 20000, true);
        await page.SaveEditsAsync(edit);

        // The message names the profile by its new username.
        Assert.Equal("Changes to alice2 saved", page.LastMessage);
        var saved = JsonNode.Parse(page.ReadFile())!;
        var pmc = saved["characters"]!["pmc"]!;
        Assert.Equal("alice2", (string?)saved["info"]!["username"]);
        Assert.Equal("Alicia", (string?)pmc["Info"]!["Nickname"]);
        Assert.Equal(experience.GetExperience(5), (int)pmc["Info"]!["Experience"]!);
        Assert.Equal(3, (int)saved["characters"]!["scav"]!["Info"]!["Level"]!);
        Assert.Equal(320, (double)pmc["Skills"]!["Common"]!.AsArray().Single(skill => (string?)skill!["Id"] == "Strength")!["Progress"]!);
        Assert.False((bool)pmc["Hideout"]!["Areas"]![0]!["constructing"]!);
        var quests = pmc["Quests"]!.AsArray().ToDictionary(quest => (string)quest!["qid"]!, quest => quest!);
        Assert.Equal("AvailableForFinish", (string?)quests[DebutQuest]["status"]);
        Assert.Equal("Started", (string?)quests[FailedQuest]["status"]);
        Assert.Empty(quests[FailedQuest]["completedConditions"]!.AsArray());
        Assert.Null(quests[FailedQuest]["statusTimers"]!["Fail"]);
        Assert.Equal("Started", (string?)quests[missing.Id]["status"]);
        var trader = pmc["TradersInfo"]![MedicTrader]!;
        Assert.Equal(3, (int)trader["loyaltyLevel"]!);
        Assert.True((bool)trader["unlocked"]!);
    }

    [Fact]
    public async Task ClearsMessagesSavesAndReloadsProfiles()
    {
        await using var page = await ProfilesPage.OpenAsync();

        // Table callbacks are given the username. The first clear reports an id in parentheses,
        // and the second finds nothing left to clear.
        await page.Table(table => table.OnClearMessages, "alice");
        Assert.Equal("Messages of alice cleared (000000000000000000000001)", page.LastMessage);
        Assert.Empty(JsonNode.Parse(page.ReadFile())!["dialogues"]!.AsObject());
        await page.Table(table => table.OnClearMessages, "alice");
        Assert.Equal("alice has no messages to clear", page.LastMessage);

        // With the file deleted, saving one profile rewrites it from the profile held in memory;
        // Save all then does the same for the whole list.
        File.Delete(Path.Combine(page.ProfilesDirectory, ProfilesPage.AliceId + ".json"));
        await page.Table(table => table.OnSaveProfile, "alice");
        Assert.Contains("\"username\": \"alice\"", page.ReadFile());
        File.Delete(Path.Combine(page.ProfilesDirectory, ProfilesPage.AliceId + ".json"));
        await page.Page.InvokeAsync(() => page.Page.FindComponent<ProfileTable>().Instance.OnSaveAll.InvokeAsync());
        Assert.Equal("All profiles saved", page.LastMessage);

        // Changes the nickname only on disk, so the reload must replace the in-memory profile with
        // the file's content.
        File.WriteAllText(Path.Combine(page.ProfilesDirectory, ProfilesPage.AliceId + ".json"), page.ReadFile().Replace("\"Alice\"", "\"FromDisk\""));
        await page.Table(table => table.OnReloadProfile, "alice");
        Assert.Equal("FromDisk", page.Profile("alice").Nickname);
    }

    [Fact]
    public async Task GrantsPrestigeAtOnceOrWithAFullWipeOnlyUpwardsAndWithinTheTable()
    {
        await using var page = await ProfilesPage.OpenAsync();
        await page.OpenDetailsAsync("alice");

        // An immediate grant raises PrestigeLevel to 1 and adds one prestige entry and a single
        // achievement.
        await page.GrantPrestigeAsync(1, fullWipe: false);
        Assert.Equal("Prestige 1 granted", page.LastMessage);
        Assert.Equal(1, (int)Pmc(page)["Info"]!["PrestigeLevel"]!);
        Assert.Single(Pmc(page)["Prestige"]!.AsObject());
        Assert.Equal(["64b0a4f3c5d2e1a9b8c7d711"], Pmc(page)["Achievements"]!.AsObject().Select(achievement => achievement.Key));

        // Granting the current level again is refused. So is 4, which the test name places beyond
        // the prestige table, with the same message.
        await page.GrantPrestigeAsync(1, fullWipe: false);
        Assert.Equal("The prestige level must be above the current one", page.LastMessage);
        await page.GrantPrestigeAsync(4, fullWipe: false);
        Assert.Equal("The prestige level must be above the current one", page.LastMessage);

        // A full wipe to 3 stores the level as PendingPrestige and sets the account's wipe flag.
        // It also leaves three prestige entries and three achievements, but Info.PrestigeLevel
        // stays at 1.
        await page.GrantPrestigeAsync(3, fullWipe: true);
        var saved = JsonNode.Parse(page.ReadFile())!;
        Assert.Equal(3, (int)saved["alderel"]!["PendingPrestige"]!["PrestigeLevel"]!);
        Assert.True((bool)saved["info"]!["wipe"]!);
        Assert.Equal(3, Pmc(page)["Prestige"]!.AsObject().Count);
        Assert.Equal(3, Pmc(page)["Achievements"]!.AsObject().Count);
        Assert.Equal(1, (int)Pmc(page)["Info"]!["PrestigeLevel"]!);
    }

    [Fact]
    public async Task InvalidEditsAreRefusedAndNothingIsSaved()
    {
        await using var page = await ProfilesPage.OpenAsync();
        var details = await page.OpenDetailsAsync("alice");
        var before = page.ReadFile();

        // Clears the messages first so LastMessage comes from this save. Each change is made on a
        // fresh clone so earlier changes do not carry over, and the file text must be identical
        // afterwards.
        async Task Refused(Action<ProfileEditModel> change, string message)
        {
            page.ClearMessages();
            var edit = details.EditModel.Clone();
            change(edit);
            await page.SaveEditsAsync(edit);
            Assert.Equal(message, page.LastMessage);
            Assert.Equal(before, page.ReadFile());
        }

        await Refused(edit => edit.Username = " ", "A username is required");
        await Refused(edit => edit.PmcLevel = 99, "Character levels must be between 1 and 20");
        // Level and experience are checked as a pair: adding 5000 keeps the level but breaks the
        // match.
        await Refused(edit => edit.PmcExperience += 5000, "Experience does not match the level");
        await Refused(edit => edit.Skills[0].Level = 52, "Skill levels must be 0 to 51 with progress below 100");
        await Refused(edit => edit.HideoutAreas[0].Level = 9, "Hideout levels must be between 0 and the area's highest level");
        // Cloning an existing quest queues the same id twice.
        await Refused(edit => edit.Quests.Add(edit.Quests[0].Clone()), "Each quest can be queued once");
        await Refused(edit => edit.Traders[0].LoyaltyLevel = 0, "Trader loyalty must be between 1 and the trader's highest level");
        await Refused(edit => edit.Traders[0].SalesSum = -1, "Trader sales and resupply time cannot be negative");
    }
}
