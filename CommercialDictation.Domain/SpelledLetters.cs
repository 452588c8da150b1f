namespace CommercialDictation.Domain;

/// <summary>
/// Reads letters the recognizer wrote as capitals back as the sound of each letter's
/// name. The single letters "I" and "A" are words of their own and are never read this
/// way.
/// </summary>
public static class SpelledLetters
{
    /// <summary>1-3 capital letters: an acronym, not a sentence.</summary>
    public static bool IsLetterToken(string token)
    {
        // Trailing punctuation is ignored, so "TV." still counts as a letter token.
        var word = token.TrimEnd('.', ',', ';', ':', '?', '!');

        // Only ASCII A to Z qualify. This keeps the Names lookup in range and leaves accented
        // capitals as words.
        return word is { Length: >= 1 and <= 3 } and not ("I" or "A") && word.All(c => c is >= 'A' and <= 'Z');
    }

    /// <summary>
    /// Writes each letter token out as the names of its letters, so it can be compared
    /// by sound with the words around it.
    /// </summary>
    public static string Spoken(string text) => string.Join(' ',
        text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w =>
            IsLetterToken(w) ? string.Concat(w.TrimEnd('.', ',', ';', ':', '?', '!').Select(c => Names[c - 'A'])) : w));

    // The spoken names of the letters A to Z.
    private static readonly string[] Names =
        ["ay", "bee", "see", "dee", "ee", "ef", "jee", "aych", "eye", "jay", "kay", "el", "em",
         "en", "oh", "pee", "kyoo", "ar", "es", "tee", "you", "vee", "dubbelyou", "ex", "why", "zee"];
}
