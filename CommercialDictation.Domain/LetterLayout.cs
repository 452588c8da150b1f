using System.Text.RegularExpressions;

namespace CommercialDictation.Domain;

/// <summary>
/// Gives the beginning and the end of a letter their own paragraphs.
///
/// Dictation lands as one unbroken run, and a recipient cannot tell where the salutation ends and the
/// letter begins, or that the valediction stands alone. This separates exactly those two parts from
/// the body, and touches nothing in it.
/// </summary>
public static partial class LetterLayout
{
    public static string Apply(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length == 0) return text;

        // Only the first match is rewritten; the pattern is anchored at the start, so a greeting
        // later in the text is never split off.
        var result = Greeting().Replace(text, m =>
            $"{m.Groups["greet"].Value} {m.Groups["name"].Value.Trim()},\n\n{Capitalize(m.Groups["rest"].Value)}",
            count: 1);

        result = SignOff().Replace(result, m =>
        {
            // The name is optional; a bare closing such as "Thanks." still gets its own paragraph
            // with no name line.
            var name = m.Groups["name"].Success ? m.Groups["name"].Value.Trim().TrimEnd('.', ',') : "";
            // Before is empty when the closing is the whole text, in which case no blank line is
            // put in front of it.
            var separator = m.Groups["before"].Value.TrimEnd();
            // Whatever ended the body is its own short paragraph, so the closing never runs on from it.
            return separator + (separator.Length > 0 ? "\n\n" : "") + m.Groups["closing"].Value.Trim() + "," + (name.Length > 0 ? "\n" + name : "");
        }, count: 1);
        return result;
    }

    /// <summary>
    /// Only the first character changes; an empty rest is returned as is.
    /// </summary>
    private static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text[1..];

    // "Dear Anna, I am writing about the quote." -> the greeting line, a blank line, then the body.
    //
    // The name is one to four capitalised words followed by a comma or full stop; a greeting
    // without such a name is left as it is.
    [GeneratedRegex(@"^(?<greet>Dear|Hello|Hi|Hey|Good (?:morning|afternoon|evening))\s+(?<name>(?:[A-Z][\w.'’-]*\s*){1,4})[,.]\s*(?<rest>\S.*)$",
        RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex Greeting();

    // "...was greatly appreciated. Best regards, Tom" -> the body, a blank line, the valediction line,
    // and the name on its own line, so a recipient knows who to write back to. A message that does not
    // end with a recognised closing is returned untouched: guessing here would split sentences.
    [GeneratedRegex(
        @"^(?<before>.*?[.!?]\s+|)(?<closing>Sincerely|Yours sincerely|Yours truly|Yours faithfully|Kind regards|Best regards|Warm regards|Warmest regards|Regards|Best wishes|All the best|Respectfully(?: submitted)?|Many thanks|Thanks|Thank you|Cheers)[,.]?(?:\s+(?<name>[A-Z][\w.'’-]*(?:\s+[A-Z][\w.'’-]*){0,3}))?[.!]?\s*$",
        RegexOptions.Singleline | RegexOptions.CultureInvariant)]
    private static partial Regex SignOff();
}
