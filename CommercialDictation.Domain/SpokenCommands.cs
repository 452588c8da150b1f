using System.Text.RegularExpressions;

namespace CommercialDictation.Domain;

/// <summary>
/// What the words in a dictation <i>do</i>. Saying "new paragraph" inserts a paragraph
/// break instead of the words, and a saved phrase is replaced by its written form. Saying
/// "literally" before a phrase keeps the phrase's words as they were said.
///
/// A command match takes the spaces before it and the punctuation and spaces after it
/// along with the words; a saved phrase keeps the punctuation after it. Written words are
/// inserted exactly as saved.
/// </summary>
public static partial class SpokenCommands
{
    /// <summary>
    /// The spoken command and what it becomes. Matched case-insensitively and anywhere a
    /// normal word could stand, so not only at the start: "Hello, new paragraph. The…".
    /// </summary>
    private static readonly (string Spoken, string Written)[] Commands =
    [
        ("new paragraph", "\n\n"),
        ("new line", "\n"),
        ("bullet point", "\n• "),
        ("new bullet", "\n• "),
    ];

    private const char Joiner = '\u200D';

    public static string Apply(string recognized, IReadOnlyList<VocabularyEntry> entries, bool commands = true, bool savedPhrases = true)
    {
        ArgumentNullException.ThrowIfNull(recognized);
        ArgumentNullException.ThrowIfNull(entries);

        // With both switches off, the text is returned exactly as given, without tidying.
        if (recognized.Length == 0 || (!commands && !savedPhrases))
        {
            return recognized;
        }

        // Longer phrases are tried first, so a phrase beats a shorter one inside it. Built-in
        // commands come after all saved phrases.
        var rules = (savedPhrases ? entries : []).Where(e => e.Kind == EntryKind.Phrase && e.Spoken.Length > 0)
            .OrderByDescending(e => e.Spoken.Length)
            .Select(e => (e.Spoken, e.Written))
            .Concat(commands ? Commands : [])
            .ToArray();

        var text = recognized;

        foreach (var (spoken, _) in rules)
        {
            // This pass runs before any replacement. "literally" and what follows it are dropped,
            // and the spoken words are protected so no rule below can rewrite them.
            text = Rule(@"(?<![\p{L}\p{N}'])literally[,.]?\s+(" + Words(spoken) + @")(?![\p{L}\p{N}'])")
                .Replace(text, m => Protect(m.Groups[1].Value));
        }

        foreach (var (spoken, written) in rules)
        {
            var isBreak = written.StartsWith('\n');

            // The look-ahead also rejects a joiner, so a match cannot end right against protected
            // text.
            text = Rule(@"(?<pre>[ \t]*)(?<![\p{L}\p{N}'])" + Words(spoken) + @"(?![\p{L}\p{N}'" + Joiner + @"])(?<mark>[,;:.!?]?)[ \t]*")
                .Replace(text, m =>
                {
                    if (isBreak)
                    {
                        // A break replaces the spaces before it and the punctuation and spaces
                        // after it. The next line's capital letter comes from Tidy.
                        return written;
                    }

                    // Keep the written words apart from a word that follows directly.
                    var end = m.Index + m.Length;
                    // Here text is still the string being matched, so the match indexes point into
                    // it.
                    var after = end < text.Length && !char.IsWhiteSpace(text[end]) ? " " : "";

                    return m.Groups["pre"].Value + Protect(written) + m.Groups["mark"].Value + after;
                });
        }

        // Joiners go before Tidy, so it sees real letters at line starts.
        return Tidy(text.Replace(Joiner.ToString(), ""));
    }

    /// <summary>Matches the words of a phrase separated by spaces or hyphens.</summary>
    private static string Words(string phrase) => string.Join(@"[\s\-]+",
        phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Regex.Escape));

    /// <summary>
    /// A match taking longer than 250 ms throws instead of returning.
    /// </summary>
    private static Regex Rule(string pattern) =>
        new(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

    /// <summary>
    /// An inserted word gets a joiner after each of its characters, so no later rule can
    /// match it or a part of it. The joiners are removed before the text is returned.
    /// </summary>
    private static string Protect(string words) => string.Join(Joiner, words.ToCharArray()) + Joiner;

    [GeneratedRegex(@"[ \t]+\n")]
    private static partial Regex TrailingSpaces();

    /// <summary>
    /// Removes spaces at the ends of lines and capitalises a lower-case letter that
    /// starts a line, after a bullet if there is one.
    /// </summary>
    private static string Tidy(string text)
    {
        var output = new System.Text.StringBuilder(TrailingSpaces().Replace(text, "\n"));

        for (var i = 0; i < output.Length; i++)
        {
            if (output[i] != '\n')
            {
                continue;
            }

            var end = i + 1;
            while (end < output.Length && output[end] == '\n')
            {
                end++;
            }

            // A bullet is stepped over only when a character follows it.
            if (end + 2 < output.Length && output[end] == '•' && output[end + 1] == ' ')
            {
                end += 2;
            }

            if (end < output.Length && char.IsLower(output[end]))
            {
                output[end] = char.ToUpperInvariant(output[end]);
            }
        }

        // Only spaces and tabs are trimmed. Line breaks at either end stay.
        return output.ToString().Trim(' ', '\t');
    }
}
