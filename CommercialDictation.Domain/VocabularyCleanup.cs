using System.Text.RegularExpressions;

namespace CommercialDictation.Domain;

/// <summary>
/// Finds vocabulary entries you probably did not mean to save. The personal list grows with every save, and a list
/// dominated by junk makes the feature look broken — "what did I do, how do I get this back" — when it was one click.
/// </summary>
/// <remarks>
/// Every check here is about shape, never meaning. Terms from the specialist word pack are never flagged, and
/// everyday words and phrases are suggested unticked.
/// </remarks>
public static partial class VocabularyCleanup
{
    /// <summary>Longest list we would treat as one term rather than half a sentence someone selected badly.</summary>
    private const int MaxWordsInATerm = 4;

    /// <summary>Stray connectors that mean the selection caught a sentence.</summary>
    private static readonly HashSet<string> Connectors = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "a", "an", "of", "and", "or", "to", "in", "on", "at", "for",
        "with", "by", "from", "as", "is", "are", "was", "were", "that", "this", "which",
    };

    /// <summary>Ordinary Latin that a specialist dictation legitimately produces: "in absentia", "ad hoc".</summary>
    private static readonly HashSet<string> Latin = new(StringComparer.OrdinalIgnoreCase) { "in", "ad", "de", "pro", "per", "ex", "sua", "nunc", "a" };

    /// <summary>
    /// The legal pack's terms and each of their words: an entry that spells one of them is never flagged.
    /// </summary>
    private static readonly HashSet<string> Specialist = new(WordPacks.Legal.Concat(WordPacks.Legal.SelectMany(term => term.Split(' '))), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Flags word entries only; other kinds are never reported. Each flagged entry appears once,
    /// with the first rule that caught it.
    /// </summary>
    public static IReadOnlyList<CleanupSuggestion> Find(IEnumerable<VocabularyEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        List<CleanupSuggestion> found = [];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        // Ordinal sorting puts the capitalised spelling first among case variants, so "Smith" is
        // checked on its merits and "smith" is reported as saved twice.
        foreach (VocabularyEntry entry in entries.Where(e => e.Kind == EntryKind.Word).OrderBy(e => e.Spoken, StringComparer.Ordinal))
        {
            // A second listing of the same term is reported as saved twice; only the first is checked on its merits.
            if ((seen.Add(entry.Spoken) ? Check(entry.Spoken) : CleanupReason.Repeated) is { } reason)
                found.Add(new(entry, reason, Ticked: reason is not (CleanupReason.Everyday or CleanupReason.EverydayPhrase)));
        }

        // Groups suggestions by reason in enum order, then alphabetically within each group.
        return found.OrderBy(s => s.Reason).ThenBy(s => s.Entry.Spoken, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private static CleanupReason? Check(string term)
    {
        // An empty or all-space entry has no words and falls through as not a word.
        string[] words = term.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return CleanupReason.NotAWord;

        // Read first, so a specialist term is never flagged by the rules below.
        if (Specialist.Contains(term))
            return null;

        if (words.Length == 1)
        {
            string word = words[0];
            // Single letters, digit runs like "1,250" or "$30" and Roman numerals such as "XIV"
            // are all rejected before the everyday check.
            if (word.Length == 1 || NumbersOnly().IsMatch(word) || RomanNumeral().IsMatch(word))
                return CleanupReason.NotAWord;
            // Lower-cased first: the everyday list is keyed on lower case, and a saved entry may carry any casing.
            if (!Capitalization.IsEverydayWord(word.ToLowerInvariant()))
                return null;
            // An everyday word typed all in capitals ("THE", "IT'S") is ticked for removal; in
            // ordinary casing it is only suggested.
            return word.All(c => !char.IsLetter(c) || char.IsUpper(c)) ? CleanupReason.Capitals : CleanupReason.Everyday;
        }

        // Checked before the connector test, so a five-word selection is always too long even when
        // it ends on "the".
        if (words.Length > MaxWordsInATerm)
            return CleanupReason.TooLong;

        // A selection that starts or ends on a connector was cut out of a sentence. The first word is judged only
        // off the Latin allow-list: "in absentia" and "ad hoc" are real terms.
        if (Connectors.Contains(words[^1]) || (Connectors.Contains(words[0]) && !Latin.Contains(words[0])))
            return CleanupReason.Fragment;

        // A phrase is flagged only when every one of its words is everyday.
        if (!words.All(w => Capitalization.IsEverydayWord(w.ToLowerInvariant())))
            return null;
        // Reached only when every word is everyday, so "Court Hearing" passes through this
        // unticked group rather than being ticked for removal.
        return CleanupReason.EverydayPhrase;
    }

    /// <summary>
    /// Anything not listed, including EverydayPhrase, falls to the last label.
    /// </summary>
    public static string ReasonName(CleanupReason reason) => reason switch
    {
        CleanupReason.Fragment => "Broken-off phrases",
        CleanupReason.NotAWord => "Numbers and single letters",
        CleanupReason.TooLong => "Too long to be one term",
        CleanupReason.Capitals => "Everyday words in capitals",
        CleanupReason.Everyday => "Everyday words (not ticked)",
        CleanupReason.Repeated => "Saved twice",
        _ => "Common phrases (not ticked)",
    };

    /// <summary>
    /// Matches tokens made only of digits and number punctuation; a word with any letter is
    /// excluded.
    /// </summary>
    [GeneratedRegex(@"^[\d.,:%$\-]+$")]
    private static partial Regex NumbersOnly();

    /// <summary>
    /// The lookahead demands at least two numeral letters, so "I" is left to the single-letter
    /// test, and every matched letter must be upper case.
    /// </summary>
    [GeneratedRegex("^(?=[MDCLXVI]{2,}$)M{0,3}(CM|CD|D?C{0,3})(XC|XL|L?X{0,3})(IX|IV|V?I{0,3})$")]
    private static partial Regex RomanNumeral();

}
