using System.Text.RegularExpressions;

namespace CommercialDictation.Domain;

/// <summary>
/// Turns punctuation words spoken during dictation into the mark itself ("question mark" -> "?").
/// </summary>
public static class SpokenPunctuation
{
    // Each spoken phrase, the mark it stands for, and whether the next word starts a sentence.
    private static readonly (string Phrase, string Symbol, bool CapitalizesAfter)[] Marks =
    [
        ("question mark", "?", true),
        ("exclamation point", "!", true),
        ("exclamation mark", "!", true),
        ("full stop", ".", true),
        ("period", ".", true),
        ("semicolon", ";", false),
        ("colon", ":", false),
        ("comma", ",", false),
    ];

    public static string Apply(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var result = text;

        // Marks run in list order, so "exclamation point" is replaced before anything shorter
        // could claim part of it.
        foreach (var (phrase, symbol, capitalizesAfter) in Marks)
        {
            // The pattern is rebuilt on every call; the 250 ms timeout throws
            // RegexMatchTimeoutException instead of hanging on long input.
            var pattern = new Regex(
                // Punctuation and whitespace the recogniser put around the spoken phrase are
                // absorbed into the mark, so it never ends up doubled.
                @"[\s,;:.!?]*(?<![\p{L}\p{N}])" + Regex.Escape(phrase).Replace(@"\ ", @"\s+") + @"(?![\p{L}\p{N}])[,;:.!?]*[ \t]*",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(250));

            // The end check uses the text before this pass, so a mark ending the text or a line
            // gets no trailing space, and the line break stays.
            result = pattern.Replace(result, m =>
                m.Index + m.Length >= result.Length || result[m.Index + m.Length] is '\r' or '\n' ? symbol : symbol + " ");

            if (capitalizesAfter)
                result = CapitalizeAfter(result, symbol[0]);
        }

        return result.Trim();
    }

    /// <summary>
    /// Only exactly one space after the mark triggers capitalising; a newline or two spaces leaves
    /// the letter as dictated.
    /// </summary>
    private static string CapitalizeAfter(string text, char mark)
    {
        var chars = text.ToCharArray();
        for (var i = 0; i + 2 < chars.Length; i++)
        {
            if (chars[i] == mark && chars[i + 1] == ' ' && char.IsLower(chars[i + 2]))
                chars[i + 2] = char.ToUpperInvariant(chars[i + 2]);
        }
        return new string(chars);
    }
}
