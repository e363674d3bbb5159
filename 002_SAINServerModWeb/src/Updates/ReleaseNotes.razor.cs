using Microsoft.AspNetCore.Components;
using System.Text.RegularExpressions;

namespace SAINServerMod.Web.Updates;

/// <summary>
/// Renders the GitHub-flavoured markdown that ships in a release's body as proper HTML rather than
/// streaming it verbatim.
/// <para>
/// This component is a deliberate subset, not a markdown engine - headings render in bold, dash bullets
/// as a list, runs of plain lines as wrapped paragraphs, and `[text](url)`, bare `@user` and bare URLs
/// as links. Text is handed to the render tree as plain content, never as markup.
/// </para>
/// </summary>
public partial class ReleaseNotes : ComponentBase
{
    /// <summary>
    /// The release body to render - the API's <c>body</c>, verbatim markdown.
    /// </summary>
    [Parameter]
    public string Body { get; set; }

    /// <summary>
    /// Cap on rendered blocks.
    /// </summary>
    [Parameter]
    public int MaxBlocks { get; set; } = 12;

    /// <summary>
    /// Finds the inline things worth linking: explicit <c>[text](target)</c>, a bare URL, or a lone
    /// <c>@username</c>.
    /// <para>
    /// A matched target only becomes a link when <see cref="IsSafeUrl"/> accepts it.
    /// </para>
    /// </summary>
    private static readonly Regex InlinePattern = new(
        @"\[(?<label>[^\]]+)\]\((?<target>[^\s)]+)\)" +
        @"|(?<url>https?://[^\s<>]+)" +
        @"|(?<!\w)@(?<user>[A-Za-z0-9](?:[A-Za-z0-9-]{0,37}[A-Za-z0-9])?)",
        RegexOptions.Compiled);

    private static readonly Regex PullRequestPattern = new(
        @"^https?://github\.com/[^/]+/[^/]+/pull/(?<number>\d+)/?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex ComparePattern = new(
        @"^https?://github\.com/[^/]+/[^/]+/compare/(?<range>[^/?#]+)/?$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private List<Block> Blocks = new();

    protected override void OnParametersSet() => Blocks = Parse(ReleaseDirectives.Strip(Body), MaxBlocks);

    private RenderFragment RenderInline(string line) => builder =>
    {
        foreach (var segment in ParseInline(line))
        {
            if (segment.Href is null)
            {
                builder.AddContent(0, segment.Text);
                continue;
            }

            builder.OpenElement(0, "a");
            builder.AddAttribute(1, "href", segment.Href);
            builder.AddAttribute(2, "title", segment.Title);
            builder.AddAttribute(3, "target", "_blank");
            builder.AddAttribute(4, "rel", "noopener noreferrer");
            builder.AddContent(5, segment.Text);
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Produces the text and links of one rendered line, entirely as data: plain-text segments and link
    /// segments carrying their target as a string attribute.
    /// </summary>
    private static List<Segment> ParseInline(string line)
    {
        var segments = new List<Segment>();
        var index = 0;

        foreach (Match match in InlinePattern.Matches(line))
        {
            var linked = ToSegment(match);
            if (linked is null)
                continue;   // a blocked target keeps its source text: matched, and emitted below as text

            if (match.Index > index)
                segments.Add(new Segment(Clean(line[index..match.Index])));

            segments.Add(linked);
            index = match.Index + (match.Groups["url"].Success ? linked.Href!.Length : match.Length);
        }

        if (index < line.Length)
            segments.Add(new Segment(Clean(line[index..])));

        return segments;
    }

    private static Segment? ToSegment(Match match)
    {
        if (match.Groups["user"].Success)
        {
            var login = match.Groups["user"].Value;
            return new Segment("@" + login, $"https://github.com/{login}", $"https://github.com/{login}");
        }

        if (match.Groups["url"].Success)
        {
            var url = match.Groups["url"].Value.TrimEnd('.', ',', ';', ':', '!', '?', ')');
            if (!IsSafeUrl(url))
                return null;

            return new Segment(Shorten(url), url, url);
        }

        var target = match.Groups["target"].Value;
        return IsSafeUrl(target)
            ? new Segment(Clean(match.Groups["label"].Value), target, target)
            : null;
    }

    /// <summary>
    /// Only absolute http(s) targets get an <c>href</c>. Relative paths are out too.
    /// </summary>
    private static bool IsSafeUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Shortens GitHub's verbose links to the shape a reader expects. The link only ever replaces its own
    /// URL text, so the stored target is untouched.
    /// </summary>
    private static string Shorten(string url)
    {
        // github.com/user/repo/pull/24 -> "#24"
        var pull = PullRequestPattern.Match(url);
        if (pull.Success)
            return "#" + pull.Groups["number"].Value;

        // github.com/user/repo/compare/v4.5.0...node-registry -> "v4.5.0...node-registry"
        var compare = ComparePattern.Match(url);
        if (compare.Success)
            return compare.Groups["range"].Value;

        var shortUrl = new Uri(url).GetComponents(UriComponents.Host | UriComponents.Path | UriComponents.Query, UriFormat.Unescaped);
        if (shortUrl.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            shortUrl = shortUrl[4..];

        return shortUrl.Length <= 52 ? shortUrl : shortUrl[..49] + "...";
    }

    /// <summary>
    /// Groups the lines into blocks. Note what falls out with no special-casing: <c>---</c> satisfies none
    /// of the rules, so it becomes a paragraph of its own source text. It can never become a horizontal
    /// rule.
    /// </summary>
    private static List<Block> Parse(string body, int maxBlocks)
    {
        if (string.IsNullOrWhiteSpace(body))
            return new List<Block>();

        var blocks = new List<Block>();
        Block? current = null;

        foreach (var raw in body.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();

            if (line.Length == 0)
            {
                current = null;
                continue;
            }

            if (line.StartsWith('#'))
            {
                blocks.Add(new Block(IsHeading: true, IsList: false, [line.TrimStart('#').Trim()]));
                current = null;
            }
            else if (line.StartsWith("- ") || line.StartsWith("* ") || line.StartsWith("+ "))
            {
                if (current is not { IsList: true })
                {
                    current = new Block(IsHeading: false, IsList: true, []);
                    blocks.Add(current);
                }

                current.Lines.Add(line[2..].Trim());
            }
            else
            {
                if (current is not { IsList: false })
                {
                    current = new Block(IsHeading: false, IsList: false, []);
                    blocks.Add(current);
                }

                current.Lines.Add(line);
            }

            if (blocks.Count > maxBlocks)
                break;
        }

        return blocks.Take(maxBlocks).ToList();
    }

    /// <summary>
    /// Removes emphasis and code markers, which help when reading markdown but are noise once rendered.
    /// Applied to the text gaps <see cref="ParseInline"/> leaves and to link labels.
    /// </summary>
    private static string Clean(string text) =>
        text.Replace("**", string.Empty).Replace("`", string.Empty).Replace("__", string.Empty);

    /// <summary>
    /// One rendered markdown block.
    /// </summary>
    private sealed record Block(bool IsHeading, bool IsList, List<string> Lines);

    /// <summary>
    /// One piece of a rendered line: plain text when <see cref="Href"/> is null, otherwise a link.
    /// </summary>
    private sealed record Segment(string Text, string? Href = null, string? Title = null);
}
