using System.Text.RegularExpressions;

namespace SAINServerMod.Web.Updates;

/// <summary>
/// The part of a release body that is meant for this page rather than for reading: a "Version compatibility"
/// heading followed by a markdown table of platform and version range, for example
/// <code>
/// ## Version compatibility
/// | Platform | Version |
/// |---|---|
/// | ALDEREL | ~5.0.0 |
/// </code>
/// </summary>
public static class ReleaseDirectives
{
    private static readonly Regex CompatibilityHeading = new(@"^#+\s*version compatibility\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>The body without its compatibility section.</summary>
    public static string Strip(string? body)
    {
        if (string.IsNullOrEmpty(body))
            return string.Empty;

        var kept = new List<string>();
        var inSection = false;
        foreach (var line in body.Replace("\r\n", "\n").Split('\n'))
        {
            var trimmed = line.Trim();
            if (CompatibilityHeading.IsMatch(trimmed))
                inSection = true;
            else if (inSection && (trimmed.StartsWith('|') || trimmed.Length == 0))
                continue;
            else
            {
                inSection = false;
                kept.Add(line);
            }
        }

        return string.Join('\n', kept);
    }

    /// <summary>The rows of the body's compatibility table, header and separator rows left out.</summary>
    public static List<CompatibilityTag> ParseCompatibility(string? body)
    {
        var tags = new List<CompatibilityTag>();
        if (string.IsNullOrEmpty(body))
            return tags;

        var inSection = false;
        var headerSeen = false;
        foreach (var line in body.Replace("\r\n", "\n").Split('\n'))
        {
            var trimmed = line.Trim();
            if (CompatibilityHeading.IsMatch(trimmed))
            {
                inSection = true;
                headerSeen = false;
                continue;
            }

            if (!inSection || trimmed.Length == 0)
                continue;
            if (!trimmed.StartsWith('|'))
            {
                inSection = false;
                continue;
            }

            var cells = trimmed.Trim('|').Split('|').Select(c => c.Trim()).ToArray();
            if (!headerSeen)
            {
                headerSeen = true;
                continue;
            }

            if (cells.Length < 2 || cells.All(c => c.Trim('-', ':').Length == 0))
                continue;

            tags.Add(new CompatibilityTag($"{cells[0]} {cells[1]}", cells[0], cells[1]));
        }

        return tags;
    }
}
