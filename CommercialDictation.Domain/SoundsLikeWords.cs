using System.Text.RegularExpressions;

namespace CommercialDictation.Domain;

/// <summary>
/// Fixes saved words that speech recognition mangles <i>phonetically</i>. A mishearing
/// can sound close to the word while being spelled far from it, so the words are matched
/// on <b>sound</b> rather than spelling: both sides are turned into a phonetic key, and
/// the edit distance is taken between the keys and between their consonant skeletons.
/// Letters spelled out as capitals ("C T B") are read as the names of the letters before
/// they are compared.
/// </summary>
public static partial class SoundsLikeWords
{
    public sealed record Result(string Text, int Changes);

    /// <summary>
    /// Balanced is also the default threshold Apply takes. A lower threshold accepts looser
    /// matches, so Strong replaces more.
    /// </summary>
    public static double Threshold(VocabularyStrength strength) => strength switch
    {
        VocabularyStrength.Gentle => 0.84,
        VocabularyStrength.Strong => 0.74,
        _ => 0.78,
    };

    public static Result Apply(
        string text,
        IEnumerable<string> savedWords,
        Func<string, bool> isKnownWord,
        double threshold = 0.78)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(savedWords);

        // Only saved words with at least six letters are used. Duplicates that differ only in case
        // keep the first spelling given. The span is the word count, which sets the window sizes
        // tried below.
        var terms = savedWords
            .Select(w => w.Trim())
            .Where(w => Letters(w).Length >= 6)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(w => (word: w, key: Key(w), skeleton: Skeleton(Key(w)), span: w.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length))
            .ToArray();

        // A missing known-word check means nothing is changed, not an error.
        if (terms.Length == 0 || text.Length == 0 || isKnownWord is null)
        {
            return new Result(text, 0);
        }

        var tokens = Token().Matches(text).ToArray();
        var known = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        var edits = new List<(int Start, int End, string Replacement)>();
        for (var i = 0; i < tokens.Length; i++)
        {
            // Skips a token already inside the last replacement.
            if (edits.Count > 0 && edits[^1].End > tokens[i].Index)
            {
                continue;
            }

            (int Length, string Word, double Score)? best = null;
            var exact = false;
            foreach (var term in terms)
            {
                // Windows run from one word fewer to three more than the term, and never more than
                // five tokens. For a one-word term that is 1 to 4 tokens.
                for (var length = Math.Max(1, term.span - 1); length <= Math.Min(5, term.span + 3) && i + length <= tokens.Length; length++)
                {
                    var window = tokens.Skip(i).Take(length).Select(t => t.Value).ToArray();

                    // One spare word is allowed, plus one for each spelled-out letter.
                    if (length > term.span + 1 + window.Count(SpelledLetters.IsLetterToken))
                    {
                        // Longer windows only add words, so the rest of the lengths for this term
                        // are skipped.
                        break;
                    }

                    var heard = string.Join(' ', window);

                    // The saved word is already there as written: nothing to fix here.
                    if (string.Equals(heard, term.word, StringComparison.OrdinalIgnoreCase))
                    {
                        exact = true;
                        // If any window already equals a saved word, the token is left alone for
                        // every term.
                        break;
                    }

                    var key = SpokenKey(heard);

                    // A phrase of very different length is a new sentence, not the
                    // word; the keys cannot reach across that gap.
                    if (Math.Abs(key.Length - term.key.Length) > Math.Max(3, term.key.Length / 3))
                    {
                        continue;
                    }

                    var score = Score(key, term.key, term.skeleton);

                    // A longer phrase that matches as well without its first or last word
                    // only carries padding; the shorter phrase is matched on its own.
                    if (length > term.span && window.Length > 1 &&
                        (Score(SpokenKey(string.Join(' ', window[1..])), term.key, term.skeleton) >= score - 0.05 ||
                         Score(SpokenKey(string.Join(' ', window[..^1])), term.key, term.skeleton) >= score - 0.05))
                    {
                        continue;
                    }

                    // A phrase made only of known words needs a far stronger match
                    // before it is replaced.
                    var plainWord = window.All(IsKnownSpokenWord);
                    // A match of more than one word needs at least 0.9, unless some word in it is
                    // unknown. A single known word is never replaced.
                    var needed = term.span > 1 || length > 1
                        ? score >= Math.Max(0.9, threshold) || score >= threshold && !plainWord
                        : score >= threshold && !plainWord;

                    // A strict comparison means the first term reaching the top score wins a tie.
                    if (needed && (best is null || score > best.Value.Score))
                    {
                        best = (length, term.word, score);
                    }
                }

                if (exact)
                {
                    break;
                }
            }

            if (exact)
            {
                continue;
            }

            if (best is { } found)
            {
                // The replaced range runs from the first token's start to the last token's end.
                // Any spaces or punctuation between those tokens are replaced too.
                edits.Add((tokens[i].Index, tokens[i + found.Length - 1].Index + tokens[i + found.Length - 1].Length,
                    MatchCase(found.Word, tokens[i].Value, text, tokens[i].Index)));
                // Together with the loop's own increment, this moves past every token just
                // consumed.
                i += found.Length - 1;
            }
        }

