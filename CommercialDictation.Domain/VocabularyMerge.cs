using System.Text.RegularExpressions;

namespace CommercialDictation.Domain;

/// <summary>One spelling the speaker preferred over what was heard.</summary>
public sealed record VocabularyChange(string Heard, string Written);

/// <summary>
/// The unbiased transcript carrying the biased pass's spelling preferences, and the ones that were applied.
/// </summary>
public sealed record VocabularyMergeResult(string Text, IReadOnlyList<VocabularyChange> Accepted, int Rejected);

/// <summary>
/// Keeps the multilingual model's word and timing decisions and takes spelling from the English model, where
/// its training has put working proper nouns.
/// </summary>
/// <remarks>
/// The alignment follows the multilingual pass; the English pass only supplies spelling where the tests below
/// allow it.
///
/// Two tests stand between a preferred spelling and the transcript. First, where the two passes differ, a
/// vocabulary term must appear in the English pass around the difference and not in the multilingual one.
/// Second, the words must sound alike — recorded prose proved that it matters, where "London" became
/// "Lyndoff", which is in the list and wrong.
/// </remarks>
public static partial class VocabularyMerge
{
    /// <summary>How much two pronunciations must agree for a preferred spelling to be applied.</summary>
    public const double DefaultSimilarity = 0.5;

    /// <summary>Words either side of a difference that are searched for a vocabulary term.</summary>
    private const int PhraseContext = 3;

    /// <summary>Merges the two decodes; see the type remarks for what kind of divergence is accepted.</summary>
    public static VocabularyMergeResult Merge(string unbiased, string biased, IReadOnlyList<string> terms, double similarity = DefaultSimilarity)
    {
        ArgumentNullException.ThrowIfNull(unbiased);
        ArgumentNullException.ThrowIfNull(biased);
        ArgumentNullException.ThrowIfNull(terms);

        string[] unbiasedTokens = unbiased.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string[] biasedTokens = biased.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Terms reduced to no words, such as pure punctuation, are dropped so an empty phrase can
        // never match everywhere.
        string[][] phrases = terms.Select(Words).Where(w => w.Length > 0).ToArray();
        // With nothing to prefer, or identical passes, the multilingual text is returned with runs
        // of spaces collapsed and nothing counted as rejected.
        if (phrases.Length == 0 || unbiased == biased)
            return new(string.Join(' ', unbiasedTokens), [], 0);

        List<string> merged = [];
        List<VocabularyChange> accepted = [];
        int rejected = 0;
        // Alignment runs on normalised keys, so tokens differing only in punctuation or case count
        // as the same and stay in matching runs.
        foreach ((int ua, int ub, int ba, int bb, bool same) in Align(unbiasedTokens.Select(Key).ToArray(), biasedTokens.Select(Key).ToArray()))
        {
            if (same)
            {
                // Same words: the English pass's casing is taken only for a vocabulary term the multilingual pass
                // wrote all in capitals.
                string uText = string.Join(' ', unbiasedTokens[ua..ub]);
                string bText = string.Join(' ', biasedTokens[ba..bb]);
                // Needs a cased term that the English pass spells exactly, while the multilingual
                // run holds only its upper-cased form as a whole word, e.g. "ACME" against "Acme".
                bool recased = terms.Any(t => t.Any(char.IsUpper)
                    && bText.Contains(t, StringComparison.Ordinal)
                    && !uText.Contains(t, StringComparison.Ordinal)
                    && Regex.IsMatch(uText, @"\b" + Regex.Escape(t.ToUpperInvariant()) + @"\b"));
                merged.AddRange(recased ? biasedTokens[ba..bb] : unbiasedTokens[ua..ub]);
                continue;
            }

            string u = string.Join(' ', unbiasedTokens[ua..ub]);
            string b = string.Join(' ', biasedTokens[ba..bb]);
            // Context reaches three words beyond the difference on each side, clipped at the ends,
            // so a two-word term split across the edge is still found.
            string[] uContext = Words(string.Join(' ', unbiasedTokens[Math.Max(0, ua - PhraseContext)..Math.Min(unbiasedTokens.Length, ub + PhraseContext)]));
            string[] bContext = Words(string.Join(' ', biasedTokens[Math.Max(0, ba - PhraseContext)..Math.Min(biasedTokens.Length, bb + PhraseContext)]));
            // The term must appear in the English context and not the multilingual one, so a term
            // both passes already heard gives no licence to respell.
            bool phraseRecognised = phrases.Any(t => Contains(bContext, t) && !Contains(uContext, t));
            // Spelled letters in the multilingual run are turned into words before comparison, so
            // "B B C" can be scored against its spelled-out form.
            bool soundsAlike = u.Length > 0 && b.Length > 0
                && Similarity(Phonetic(SpelledLetters.Spoken(u)), Phonetic(b)) >= similarity;
            if (phraseRecognised && soundsAlike)
            {
                merged.AddRange(biasedTokens[ba..bb]);
                accepted.Add(new(u, b));
            }
            else
            {
                merged.AddRange(unbiasedTokens[ua..ub]);
                // Every differing run not taken, including pure insertions with one side empty,
                // counts once as rejected.
                rejected++;
            }
        }

        return new(string.Join(' ', merged), accepted, rejected);
    }

