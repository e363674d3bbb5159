/*
 * Drives the SAIN presets page through bUnit the way an admin would: open a preset from the list,
 * switch tabs, pick a bot type, difficulty or personality, change a field, then press Save and
 * read the JSON file written to the test context's custom folder. The helpers find list items,
 * tabs, buttons and field editors by their visible text or field name, and each throws from First
 * when nothing matches. Each test builds its own context, so presets written by one test never
 * reach another.
 */
using AngleSharp.Dom;
using Bunit;
using MudBlazor;
using SAIN.Preset.Shared.Enums;
using SAIN.Preset.Shared.Personalities.BasePersonality;
using SAINServerMod.Web.Components;
using SAINServerMod.Web.Pages;
using Xunit;

namespace SAINServerModWeb.Tests;

/// <summary>The jobs of /sain/presets, each through the page as an admin uses it.</summary>
public class PresetsPageTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh temporary mod folder,
    /// which DisposeAsync removes again.
    /// </summary>
    private readonly SainPagesContext _ctx = new();

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync() => await _ctx.DisposeAsync();

    private IRenderedComponent<SainPresetsPage> Page() => _ctx.Render<SainPresetsPage>();

    /// <summary>
    /// Matches a list item by the trimmed text of its preset name paragraph; First throws if no
    /// item has that name.
    /// </summary>
    private static IElement Item(IRenderedComponent<SainPresetsPage> page, string name) =>
        page.FindAll(".mud-list-item").First(i => i.QuerySelector(".sain-preset-item p")?.TextContent.Trim() == name);

    private static void Open(IRenderedComponent<SainPresetsPage> page, string name) => Item(page, name).Click();

    private static void Tab(IRenderedComponent<SainPresetsPage> page, string text) =>
        page.FindAll(".mud-tab").First(t => t.TextContent.Trim() == text).Click();

    /// <summary>
    /// Matches by prefix with ordinal comparison and clicks the first such button in markup order,
    /// so "Save" hits any button whose text starts with it.
    /// </summary>
    private static void Button(IRenderedComponent<SainPresetsPage> page, string text) =>
        page.FindAll("button").First(b => b.TextContent.Trim().StartsWith(text, StringComparison.Ordinal)).Click();

    /// <summary>
    /// Selects the editor by the name in its field metadata.
    /// </summary>
    private static IRenderedComponent<SainFieldEditor> Field(IRenderedComponent<SainPresetsPage> page, string name) =>
        page.FindComponents<SainFieldEditor>().First(f => f.Instance.Value.Meta.Name == name);

    private static void SetNumber(IRenderedComponent<SainPresetsPage> page, string name, double value)
    {
        var field = Field(page, name).FindComponent<MudNumericField<double>>();
        // Raises ValueChanged through the renderer's dispatcher and blocks until it finishes, so
        // the page's handler runs as if the admin had typed the number.
        page.InvokeAsync(() => field.Instance.ValueChanged.InvokeAsync(value)).Wait();
    }

    private static void Pick<T>(IRenderedComponent<SainPresetsPage> page, string label, T value)
    {
        // Selects by the select's Label, then sets its value the same way SetNumber does.
        var select = page.FindComponents<MudSelect<T>>().First(s => s.Instance.Label == label);
        page.InvokeAsync(() => select.Instance.ValueChanged.InvokeAsync(value)).Wait();
    }

    private static void Save(IRenderedComponent<SainPresetsPage> page) => Button(page, "Save");

    [Fact]
    public void Lists_the_default_presets_and_the_custom_ones()
    {
        _ctx.WriteCustom("Mine", "Easy");

        var names = Page().FindAll(".sain-preset-item p").Select(e => e.TextContent.Trim()).ToList();

        Assert.Equal(["Default", "Easy", "Hard", "Mine"], names);
    }

    [Fact]
    public void An_edited_bot_field_is_saved_to_a_custom_preset_file()
    {
        var page = Page();
        Open(page, "Default");
        Pick(page, "Bot type", ESainWildSpawnType.pmcUSEC);
        Pick(page, "Difficulty", ESainBotDifficulty.impossible);
        SetNumber(page, "Visible Distance", 300);
        Save(page);

        // Editing a shipped default preset does not write over it: the save lands in a custom file
        // named "Default [Modified]", and the page then shows that name.
        var saved = _ctx.ReadCustom("Default [Modified]");
        Assert.Equal(300f, saved.BotSettings[ESainWildSpawnType.pmcUSEC].Settings[ESainBotDifficulty.impossible].Vision.VisibleDistance);
        // The hard difficulty of the same bot type keeps its shipped 150, so only the picked
        // difficulty changed.
        Assert.Equal(150f, saved.BotSettings[ESainWildSpawnType.pmcUSEC].Settings[ESainBotDifficulty.hard].Vision.VisibleDistance);
        Assert.Contains("Default [Modified]", page.Markup);
    }

    [Fact]
    public void A_personality_edit_is_saved()
    {
        _ctx.WriteCustom("Mine", "Default");
        var page = Page();
        Open(page, "Mine");
        Tab(page, "Personalities");
        Pick(page, "Personality", EPersonality.Chad);
        Field(page, "Can Rush Enemies").Find("input").Change(true);
        Save(page);

        Assert.True(_ctx.ReadCustom("Mine").Personalities[EPersonality.Chad].CanRushEnemies);
        // Normal stays false, which shows that the checkbox changed only the picked personality.
        Assert.False(_ctx.ReadCustom("Mine").Personalities[EPersonality.Normal].CanRushEnemies);
    }

    [Fact]
    public void A_gear_stealth_edit_is_saved()
    {
        _ctx.WriteCustom("Mine", "Default");
        var page = Page();
        Open(page, "Mine");
        Tab(page, "Gear stealth");
        SetNumber(page, "Helmet", 0.4);
        Save(page);

        // The Helmet key of the gear stealth dictionary holds the number as a float, so 0.4
        // becomes 0.4f.
        Assert.Equal(0.4f, _ctx.ReadCustom("Mine").GearStealthValues["Helmet"]);
    }

    [Fact]
    public void Settings_are_copied_to_every_difficulty_and_then_to_every_bot_type()
    {
        _ctx.WriteCustom("Mine", "Default");
        var page = Page();
        Open(page, "Mine");
        SetNumber(page, "Visible Distance", 321);
        // The asserts show that the edit starts on pmcBEAR at hard: the first button spreads 321
        // to every pmcBEAR difficulty, and the second spreads only the hard settings to every bot
        // type, so assault at easy keeps 150.
        Button(page, "Every difficulty");
        Button(page, "Every bot type");
        Save(page);

        var saved = _ctx.ReadCustom("Mine");
        Assert.All(saved.BotSettings[ESainWildSpawnType.pmcBEAR].Settings.Values, s => Assert.Equal(321f, s.Vision.VisibleDistance));
        Assert.All(saved.BotSettings.Values, g => Assert.Equal(321f, g.Settings[ESainBotDifficulty.hard].Vision.VisibleDistance));
        Assert.Equal(150f, saved.BotSettings[ESainWildSpawnType.assault].Settings[ESainBotDifficulty.easy].Vision.VisibleDistance);
    }

    [Fact]
    public void A_changed_name_renames_the_preset_file()
    {
        _ctx.WriteCustom("Mine", "Easy");
        var page = Page();
        Open(page, "Mine");
        Tab(page, "Preset");
        Field(page, "Name").Find("input").Change("Renamed");
        Save(page);

        // Saving under a new name leaves no file under the old one.
        Assert.False(File.Exists(_ctx.CustomFile("Mine")));
        Assert.Equal("Renamed", _ctx.ReadCustom("Renamed").Info.Name);
    }

    [Fact]
    public void A_new_preset_is_created_from_its_base()
    {
        var page = Page();
        page.Find(".sain-new-preset input").Change("Fresh");
        Pick(page, "Based on", "Hard");
        Button(page, "Create");

        // 1.5 is the assault difficulty modifier that the Hard base carries, which shows the new
        // preset was copied from it; the page then opens the new preset for editing.
        Assert.Equal(1.5f, _ctx.ReadCustom("Fresh").BotSettings[ESainWildSpawnType.assault].DifficultyModifier);
        Assert.Contains("Editing Fresh", page.Markup);
    }

    [Fact]
    public void A_preset_is_duplicated_and_a_custom_one_deleted()
    {
        var page = Page();
        // The item's first button duplicates the preset into a custom file whose name has a Copy
        // suffix.
        Item(page, "Easy").QuerySelector("button")!.Click();
        Assert.Equal("Easy Copy", _ctx.ReadCustom("Easy Copy").Info.Name);

        // The item is looked up afresh before each click on its second button, because the first
        // click re-renders the list; the asserts check the file and the entry only after both
        // clicks.
        Item(page, "Easy Copy").QuerySelectorAll("button")[1].Click();
        Item(page, "Easy Copy").QuerySelectorAll("button")[1].Click();

        Assert.False(File.Exists(_ctx.CustomFile("Easy Copy")));
        Assert.DoesNotContain("Easy Copy", page.Markup);
    }

    [Fact]
    public void Search_finds_a_field_by_its_name()
    {
        var page = Page();
        Open(page, "Default");
        // The query is lower case and has no space, yet it must still match "Hearing Multiplier".
        page.Find(".sain-editor-search input").Input("hearingmult");

        // Retried until it passes, because the filtered editor may render after the input event;
        // the only hit must sit under a category whose heading mentions Hearing.
        page.WaitForAssertion(() =>
        {
            var hits = page.FindComponent<SainSectionEditor>().FindComponents<SainFieldEditor>().Select(f => f.Instance.Value.Meta.Name).ToList();
            Assert.Equal(["Hearing Multiplier"], hits);
            Assert.Contains("Hearing", page.Find(".sain-editor-content .sain-category").TextContent);
        });
    }

    [Fact]
    public void A_value_outside_its_range_is_clamped()
    {
        var page = Page();
        Open(page, "Default");
        // 99 lies above the field's range, and the stored value becomes 5, the upper bound the
        // assert expects.
        SetNumber(page, "Difficulty Modifier", 99);

        Assert.Equal(5f, Field(page, "Difficulty Modifier").Instance.Value.Get());
    }
}