        if (edits.Count == 0)
        {
            return new Result(text, 0);
        }

        var result = new System.Text.StringBuilder(text);
        // Edits are in ascending order and do not overlap. Applying them from the end keeps the
        // earlier start indexes valid.
        foreach (var edit in ((IEnumerable<(int Start, int End, string Replacement)>)edits).Reverse())
        {
            result.Remove(edit.Start, edit.End - edit.Start).Insert(edit.Start, edit.Replacement);
        }

        return new Result(result.ToString(), edits.Count);

        bool IsKnownCached(string word)
        {
            if (!known.TryGetValue(word, out var isKnown))
            {
                // Each distinct word, ignoring case, is checked only once per call.
                return known[word] = isKnownWord(word);
            }

            return isKnown;
        }

        bool IsKnownSpokenWord(string word) => !SpelledLetters.IsLetterToken(word) && IsKnownCached(word);
    }

    /// <summary>
    /// Capitalises the saved word when it opens the text or follows the end of a
    /// sentence; otherwise it goes in exactly as saved.
    /// </summary>
    private static string MatchCase(string written, string heard, string text, int index)
    {
        var before = text[..index].TrimEnd(' ');
        // Only spaces are skipped when looking back, so a sentence end or a line break followed by
        // spaces still counts as a beginning, and so do spaces that open the text.
        var beginning = before.Length == 0 || before[^1] is '\n' or '.' or '!' or '?';
        return beginning && char.IsLower(written[0]) ? char.ToUpperInvariant(written[0]) + written[1..] : written;
    }

    private static string Letters(string text) => new(text.Where(char.IsLetter).ToArray());

    private static string SpokenKey(string heard) => Key(SpelledLetters.Spoken(heard));

    internal static string Key(string text)
    {
        var letters = Letters(text.ToLowerInvariant());
        var sounds = new System.Text.StringBuilder(letters.Length);

        for (var i = 0; i < letters.Length; i++)
        {
            var c = letters[i];

            // "ph" is a single sound, written as f.
            if (c == 'p' && i + 1 < letters.Length && letters[i + 1] == 'h')
            {
                sounds.Append('f');
                i++;
                continue;
            }

            // The look-ahead is the next letter of the input, or '\0' at the end. So a final c
            // always becomes k.
            sounds.Append((c, i + 1 < letters.Length ? letters[i + 1] : '\0') switch
            {
                ('c', 'e' or 'i' or 'y') => 's',
                ('c', _) => 'k',
                ('q', _) => 'k',
                ('z', _) => 's',
                ('y', _) => 'i',
                ('w', _) => 'v',
                _ => c,
            });
        }

        // Runs of the same sound collapse to one. For example, "committee" becomes "komite".
        var key = new System.Text.StringBuilder(sounds.Length);
        foreach (var sound in sounds.ToString())
        {
            if (key.Length == 0 || key[^1] != sound)
            {
                key.Append(sound);
            }
        }

        return key.ToString();
    }

    /// <summary>
    /// The average similarity of the whole keys and of their consonant skeletons.
    /// </summary>
    private static double Score(string key, string termKey, string termSkeleton) =>
        (Similarity(key, termKey) + Similarity(Skeleton(key), termSkeleton)) / 2;

    private static string Skeleton(string key) => new(key.Where(c => c is not ('a' or 'e' or 'i' or 'o' or 'u')).ToArray());

    private static double Similarity(string a, string b)
    {
        if (a.Length == 0 || b.Length == 0)
        {
            return 0;
        }

        var previous = Enumerable.Range(0, b.Length + 1).ToArray();
        var current = new int[b.Length + 1];

        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                current[j] = Math.Min(previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1), Math.Min(previous[j] + 1, current[j - 1] + 1));
            }

            (previous, current) = (current, previous);
        }

        // The score is 1 minus edit distance divided by the longer length. For "komite" against
        // "komiti" that is 1 - 1/6 ≈ 0.83. An empty side scores 0.
        return 1 - (double)previous[b.Length] / Math.Max(a.Length, b.Length);
    }

    /// <summary>
    /// A token starts with a letter and may go on with letters, apostrophes or hyphens. Digits
    /// split or end tokens.
    /// </summary>
    [GeneratedRegex(@"[\p{L}][\p{L}'’\-]*")]
    private static partial Regex Token();
}
