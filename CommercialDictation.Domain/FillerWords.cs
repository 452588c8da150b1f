using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CommercialDictation.Domain;

/// <summary>
/// Removes hesitation sounds from dictated text: "um", "uh", "er", "erm", "ah", "hmm", "mm",
/// "uh-huh", "mm-hmm" and their lengthened spellings ("umm", "uhhh", "hmmm").
///
/// The word pattern accepts any repetition of each letter, so however the recogniser spells a
/// sound it still matches. A filler set off by commas (", um,") is removed together with its commas.
///
/// A filler written entirely in capitals is taken as an abbreviation and survives intact.
/// </summary>
public static partial class FillerWords
{
    // The word to remove. Optional hyphens allow uh-huh / mm-hmm.
    private const string Word =
        @"(?<word>m+-?h+m+|u+h+-?h+u+h+|u+m+|u+h+|e+r+m*|a+h+|h+m+|m{2,})(?![\p{L}\p{N}']|-\p{L})";

    public static string Remove(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length == 0) return text;

        var changed = false;

        // Fillers set off by commas go first; otherwise Standalone would take the filler and its
        // trailing comma and leave the leading comma stranded.
        text = Parenthetical().Replace(text, m =>
        {
            // Only multi-letter all-caps words count as abbreviations, so a lone "M" or "ER" typed
            // in capitals still survives while "Um" is removed.
            if (IsAllCaps(m.Groups["word"].Value)) return m.Value;
            changed = true;
            return " ";
        });

        text = Standalone().Replace(text, m =>
        {
            if (IsAllCaps(m.Groups["word"].Value)) return m.Value;
            changed = true;
            // The lead group is empty or the start anchor, so the filler and any punctuation after
            // it vanish while the preceding whitespace stays.
            return m.Groups["lead"].Value;
        });

        // An ellipsis marks a pause; it is replaced by a space.
        if (text.Contains("...") || text.Contains('…'))
        {
            text = Ellipsis().Replace(text, " ");
            changed = true;
        }

        // When nothing was removed the text is returned byte for byte, so spacing and case the
        // speaker chose are never normalised.
        if (!changed) return text;

        // Collapsing runs of spaces must come before moving punctuation, so "word  ," ends as
        // "word," in one pass.
        text = Spaces().Replace(text, " ");
        text = SpaceBeforePunctuation().Replace(text, "$1");
        // Removing a sentence-opening filler can leave ", so" at the front; those leading marks
        // are dropped, but not the dot of ".5" or ".NET".
        text = LeadingPunctuation().Replace(text, "");

        return CapitalizeSentenceStarts(text.Trim());
    }

    private static bool IsAllCaps(string word) =>
        word.Length > 1 && word.All(c => !char.IsLetter(c) || char.IsUpper(c));

    /// <summary>
    /// Capitalises letters that now open a sentence. Removing a filler can leave a sentence
    /// starting in lowercase. A letter begins a sentence at the start of the text, after a newline,
    /// or after sentence-ending punctuation followed by whitespace; an opening quote or bracket
    /// before the letter passes through unchanged.
    /// </summary>
    private static string CapitalizeSentenceStarts(string text)
    {
        var result = new StringBuilder(text);
        var sentenceStart = true;
        for (var i = 0; i < result.Length; i++)
        {
            var c = result[i];
            if (char.IsLetter(c))
            {
                if (sentenceStart && char.IsLower(c)) result[i] = char.ToUpperInvariant(c);
                sentenceStart = false;
                continue;
            }

            // A newline always starts a sentence; a full stop only when followed by whitespace or
            // the end, so "3.5" and "e.g" do not.
            if (c == '\n' || c is '.' or '!' or '?' && (i + 1 == result.Length || char.IsWhiteSpace(result[i + 1])))
                sentenceStart = true;
            else if (!char.IsWhiteSpace(c) && c is not ('"' or '(' or '“'))
                sentenceStart = false;
        }
        return result.ToString();
    }

    // " , um , "  ->  " "
    [GeneratedRegex($@"\s*,\s*{Word}\s*,", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Parenthetical();

    // A filler at the start of the text or after whitespace, an opening bracket or a quote,
    // together with any commas, full stops or ellipses right after it.
    [GeneratedRegex($@"(?<lead>^|(?<=[\s(""“])){Word}[,.…]*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    internal static partial Regex Standalone();

    [GeneratedRegex(@"\s*(\.\.\.|…)\s*")]
    private static partial Regex Ellipsis();

    [GeneratedRegex(@"[ \t]{2,}")]
    internal static partial Regex Spaces();

    [GeneratedRegex(@"[ \t]+([,.;:!?])")]
    internal static partial Regex SpaceBeforePunctuation();

    [GeneratedRegex(@"^(?:[\s,;:]|\.(?![\p{L}\p{N}]))+")]
    internal static partial Regex LeadingPunctuation();
}
