/*
 * Builds a Blazor editor over the bundle's per-bot settings groups, with section chips, a bot
 * selector and a difficulty selector at the top. The selection state (_botType, _difficulty) is
 * turned into live references (_group, _settings, _difficultyModifier) by Select, which every
 * selection handler calls again. Those references are passed to SainFieldEditor and
 * SainSectionEditor, so the children receive the bundle's own objects. The two copy actions
 * overwrite other slots with JSON deep clones of the current settings, then raise OnChanged, which
 * the child editors also forward.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using SAIN.Preset.Shared.BotSettings.SAINSettings;
using SAIN.Preset.Shared.Enums;
using SAIN.Preset.Shared.Preset;
using SAINServerMod.Generators;
using SAINServerMod.Utils;
using SAINServerMod.Web.Reflection;

namespace SAINServerMod.Web.Components;

/// <summary>
/// Picks a SAIN bot type (optionally narrowed to one config section) and a difficulty,
/// then edits that bot's settings for the difficulty, plus its difficulty modifier.
/// <para>Editing is by reference straight into the bundle. The current settings can be
/// copied to every other difficulty of the bot, or to the same difficulty of every
/// other bot type.</para>
/// </summary>
public class BotSettingsEditor : ComponentBase
{
    /// <summary>
    /// A bot type to edit, and the section it is filed under in SAIN's config UI.
    /// </summary>
    private readonly record struct BotOption(ESainWildSpawnType Type, string Name, string Section);

    /// <summary>
    /// Read in OnInitialized to build the bot list, so it must be supplied before the first render;
    /// EditorRequired only gives a design-time warning, and a missing bundle fails on its first
    /// dereference.
    /// </summary>
    [Parameter, EditorRequired]
    public SAINPresetBundle Bundle { get; set; } = null!;

    /// <summary>
    /// Raised after each copy and passed down to both child editors, so the parent hears about
    /// every change made through this component.
    /// </summary>
    [Parameter]
    public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Sentinel chip value meaning "no filter"; it is always the first entry of _sectionNames and
    /// is also what a cleared chip selection maps back to.
    /// </summary>
    private const string AllSections = "All";

    /// <summary>
    /// Defaults to the enum's default value until OnInitialized picks the first listed bot.
    /// </summary>
    private ESainWildSpawnType _botType;

    /// <summary>
    /// Null when the bundle has no group for _botType; that hides the modifier and copy panel.
    /// </summary>
    private SAINSettingsGroupClass? _group;

    /// <summary>
    /// Null when the group is missing or has no entry for _difficulty; the render then shows the
    /// "No settings" caption instead of the section editor.
    /// </summary>
    private SAINSettingsClass? _settings;

    /// <summary>
    /// Wraps the group's DifficultyModifier field for SainFieldEditor; null whenever _group is
    /// null.
    /// </summary>
    private SainValue? _difficultyModifier;

    /// <summary>
    /// Starts on hard, so the first render shows each bot's hard settings.
    /// </summary>
    private ESainBotDifficulty _difficulty = ESainBotDifficulty.hard;

    [Inject]
    private PresetGenerationService PresetGeneration { get; set; } = null!;
    [Inject]
    private ISnackbar Snackbar { get; set; } = null!;

    /// <summary>
    /// All bundle bot types, sorted by section and then by name; built once and not changed
    /// afterwards.
    /// </summary>
    private List<BotOption> _allBots = new List<BotOption>();

    /// <summary>
    /// Either the very same list as _allBots (no filter) or a filtered copy; the bot selector lists
    /// only these.
    /// </summary>
    private List<BotOption> _filteredBots = new List<BotOption>();

    /// <summary>
    /// Chip labels: AllSections followed by the distinct sections of _allBots in alphabetical
    /// order.
    /// </summary>
    private List<string> _sectionNames = new List<string>();

    private string _sectionFilter = AllSections;

    /// <summary>
    /// The human-readable bot name ("Pmc", "Sptusec", ...).
    /// </summary>
    private string BotName => _group?.Name ?? _botType.ToString();

    /// <summary>
    /// Fixed list and order for the difficulty selector; a group may lack some of these keys, which
    /// leaves _settings null.
    /// </summary>
    private readonly ESainBotDifficulty[] _difficulties =
    [
        ESainBotDifficulty.easy,
        ESainBotDifficulty.normal,
        ESainBotDifficulty.hard,
        ESainBotDifficulty.impossible
    ];

    protected override void OnInitialized()
    {
        // Maps each known spawn type to its UI section, with a null section becoming "Other";
        // ToDictionary throws if AllBotTypes yields the same WildSpawnType twice.
        Dictionary<ESainWildSpawnType, string> sectionByType = PresetGeneration.AllBotTypes().ToDictionary(b => b.WildSpawnType, b => b.Section ?? "Other");


        // Only types present in the bundle become options. A bundle type that is unknown to
        // AllBotTypes is filed under "Other", and a group without a Name shows its enum name.
        _allBots = Bundle.BotSettings.Select(kv =>
        {
            var type = kv.Key;
            var name = kv.Value.Name ?? kv.Key.ToString();
            var section = sectionByType.TryGetValue(kv.Key, out var s) ? s : "Other";
            
            return new BotOption(type, name, section);
        }).OrderBy(b => b.Section).ThenBy(b => b.Name).ToList();

        // Example: sections "Bosses", "Other" and "Bosses" yield the chips ["All", "Bosses",
        // "Other"].
        _sectionNames = [AllSections];
        _sectionNames.AddRange(_allBots.Select(b => b.Section).Distinct().OrderBy(s => s));

        // Starts unfiltered, matching the initial _sectionFilter.
        _filteredBots = _allBots;
        // With an empty bundle, FirstOrDefault returns a default BotOption. Select then finds no
        // group and only the "No settings" caption renders.
        _botType = _allBots.FirstOrDefault().Type;
        // Must run before the first render so that _group and _settings are populated.
        Select();
    }

    /// <summary>
    /// Narrows the bot list to the chosen config section, or restores it for
    /// <see cref="AllSections"/>.
    /// </summary>
    private void ApplyFilter() =>
        _filteredBots = _sectionFilter == AllSections ? _allBots : _allBots.Where(b => b.Section == _sectionFilter).ToList();

    /// <summary>
    /// Handles the section chip change; a null or empty value, such as a chip being deselected,
    /// falls back to AllSections.
    /// </summary>
    private void OnSectionChanged(string? section)
    {
        _sectionFilter = string.IsNullOrEmpty(section) ? AllSections : section;
        ApplyFilter();

        // Keep the selected bot valid for the newly filtered list.
        if (_filteredBots.All(b => b.Type != _botType) && _filteredBots.Count > 0)
        {
            // The selection moves only if the current bot left the list. Example: Pmc is selected
            // under "All" and "Bosses" is chosen, so the first boss becomes selected. Choosing
            // "All" never moves it, and an empty filtered list keeps the old bot.
            _botType = _filteredBots[0].Type;
            Select();
        }
    }

    /// <summary>
    /// Points the selection at the bot type's settings group in the bundle, its settings
    /// for the chosen difficulty, and its difficulty modifier.
    /// </summary>
    private void Select()
    {
        // TryGetValue sets _group to null on a miss, which clears any stale group from the
        // previous selection.
        Bundle.BotSettings.TryGetValue(_botType, out _group);

        SAINSettingsClass? settings;
        // Resolves the settings object for the current difficulty, or null if either lookup fails.
        _settings = _group is not null && _group.Settings.TryGetValue(_difficulty, out settings) ? settings : null;

        if (_group is not null)
        {
            // GetField(string) finds only a public field named DifficultyModifier. SainMember
            // binds that field to this group instance, so the modifier editor works on the
            // selected bot's group.
            FieldInfo? field = typeof(SAINSettingsGroupClass).GetField("DifficultyModifier");
            _difficultyModifier = field is not null ? new SainMember(_group, field).ToValue() : null;
            return;
        }
        // Reached only when there is no group, so the modifier editor never points at a previous
        // bot.
        _difficultyModifier = null;
    }

    private void OnBotChanged(ESainWildSpawnType type)
    {
        // Changing bot keeps the current difficulty; Select re-resolves group, settings and
        // modifier together.
        _botType = type;
        Select();
    }

    private void OnDifficultyChanged(ESainBotDifficulty diff)
    {
        // Changing difficulty keeps the bot; only _settings actually differs after Select, but all
        // three references are rebuilt.
        _difficulty = diff;
        Select();
    }

    /// <summary>
    /// A deep copy of <paramref name="source"/>, so copied slots don't share an instance.
    /// </summary>
    private static SAINSettingsClass Clone(SAINSettingsClass source) =>
        SAINJsonUtil.Deserialize<SAINSettingsClass>(SAINJsonUtil.Serialize(source));

    /// <summary>
    /// Requires both a group and current settings, or it does nothing. Keys are snapshotted before
    /// the loop writes to the dictionary. Only difficulties the group already has are overwritten,
    /// and none is added. The current slot is skipped so _settings stays the instance being edited.
    /// Example: with easy, normal, hard and impossible present and hard selected, three independent
    /// clones are written.
    /// </summary>
    private async Task CopyToAllDifficulties()
    {
        if (_group is null || _settings is null)
        {
            return;
        }
        foreach (ESainBotDifficulty difficulty in _group.Settings.Keys.ToList())
        {
            if (difficulty != _difficulty)
            {
                _group.Settings[difficulty] = Clone(_settings);
            }
        }
        // The message is shown before OnChanged runs, and the component keeps showing the
        // unchanged source settings.
        Snackbar.Add($"Copied {BotName} · {_difficulty} to every difficulty of {BotName}.", Severity.Success);
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// Overwrites the current difficulty in every other group that already has that key, each with
    /// its own clone. _group needs no check because Select sets _settings only when a group exists.
    /// </summary>
    private async Task CopyToAllBots()
    {
        if (_settings is null)
        {
            return;
        }
        int count = 0;
        foreach (SAINSettingsGroupClass group in Bundle.BotSettings.Values)
        {
            // Example: 10 groups and the selected one is skipped, leaving 9. If 2 of those lack
            // "impossible", copying "impossible" overwrites 7 and the message reports 7.
            if (group != _group && group.Settings.ContainsKey(_difficulty))
            {
                group.Settings[_difficulty] = Clone(_settings);
                count++;
            }
        }
        Snackbar.Add($"Copied {BotName} · {_difficulty} to {count} other bot type(s).", Severity.Success);
        await OnChanged.InvokeAsync();
    }

    /// <summary>
    /// Renders the section chips, the bot and difficulty selector row, the group panel (modifier
    /// editor and copy buttons), and then either the section editor or a caption. The sequence
    /// numbers are fixed per source position so the renderer can diff these frames across renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudChipSet<string>>(0);
        // Two-way binding: the chip set shows _sectionFilter and reports changes through
        // OnSectionChanged.
        __builder.AddComponentParameter(1, "SelectedValue", _sectionFilter);
        __builder.AddComponentParameter(2, "SelectedValueChanged", EventCallback.Factory.Create<string>(this, OnSectionChanged));
        __builder.AddComponentParameter(3, "SelectionMode", SelectionMode.SingleSelection);
        __builder.AddComponentParameter(4, "Variant", Variant.Text);
        __builder.AddComponentParameter(5, "Color", Color.Primary);
        __builder.AddComponentParameter(6, "Class", "sain-section-chips mb-2");
        __builder.AddAttribute(7, "ChildContent", (RenderFragment)(__builder2 =>
        {
            foreach (string item in _sectionNames)
            {
                __builder2.OpenComponent<MudChip<string>>(8);
                // Each chip's value is the section name itself, so the "All" chip hands back
                // AllSections.
                __builder2.AddComponentParameter(9, "Value", item);
                __builder2.AddComponentParameter(10, "Text", item);
                __builder2.CloseComponent();
            }
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(11, "\r\n\r\n");
        __builder.OpenComponent<MudStack>(12);
        __builder.AddComponentParameter(13, "Row", true);
        __builder.AddComponentParameter(14, "Spacing", 3);
        __builder.AddComponentParameter(15, "AlignItems", (AlignItems?)AlignItems.Center);
        __builder.AddComponentParameter(16, "Wrap", (Wrap?)Wrap.Wrap);
        __builder.AddComponentParameter(17, "Class", "mb-3");
        __builder.AddAttribute(18, "ChildContent", (RenderFragment)(__builder2 =>
        {
            // Lists only the filtered bots, while Value stays bound to _botType and changes go
            // through OnBotChanged.
            __builder2.OpenComponent<MudSelect<ESainWildSpawnType>>(19);
            __builder2.AddComponentParameter(20, "Value", _botType);
            __builder2.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<ESainWildSpawnType>(this, OnBotChanged));
            __builder2.AddComponentParameter(22, "Label", "Bot type");
            __builder2.AddComponentParameter(23, "Variant", Variant.Outlined);
            __builder2.AddComponentParameter(24, "Margin", Margin.Dense);
            __builder2.AddComponentParameter(25, "Dense", true);
            __builder2.AddComponentParameter(26, "Style", "min-width:260px;");
            __builder2.AddAttribute(27, "ChildContent", (RenderFragment)(__builder3 =>
            {
                foreach (BotOption bot in _filteredBots)
                {
                    __builder3.OpenComponent<MudSelectItem<ESainWildSpawnType>>(28);
                    __builder3.AddComponentParameter(29, "Value", bot.Type);
                    __builder3.AddAttribute(30, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        __builder4.AddContent(31, bot.Name);
                    }));
                    __builder3.CloseComponent();
                }
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(32, "\r\n\r\n    ");
            // The difficulty selector offers all four difficulties, even ones the current group
            // has no settings for.
            __builder2.OpenComponent<MudSelect<ESainBotDifficulty>>(33);
            __builder2.AddComponentParameter(34, "Value", _difficulty);
            __builder2.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<ESainBotDifficulty>(this, OnDifficultyChanged));
            __builder2.AddComponentParameter(36, "Label", "Difficulty");
            __builder2.AddComponentParameter(37, "Variant", Variant.Outlined);
            __builder2.AddComponentParameter(38, "Margin", Margin.Dense);
            __builder2.AddComponentParameter(39, "Dense", true);
            __builder2.AddComponentParameter(40, "Style", "min-width:160px;");
            __builder2.AddAttribute(41, "ChildContent", (RenderFragment)(__builder3 =>
            {
                foreach (ESainBotDifficulty diff in _difficulties)
                {
                    __builder3.OpenComponent<MudSelectItem<ESainBotDifficulty>>(42);
                    __builder3.AddComponentParameter(43, "Value", diff);
                    __builder3.AddAttribute(44, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        __builder4.AddContent(45, diff);
                    }));
                    __builder3.CloseComponent();
                }
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        // The panel needs only a group, so the modifier editor and copy buttons still show when
        // the chosen difficulty has no settings; the copy handlers then return early.
        if (_group != null)
        {
            __builder.OpenComponent<MudPaper>(46);
            __builder.AddComponentParameter(47, "Elevation", 0);
            __builder.AddComponentParameter(48, "Class", "alderel-panel pa-3 mb-3");
            __builder.AddAttribute(49, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<SainFieldEditor>(50);
                __builder2.AddComponentParameter(51, "Value", _difficultyModifier);
                // Wraps this component's OnChanged so modifier edits notify the parent directly.
                __builder2.AddComponentParameter(52, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(53, "\r\n\r\n        ");
                __builder2.OpenComponent<MudDivider>(54);
                __builder2.AddComponentParameter(55, "Class", "my-3");
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(56, "\r\n\r\n        ");
                __builder2.OpenComponent<MudText>(57);
                __builder2.AddComponentParameter(58, "Typo", Typo.subtitle2);
                __builder2.AddComponentParameter(59, "Class", "mb-1");
                __builder2.AddAttribute(60, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.AddContent(61, "Copy ");
                    __builder3.OpenElement(62, "b");
                    // BotName prefers the group's Name and falls back to the enum name.
                    __builder3.AddContent(63, BotName);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(64, " · ");
                    __builder3.OpenElement(65, "b");
                    __builder3.AddContent(66, _difficulty);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(67, " settings to…");
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(68, "\r\n        ");
                __builder2.OpenComponent<MudText>(69);
                __builder2.AddComponentParameter(70, "Typo", Typo.caption);
                __builder2.AddComponentParameter(71, "Class", "alderel-muted mb-2");
                __builder2.AddAttribute(72, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.AddMarkupContent(73, "\r\n            Overwrites the target slots with the values shown below. Personalities and gear stealth are not affected.\r\n        ");
                }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(74, "\r\n        ");
                __builder2.OpenComponent<MudStack>(75);
                __builder2.AddComponentParameter(76, "Row", true);
                __builder2.AddComponentParameter(77, "Spacing", 3);
                __builder2.AddComponentParameter(78, "Wrap", (Wrap?)Wrap.Wrap);
                __builder2.AddAttribute(79, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<MudButton>(80);
                    __builder3.AddComponentParameter(81, "Size", Size.Small);
                    __builder3.AddComponentParameter(82, "Variant", Variant.Outlined);
                    __builder3.AddComponentParameter(83, "Color", Color.Primary);
                    __builder3.AddComponentParameter(84, "StartIcon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M16 1H4c-1.1 0-2 .9-2 2v14h2V3h12V1zm3 4H8c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h11c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm0 16H8V7h11v14z\"/>");
                    // The button awaits the async copy handler; a Blazor EventCallback re-renders
                    // this component after the task completes.
                    __builder3.AddComponentParameter(85, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyToAllDifficulties));
                    __builder3.AddAttribute(86, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        __builder4.AddMarkupContent(87, "\r\n                Every difficulty of ");
                        __builder4.AddContent(88, BotName);
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(89, "\r\n            ");
                    __builder3.OpenComponent<MudButton>(90);
                    __builder3.AddComponentParameter(91, "Size", Size.Small);
                    __builder3.AddComponentParameter(92, "Variant", Variant.Outlined);
                    __builder3.AddComponentParameter(93, "Color", Color.Primary);
                    __builder3.AddComponentParameter(94, "StartIcon", "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M18,2H9C7.9,2,7,2.9,7,4v12c0,1.1,0.9,2,2,2h9c1.1,0,2-0.9,2-2V4C20,2.9,19.1,2,18,2z M18,16H9V4h9V16z M3,15v-2h2v2H3z M3,9.5h2v2H3V9.5z M10,20h2v2h-2V20z M3,18.5v-2h2v2H3z M5,22c-1.1,0-2-0.9-2-2h2V22z M8.5,22h-2v-2h2V22z M13.5,22L13.5,22l0-2h2 v0C15.5,21.1,14.6,22,13.5,22z M5,6L5,6l0,2H3v0C3,6.9,3.9,6,5,6z\"/>");
                    __builder3.AddComponentParameter(95, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CopyToAllBots));
                    __builder3.AddAttribute(96, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        __builder4.AddMarkupContent(97, "\r\n                Every bot type (");
                        __builder4.AddContent(98, _difficulty);
                        __builder4.AddMarkupContent(99, ")\r\n            ");
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
        // The section editor gets the live settings object for the chosen bot and difficulty. The
        // return keeps the "No settings" caption from also rendering.
        if (_settings != null)
        {
            __builder.OpenComponent<SainSectionEditor>(100);
            __builder.AddComponentParameter(101, "Target", _settings);
            __builder.AddComponentParameter(102, "OnChanged", EventCallback.Factory.Create(this, OnChanged));
            __builder.CloseComponent();
            return;
        }
        // Shown when the bundle has no group for the bot or the group lacks the chosen difficulty.
        __builder.OpenComponent<MudText>(103);
        __builder.AddComponentParameter(104, "Typo", Typo.caption);
        __builder.AddComponentParameter(105, "Class", "alderel-muted");
        __builder.AddAttribute(106, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.AddContent(107, "No settings for this bot/difficulty combination.");
        }));
        __builder.CloseComponent();
    }
}
