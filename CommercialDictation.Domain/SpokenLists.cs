/*
 * Rewrites dictated spoken lists into numbered lines and tidies bullet lines. Apply finds the
 * first run of markers counting up from one, and Rewrite turns the text between them into lines
 * like "1. Item". Each pass resumes after the last rewritten or rejected run, so later lists in
 * the same text are found too. TidyBullets cleans "• " lines. Both methods share CleanItem and
 * EndOfFirstSentence, so the two kinds of list get the same item punctuation.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace CommercialDictation.Domain;

// Turns an explicit spoken list — `number one … number two …` — into a real numbered list, deterministically.
// No model is involved: the words are already there, so the only question is punctuation and shape.
public static partial class SpokenLists
{
    public static string Apply(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Every marker contains "number", so text without it cannot change.
        if (!text.Contains("number", StringComparison.OrdinalIgnoreCase)) return text;

        var position = 0;
        // Each pass handles at most one run, and the cap of 20 bounds the work; position only
        // moves forward.
        for (var pass = 0; pass < 20; pass++)
        {
            // Markers are matched again on each pass because a rewrite shifts every index after
            // it.
            var markers = Marker().Matches(text).Where(m => m.Index >= position).ToArray();
            var run = FirstRun(text, markers);
            if (run.Count < 2) return text;

            var rewritten = Rewrite(text, run, out var end);
            if (rewritten is null)
            {
                // A rejected run is skipped past its last marker, so the next pass cannot find the
                // same run again.
                position = run[run.Count - 1].Index + run[run.Count - 1].Length;
            }
            else
            {
                text = rewritten;
                position = end;
            }
        }
        return text;
    }

    private static List<Match> FirstRun(string text, Match[] markers)
    {
        for (var i = 0; i < markers.Length; i++)
        {
            // A run must open with value 1 at the start of the text or after a newline or
            // punctuation.
            if (Value(markers[i]) != 1 || !AtBoundary(text, markers[i].Index)) continue;

            var run = new List<Match> { markers[i] };
            // The run grows only by exactly one each step: "number one … number two … number four"
            // yields a run of two.
            for (var j = i + 1;
                 j < markers.Length && Value(markers[j]) == run.Count + 1 && MayFollow(text, markers[j].Index);
                 j++)
            {
                run.Add(markers[j]);
            }
            // A lone "number one" is no list, so the search goes on from the next marker.
            if (run.Count >= 2) return run;
        }
        return new List<Match>();
    }

    private static string? Rewrite(string text, List<Match> run, out int end)
    {
        end = 0;
        var items = new List<string>();
        for (var i = 0; i + 1 < run.Count; i++)
        {
            var start = run[i].Index + run[i].Length;
            items.Add(text.Substring(start, run[i + 1].Index - start));
        }

        var tailStart = run[run.Count - 1].Index + run[run.Count - 1].Length;
        var tail = text.Substring(tailStart);
        // Example: a tail of ", buy milk. See you" gives lead 2 and cut 2+9=11. The last item
        // becomes ", buy milk." and rest becomes "See you".
        var lead = tail.Length - tail.TrimStart(',', '.', ':', ';', '-', '–', '—', ' ').Length;
        var cut = lead + EndOfFirstSentence(tail.Substring(lead));
        items.Add(tail.Substring(0, cut));
        var rest = tail.Substring(cut).TrimStart(' ', '\t');

        var cleaned = items.Select(CleanItem).ToArray();
        // An empty item, as in "number one number two", rejects the whole run.
        if (cleaned.Any(line => line.Length == 0)) return null;

        var builder = new StringBuilder(text.Substring(0, run[0].Index).TrimEnd(' ', '\t'));
        // The list always starts on its own line after any kept prefix.
        if (builder.Length > 0 && builder[builder.Length - 1] != '\n') builder.Append('\n');
        for (var i = 0; i < cleaned.Length; i++)
        {
            builder.Append(i > 0 ? "\n" : "").Append(i + 1).Append(". ").Append(cleaned[i]);
        }
        // end marks where the list stops, before the rest, so the next pass resumes after the
        // list.
        end = builder.Length;
        if (rest.Length > 0)
        {
            // The trailing prose becomes a separate paragraph unless it already begins on a new
            // line.
            builder.Append(rest.StartsWith('\n') ? "" : "\n\n").Append(rest);
        }
        return builder.ToString();
    }

    private static string CleanItem(string item)
    {
        var cleaned = item.Trim().TrimStart(',', '.', ':', ';', '-', '–', '—', ' ').TrimEnd(',', ';', ':', ' ');
        // Only one joiner is removed, and the first match in Joiners order wins.
        foreach (var joiner in Joiners)
        {
            if (cleaned.EndsWith(" " + joiner, StringComparison.OrdinalIgnoreCase))
            {
                cleaned = cleaned.Substring(0, cleaned.Length - (joiner.Length + 1)).TrimEnd(',', ' ');
                break;
            }
        }
        // The final period is dropped only for a single sentence, so "Call Bob. Then email." keeps
        // it.
        if (cleaned.EndsWith('.') && !SentenceInside().IsMatch(cleaned.Substring(0, cleaned.Length - 1)))
        {
            cleaned = cleaned.Substring(0, cleaned.Length - 1);
        }
        return cleaned.Length == 0 ? cleaned : char.ToUpperInvariant(cleaned[0]) + cleaned.Substring(1);
    }

    public static string TidyBullets(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (!text.Contains("• ", StringComparison.Ordinal)) return text;

        var lines = text.Split('\n').ToList();
        for (var i = 0; i < lines.Count; i++)
        {
            if (!lines[i].StartsWith("• ", StringComparison.Ordinal))
            {
                // The line just before a bullet block loses trailing commas, semicolons and
                // spaces; a colon stays.
                if (i + 1 < lines.Count && lines[i + 1].StartsWith("• ", StringComparison.Ordinal))
                {
                    lines[i] = lines[i].TrimEnd(',', ';', ' ');
                }
                continue;
            }

            var item = lines[i].Substring(2);
            // The last bullet of a block keeps only its first sentence. Its remainder is inserted
            // after a blank line and is not treated as a bullet.
            if (i + 1 == lines.Count || !lines[i + 1].StartsWith("• ", StringComparison.Ordinal))
            {
                var cut = EndOfFirstSentence(item);
                var rest = item.Substring(cut).TrimStart(' ', '\t');
                if (rest.Length > 0)
                {
                    item = item.Substring(0, cut);
                    lines.Insert(i + 1, "");
                    lines.Insert(i + 2, rest);
                }
            }
            lines[i] = "• " + CleanItem(item);
        }
        return string.Join('\n', lines).TrimStart('\n');
    }

    private static int Value(Match marker)
    {
        var word = marker.Groups["n"].Value;
        // Digits parse directly, so "07" gives 7; words go through Numbers.
        return int.TryParse(word, out var number) ? number : Numbers.GetValueOrDefault(word, -1);
    }

    private static bool AtBoundary(string text, int index)
    {
        var before = text.Substring(0, index).TrimEnd(' ', '\t');
        return before.Length == 0 || before[before.Length - 1] is '\n' or '!' or ',' or '.' or ':' or ';' or '?';
    }

    private static bool MayFollow(string text, int index)
    {
        if (AtBoundary(text, index)) return true;
        // If there is no boundary, the word just before the marker decides: "page number two" ends
        // the run.
        var last = LastWord().Match(text.Substring(0, index));
        return !last.Success || !NotAMarker.Contains(last.Groups["word"].Value);
    }

    private static int EndOfFirstSentence(string text)
    {
        var match = SentenceEnd().Match(text);
        return match.Success ? match.Index + match.Length : text.Length;
    }

    [GeneratedRegex(@"(?<![\p{L}\p{N}'’])number\s+(?<n>\d{1,2}|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve|thirteen|fourteen|fifteen|sixteen|seventeen|eighteen|nineteen|twenty)(?![\p{L}\p{N}'’])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Marker();

    [GeneratedRegex(@"(?<word>[\p{L}'’]+)[ \t]*$")]
    private static partial Regex LastWord();

    /// <summary>
    /// The terminator must be followed by whitespace or the end, so "3.5" is not a sentence end.
    /// </summary>
    [GeneratedRegex(@"[.?!](?=\s|$)")]
    private static partial Regex SentenceEnd();

    [GeneratedRegex(@"[.?!]\s")]
    private static partial Regex SentenceInside();

    private static readonly Dictionary<string, int> Numbers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5,
        ["six"] = 6, ["seven"] = 7, ["eight"] = 8, ["nine"] = 9, ["ten"] = 10,
        ["eleven"] = 11, ["twelve"] = 12, ["thirteen"] = 13, ["fourteen"] = 14, ["fifteen"] = 15,
        ["sixteen"] = 16, ["seventeen"] = 17, ["eighteen"] = 18, ["nineteen"] = 19, ["twenty"] = 20,
    };

    // Words that, standing right before a marker, make it prose about a numbered thing rather than
    // the next item of a list.
    private static readonly HashSet<string> NotAMarker = new(StringComparer.OrdinalIgnoreCase)
    {
        "a", "an", "the", "my", "your", "his", "her", "our", "their", "its", "this", "that",
        "is", "are", "was", "were", "be", "of", "in", "on", "at", "to", "for", "by", "with", "from", "as",
        "exhibit", "count", "claim", "item", "question", "page", "paragraph", "section", "rule", "step",
        "case", "room", "line",
    };

    /// <summary>
    /// "and then" comes first; if "then" were checked first, "x and then" would shrink only to "x
    /// and".
    /// </summary>
    private static readonly string[] Joiners = { "and then", "and", "then", "next" };
}
