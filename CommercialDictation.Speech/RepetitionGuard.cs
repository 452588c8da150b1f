using System.Text.RegularExpressions;

namespace CommercialDictation.Speech
{
    /// <summary>
    /// Catches the decoder getting stuck repeating itself - a known Parakeet
    /// failure mode.
    /// </summary>
    public static partial class RepetitionGuard
    {
        // A letter repeated 4+ times in a row. Dictation has no reason to contain this.
        [GeneratedRegex(@"(\p{L})\1{3,}", RegexOptions.IgnoreCase)]
        private static partial Regex SameLetterRun();

        // A one-to-three letter word repeated 4+ times, separated by spaces or
        // punctuation as in "a, a, a, a".
        [GeneratedRegex(@"\b(?<w>\p{L}{1,3})\b(?:[\s,.;:-]+\k<w>\b){3,}", RegexOptions.IgnoreCase)]
        private static partial Regex SameShortWordRun();

        // Either kind of stutter means the decoder got stuck.
        public static bool IsStuck(string text) => SameLetterRun().IsMatch(text) || SameShortWordRun().IsMatch(text);

        /// <summary>
        /// Tidies a piece that holds a stutter.
        /// The model can emit a bare run of letters for a short vowel; the letter
        /// itself is what was said, so it is kept - a single letter word is real.
        /// </summary>
        public static string Clean(string text)
        {
            // "a, a, a, a" → "a", before the single letters are judged.
            text = SameShortWordRun().Replace(text, m => m.Groups["w"].Value);
            // A word made of one repeated letter is that letter: "bbbb" → "b".
            text = OneLetterWord().Replace(text, m => m.Value[..1]);
            // A run inside a longer word is cut down to two letters.
            text = SameLetterRun().Replace(text, m => m.Value[..2]);
            // Collapsing runs can leave doubled spaces where words were removed; they are squeezed
            // to one and the ends trimmed.
            return MultipleSpaces().Replace(text, " ").Trim();
        }

        /// <summary>
        /// Unlike SameLetterRun this needs word boundaries on both sides, so "bbbb" alone becomes
        /// "b" while "goooood" is left for the two-letter cut.
        /// </summary>
        [GeneratedRegex(@"\b(\p{L})\1{3,}\b", RegexOptions.IgnoreCase)]
        private static partial Regex OneLetterWord();

        [GeneratedRegex(@" {2,}")]
        private static partial Regex MultipleSpaces();
    }
}
