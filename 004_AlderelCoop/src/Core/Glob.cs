using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace AlderelCoop.Core
{
    /// Matches '/'-separated relative paths against glob patterns: '*' and '?' stay inside one
    /// folder name, '**' spans folders. Case-insensitive, as Windows paths are.
    public static class Glob
    {
        public static bool Match(string rel, IEnumerable<string> patterns)
        {
            return patterns != null && patterns.Any(p => Regex.IsMatch(rel, ToRegex(p), RegexOptions.IgnoreCase));
        }

        static string ToRegex(string pattern)
        {
            var sb = new StringBuilder("^");
            var p = pattern.Replace('\\', '/');
            for (int i = 0; i < p.Length; i++)
            {
                if (p[i] == '*' && i + 1 < p.Length && p[i + 1] == '*')
                {
                    // "**/" also matches no folder at all.
                    if (i + 2 < p.Length && p[i + 2] == '/') { sb.Append("(.*/)?"); i += 2; }
                    else { sb.Append(".*"); i++; }
                }
                else if (p[i] == '*') sb.Append("[^/]*");
                else if (p[i] == '?') sb.Append("[^/]");
                else sb.Append(Regex.Escape(p[i].ToString()));
            }
            return sb.Append('$').ToString();
        }
    }
}
