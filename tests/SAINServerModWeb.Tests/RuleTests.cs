/*
 * Unit checks on the plain rules behind the SAIN pages: how a field's CLR type maps to an editor
 * kind, how the version compatibility table is read from release notes and removed from them, and
 * how platform ranges and release tags are matched and parsed.
 */
using SAIN.Preset.Shared.Enums;
using SAIN.Preset.Shared.Personalities.BasePersonality;
using SAIN.Preset.Shared.Preset;
using SAINServerMod.Web.Reflection;
using SAINServerMod.Web.Updates;
using Xunit;

namespace SAINServerModWeb.Tests;

public class RuleTests
{
    [Theory]
    [InlineData(typeof(bool), SainFieldKind.Bool)]
    [InlineData(typeof(int), SainFieldKind.Int)]
    [InlineData(typeof(float), SainFieldKind.Float)]
    [InlineData(typeof(string), SainFieldKind.String)]
    [InlineData(typeof(EPersonality), SainFieldKind.Enum)]
    [InlineData(typeof(SAINPresetDefinition), SainFieldKind.Nested)]
    [InlineData(typeof(Dictionary<string, float>), SainFieldKind.Dictionary)]
    [InlineData(typeof(List<EPersonality>), SainFieldKind.List)]
    public void Classify_gives_each_field_type_its_kind(Type type, SainFieldKind kind)
    {
        // Nested covers a class such as the preset definition, and a dictionary or list is its own
        // kind even when its elements are simple.
        Assert.Equal(kind, SainValue.Classify(type));
    }

    /// <summary>
    /// Release notes with a compatibility table under its own heading, set between ordinary text
    /// that must survive stripping.
    /// </summary>
    private const string Body = """
        ## Fixes
        - Bots no longer freeze.

        ## Version compatibility
        | Platform | Version |
        |---|:---:|
        | ALDEREL | ~5.0.0 |
        | Client | 0.16.x |

        Thanks to everyone who tested.
        """;

    [Fact]
    public void Directives_are_read_from_the_compatibility_table_and_stripped_from_the_notes()
    {
        var tags = ReleaseDirectives.ParseCompatibility(Body);

        // Each tag keeps the row's platform and range joined by a space, then each part alone, in
        // table order; the alignment row with colons yields no tag.
        Assert.Equal(
            [new CompatibilityTag("ALDEREL ~5.0.0", "ALDEREL", "~5.0.0"), new CompatibilityTag("Client 0.16.x", "Client", "0.16.x")],
            tags);
        var notes = ReleaseDirectives.Strip(Body);
        Assert.DoesNotContain("compatibility", notes, StringComparison.OrdinalIgnoreCase);
        Assert.DoesNotContain("|", notes);
        Assert.Contains("- Bots no longer freeze.", notes);
        Assert.Contains("Thanks to everyone who tested.", notes);
        // A table under any other heading yields no tags, and null notes give an empty list rather
        // than throwing.
        Assert.Empty(ReleaseDirectives.ParseCompatibility("## Fixes\n| a | b |\n|---|---|\n| c | d |"));
        Assert.Empty(ReleaseDirectives.ParseCompatibility(null));
    }

    [Fact]
    public void Compatibility_rows_match_the_running_platform_by_name_and_range()
    {
        var running = GitHubReleaseService.RunningPlatformVersion;
        // The platform name matches regardless of case, and a tilde range on the running version
        // includes it; another platform, a range above the running version, or text that is not a
        // range all fail.
        Assert.True(GitHubReleaseService.MatchesRunningPlatform(new("", "alderel", $"~{running}")));
        Assert.False(GitHubReleaseService.MatchesRunningPlatform(new("", "Client", $"~{running}")));
        Assert.False(GitHubReleaseService.MatchesRunningPlatform(new("", "ALDEREL", $">{running}")));
        Assert.False(GitHubReleaseService.MatchesRunningPlatform(new("", "ALDEREL", "not a range")));
    }

    [Theory]
    [InlineData("v4.5.1", "4.5.0", 1)]
    public void Release_tags_compare_as_semantic_versions(string tag, string other, int sign)
    {
        // A leading v is accepted, so v4.5.1 parses and compares above 4.5.0 with sign 1.
        Assert.True(GitHubReleaseService.TryParseVersion(tag, out var version));
        Assert.Equal(sign, Math.Sign(version!.CompareTo(new SemanticVersioning.Version(other))));
    }

    [Theory]
    [InlineData("latest")]
    [InlineData(null)]
    public void A_tag_that_is_no_version_is_refused(string tag)
    {
        Assert.False(GitHubReleaseService.TryParseVersion(tag, out _));
    }
}
