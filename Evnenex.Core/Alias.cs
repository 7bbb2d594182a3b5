/*
 * Replaces names from a map in free text. Lists such as "Speakers A, B and C" are handled first,
 * and then each remaining standalone key is replaced by its mapped value.
 */
using System.Text.RegularExpressions;

namespace Evnenex.Core;

public static partial class Alias
{
    [GeneratedRegex(@"\bSpeakers? ([A-Z0-9]{1,2})((?:(?:\s*,\s*|\s*&\s*|\s*/\s*|\s+and\s+|\s+or\s+)[A-Z0-9]{1,2}\b(?! ·))+)")]
    private static partial Regex ListRe();

    [GeneratedRegex(@"[A-Z0-9]{1,2}\b")]
    private static partial Regex ItemRe();

    public static string Text(string text, IReadOnlyDictionary<string, string> map)
    {
        // Sorting longest first makes the alternation try "Ann Lee" before "Ann", so the longer
        // key wins.
        var keys = map.Keys.Where(k => k.Length > 0).OrderByDescending(k => k.Length).ToList();
        if (keys.Count == 0 || text.Length == 0)
        {
            return text;
        }

        text = ListRe().Replace(text, m =>
        {
            string lead = m.Groups[1].Value;
            string rest = m.Groups[2].Value;
            var tokens = new[] { lead }.Concat(
                ItemRe().Matches(rest).Select(x => x.Value));
            // A list is rewritten only if every token has a "Speaker X" entry. Otherwise the whole
            // match is left as it was.
            if (!tokens.All(x => map.GetValueOrDefault("Speaker " + x) is not null))
            {
                return m.Value;
            }

            // Only the tokens are swapped, so separators such as ", " or " and " stay in place.
            return map["Speaker " + lead]
                + ItemRe().Replace(rest, x => map["Speaker " + x.Value]);
        });

        // A key counts only when no letter or digit touches it on either side. Group 1 keeps the
        // preceding character.
        var pattern = new Regex(
            "(^|[^\\p{L}\\p{N}])(" + string.Join("|", keys.Select(Regex.Escape)) + ")(?![\\p{L}\\p{N}])");
        return pattern.Replace(text, m => m.Groups[1].Value + map[m.Groups[2].Value]);
    }
}