    /// <summary>
    /// A token is compared by its words rather than as written, because the two passes punctuate differently.
    /// Hyphens count as spaces, and so do brackets, which the two passes also disagree on. An apostrophe is
    /// stripped only at the very start or end of a token, never within it: "D'Ambrosio" and "O'Brien" are
    /// ordinary English names, and stripping the inner apostrophe would let each of them satisfy a preference
    /// written without it.
    /// </summary>
    internal static string[] Words(string text) => NonWord()
        .Replace(text.Normalize(System.Text.NormalizationForm.FormKC).ToLowerInvariant().Replace('’', '\'').Replace('-', ' '), " ")
        .Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Select(w => w.Trim('\''))
        // A genitive is the same word: "Smith" in the vocabulary is still "Smith's" in the mouth. Only "'s" is
        // trimmed; a plural is a different word.
        .Select(w => w.EndsWith("'s", StringComparison.Ordinal) ? w[..^2] : w)
        .Where(w => w.Length > 0)
        .ToArray();

    /// <summary>
    /// An all-punctuation token keys as empty, so two such tokens align as equal.
    /// </summary>
    private static string Key(string token) => string.Join(' ', Words(token));

    /// <summary>Whether the phrase appears uninterrupted in the words.</summary>
    private static bool Contains(string[] words, string[] phrase)
    {
        for (int i = 0; i + phrase.Length <= words.Length; i++)
            if (phrase.AsSpan().SequenceEqual(words.AsSpan(i, phrase.Length)))
                return true;

        return false;
    }

    private static IEnumerable<(int, int, int, int, bool Same)> Align(string[] g, string[] b)
    {
        int[,] cost = new int[g.Length + 1, b.Length + 1];
        // Standard edit distance over tokens: substitution, deletion and insertion each cost one.
        for (int i = 0; i <= g.Length; i++) cost[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) cost[0, j] = j;
        for (int i = 1; i <= g.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                cost[i, j] = Math.Min(cost[i - 1, j - 1] + (g[i - 1] == b[j - 1] ? 0 : 1), Math.Min(cost[i - 1, j] + 1, cost[i, j - 1] + 1));

        List<(bool Gi, bool Bj, bool Same)> steps = [];
        for (int i = g.Length, j = b.Length; i > 0 || j > 0;)
        {
            // Equal tokens are preferred when tracing back, so matches form long runs and
            // differences stay as small as the cost allows.
            if (i > 0 && j > 0 && g[i - 1] == b[j - 1] && cost[i, j] == cost[i - 1, j - 1])
            {
                steps.Add((true, true, true));
                i--;
                j--;
            }
            else if (i > 0 && j > 0 && cost[i, j] == cost[i - 1, j - 1] + 1)
            {
                steps.Add((true, true, false));
                i--;
                j--;
            }
            else if (i > 0 && cost[i, j] == cost[i - 1, j] + 1)
            {
                steps.Add((true, false, false));
                i--;
            }
            else
            {
                steps.Add((false, true, false));
                j--;
            }
        }

        steps.Reverse();
        // Consecutive steps of the same kind merge into one run; a differing run may cover unequal
        // numbers of tokens on each side.
        for (int i = 0, j = 0, k = 0; k < steps.Count;)
        {
            bool same = steps[k].Same;
            int gStart = i, bStart = j;
            while (k < steps.Count && steps[k].Same == same)
            {
                if (steps[k].Gi) i++;
                if (steps[k].Bj) j++;
                k++;
            }

            yield return (gStart, i, bStart, j, same);
        }
    }

    /// <summary>English approximation of how a word sounds.</summary>
    private static string Phonetic(string text)
    {
        string letters = new(text.ToLowerInvariant().Where(char.IsLetter).ToArray());
        // Order matters: "ph", "ck" and "sch" fold before single 'c' becomes 'k', so "Schmidt"
        // becomes "skmidt".
        string folded = letters
            .Replace("ph", "f").Replace("ck", "k").Replace("sch", "sk")
            .Replace("sz", "s").Replace("cz", "ch")
            .Replace('c', 'k').Replace('q', 'k').Replace('z', 's').Replace('y', 'i').Replace('w', 'v');

        // "Lloyd" must sound like "Loyd"; doubled letters are not a real difference.
        System.Text.StringBuilder sb = new();
        foreach (char c in folded)
            if (sb.Length == 0 || sb[^1] != c)
                sb.Append(c);
        return sb.ToString();
    }

    private static double Similarity(string a, string b)
    {
        // An empty sound never matches; this also prevents division by zero below.
        if (a.Length == 0 || b.Length == 0)
            return 0;

        int[] previous = new int[b.Length + 1];
        int[] current = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) previous[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (int j = 1; j <= b.Length; j++)
                current[j] = Math.Min(previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1), Math.Min(previous[j] + 1, current[j - 1] + 1));
            (previous, current) = (current, previous);
        }

        // Normalised by the longer string: "lindof" against "london" is four edits over six,
        // giving about 0.33, below the default of 0.5.
        return 1 - (double)previous[b.Length] / Math.Max(a.Length, b.Length);
    }

    [GeneratedRegex("[^\\p{L}\\p{N}' ]+")]
    private static partial Regex NonWord();
}
