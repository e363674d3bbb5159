/*
 * Drives the profiles page through its rendered edit form and through its edit model, then checks
 * the results in the saved profile file rather than in memory. Each test opens its own page on
 * alice's profile through ProfilesPage and disposes it at the end. The first test clicks tabs,
 * fields and buttons as a user would, while the others invoke the edit model or the component
 * callbacks directly.
 */
using System.Text.Json.Nodes;
using Bunit;
using CydeLia.Server.Web.Components.Profiles;
using CydeLia.Server.Web.Models.Profiles;

// Every test class starts a stand-in server, and ALDERELWeb keeps the accepted page assemblies in a static list:
// two servers mapped at once would both accept the same assembly.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CydeLia.Server.Web.Tests;

public class ProfilesPageTests
{
    /// <summary>
    /// Parses the file again on each call, so every read reflects the last save.
    /// </summary>
    private static JsonNode Pmc(ProfilesPage page) => JsonNode.Parse(page.ReadFile())!["characters"]!["pmc"]!;

    [Fact]
    public async Task TheEditFormKeepsLevelAndExperienceTogetherAndResuppliesATraderNow()
    {
        await using var page = await ProfilesPage.OpenAsync();
        await page.OpenDetailsAsync("alice");
        var details = page.Page.FindComponent<ProfileRecordDetails>();
        details.FindAll(".mud-tab").Single(tab => tab.TextContent.Contains("Edit profile")).Click();

        // Finds the input through the label with exactly this text and the id its for attribute
        // names, so renaming a label breaks the lookup.
        AngleSharp.Dom.IElement Field(string label) =>
            details.Find("#" + details.FindAll("label").Single(element => element.TextContent == label).GetAttribute("for"));
        Field("PMC level").Input("5");
        // Entering level 5 fills in the experience the form derives for it, 8500; in the other
        // direction, 3000 scav experience gives scav level 3.
        Assert.Equal("8500", Field("PMC experience").GetAttribute("value"));
        Field("Scav experience").Input("3000");
        Assert.Equal("3", Field("Scav level").GetAttribute("value"));
        // Taken before the click, so the resupply time written on save must fall between this
        // second and one minute later.
        var before = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        details.FindAll(".profiles-traders-table button").Single(button => button.TextContent.Contains("Now")).Click();
        // Run on the renderer's dispatcher because the save handler is asynchronous; the result is
        // awaited below by polling the message.
        await details.InvokeAsync(() => details.FindAll("button").Single(button => button.TextContent.Contains("Save edits")).Click());

        page.Page.WaitForAssertion(() => Assert.Equal("Changes to alice saved", page.LastMessage));
        var pmc = Pmc(page);
        Assert.Equal((5, 8500), ((int)pmc["Info"]!["Level"]!, (int)pmc["Info"]!["Experience"]!));
        Assert.Equal(3, (int)JsonNode.Parse(page.ReadFile())!["characters"]!["scav"]!["Info"]!["Level"]!);
        Assert.InRange((long)pmc["TradersInfo"]!["64b0a4f3c5d2e1a9b8c7d902"]!["nextResupply"]!, before, before + 60);
    }

    [Fact]
    public async Task AQueuedQuestCanBeReadyAtOnceAndAnUnqueuedUnknownQuestIsIgnored()
    {
        await using var page = await ProfilesPage.OpenAsync();
        var edit = (await page.OpenDetailsAsync("alice")).EditModel.Clone();

        edit.Quests.Add(new ProfileQuestEditModel { Id = "64b0a4f3c5d2e1a9b8c7d803", IsNew = true, PendingAction = ProfileQuestEditAction.AvailableForFinish });
        edit.Quests.Add(new ProfileQuestEditModel { Id = "64b0a4f3c5d2e1a9b8c7d804", PendingAction = ProfileQuestEditAction.Restart });
        await page.SaveEditsAsync(edit);

        // Three entries: the quests already in the file plus 803, and none for 804, which was
        // neither new nor already present.
        var quests = Pmc(page)["Quests"]!.AsArray().ToDictionary(quest => (string)quest!["qid"]!, quest => quest!);
        Assert.Equal(3, quests.Count);
        Assert.Equal("AvailableForFinish", (string?)quests["64b0a4f3c5d2e1a9b8c7d803"]["status"]);
        Assert.NotNull(quests["64b0a4f3c5d2e1a9b8c7d803"]["statusTimers"]!["Started"]);
    }

    [Fact]
    public async Task ANewProfileNeedsAFreshUsername()
    {
        await using var page = await ProfilesPage.OpenAsync();
        var create = page.Page.FindComponent<ProfileCreatePanel>();

        foreach (var (username, message) in new[] { ("  ", "A username is required"), ("ALICE", "That username is already taken") })
        {
            // Whitespace counts as no username, and ALICE is refused because it matches the
            // existing alice regardless of case.
            await page.Page.InvokeAsync(() => create.Instance.UsernameChanged.InvokeAsync(username));
            await page.Page.InvokeAsync(() => create.Instance.OnCreate.InvokeAsync());
            Assert.Equal(message, page.LastMessage);
        }

        // Neither refusal created a profile or a file.
        Assert.Single(page.Profiles);
        Assert.Single(Directory.GetFiles(page.ProfilesDirectory));
    }
}
