using System.Text;
using System.Text.RegularExpressions;

namespace CommercialDictation.Speech
{
    /// <summary>Joins the transcribed pieces of one utterance back into a single text.</summary>
    public static partial class SegmentJoiner
    {
        // Words that only ever stand after a noun. A full stop before one of them
        // means the sentence did not end where it was cut.
        private static readonly HashSet<string> Continuations = new HashSet<string>(StringComparer.Ordinal)
        { "of", "than", "which", "whom", "whose", "from" };

        // "Mr." followed by a name is not a sentence end.
        private static readonly HashSet<string> Abbreviations = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "mr.", "mrs.", "ms.", "dr.", "prof.", "st.", "no.", "vs.", "etc.", "e.g.", "i.e.", "a.m.", "p.m.", "inc.", "ltd.", "co.", "jr.", "sr." };

        /// <summary>
        /// Each flag becomes a boundary with a long pause and nothing known about the sentence, so
        /// only paragraph breaks are affected.
        /// </summary>
        public static string Join(IReadOnlyList<string> pieces, bool repairBreaks = true, IReadOnlyList<bool>? paragraphBefore = null)
            => Join(pieces, repairBreaks, paragraphBefore?.Select(p => new Boundary(p, null, false)).ToList());

        public static string Join(IReadOnlyList<string> pieces, bool repairBreaks, IReadOnlyList<Boundary>? boundaries)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < pieces.Count; i++)
            {
                // A null or blank piece is skipped and adds no separator, so boundaries stay
                // indexed by piece position, not by emitted text.
                var piece = pieces[i]?.Trim() ?? "";
                if (piece.Length == 0) continue;
                if (sb.Length > 0)
                {
                    var between = boundaries != null && i < boundaries.Count ? boundaries[i] : null;
                    // When the boundary says the sentence carries on across the
                    // cut, the full stop before it was ours, not the speaker's.
                    if (between is { SentenceContinues: true } && sb[^1] == '.')
                    {
                        // Drops the full stop so the two pieces read as one sentence; the space is
                        // still appended below.
                        sb.Length--;
                        if (between.LowercaseStart && char.IsUpper(piece[0]))
                        {
                            var lower = char.ToLowerInvariant(piece[0]);
                            piece = lower + piece[1..];
                        }
                    }

                    // One space between sentences. A paragraph ends with a full
                    // stop, a question, or an exclamation - never a bare word, so a
                    // break that lands mid-sentence gets no blank line at all.
                    var endsSentence = sb[^1] is '.' or '?' or '!';
                    // A blank line is written only after a long pause, when the sentence is not
                    // known to continue, and the text so far ends a sentence; otherwise a single
                    // space.
                    sb.Append(between is { LongPause: true, SentenceContinues: not true } && endsSentence ? "\n\n" : " ");
                }

                sb.Append(piece);
            }

            var text = sb.ToString();
            if (!repairBreaks) return text;
            return RepairSentenceBreaks(text);
        }

        /// <summary>
        /// Rejoins a sentence the speaker did not end.
        ///
        /// After "The bill was not." the model closes the sentence, because
        /// that is a complete grammatical thing to say. A full stop followed by
        /// a lower-case word, or by a word that cannot start a sentence, is a
        /// break the cut chose for us.
        /// </summary>
        private static string RepairSentenceBreaks(string text)
        {
            // Splits only on whitespace after a full stop; "?" and "!" are never split, so only
            // full stops are judged here.
            var sentences = SentenceEnd().Split(text).ToList();
            if (sentences.Count < 2) return text;

            for (var i = 0; i < sentences.Count - 1; i++)
            {
                var before = sentences[i];
                var after = sentences[i + 1];
                // An ellipsis is a trailing-off, not a cut, so it is left as spoken.
                if (!before.EndsWith('.') || before.EndsWith("...", StringComparison.Ordinal)) continue;

                // Abbreviations end in a full stop and carry on: "Mr. Lee said".
                var lastWord = before[(before.LastIndexOf(' ') + 1)..];
                if (Abbreviations.Contains(lastWord)) continue;

                var opens = new string(after.TakeWhile(char.IsLetter).ToArray());
                // A piece opening with a digit or symbol gives an empty word and is left alone;
                // "I" is upper case but still starts sentences.
                if (opens.Length == 0 || opens == "I") continue;

                var lower = char.IsLower(opens[0]);
                var continuation = Continuations.Contains(opens.ToLowerInvariant());
                // Only a lower-case opening or a listed continuation word ("of", "than") counts as
                // evidence the break was ours.
                if (!lower && !continuation) continue;

                // "U.S.A." is an abbreviation, not a word in the middle of a thought.
                if (!lower && opens.Length > 1 && opens.All(char.IsUpper)) continue;

                // Removes the full stop and lowers the next letter: "The bill was not. of course"
                // becomes "The bill was not of course".
                sentences[i] = before[..^1];
                sentences[i + 1] = char.ToLowerInvariant(after[0]) + after[1..];
            }

            // Rejoining with single spaces replaces any tabs or runs of spaces found after full
            // stops.
            return string.Join(' ', sentences);
        }

        [GeneratedRegex(@"(?<=\.)[ \t]+")]
        private static partial Regex SentenceEnd();
    }
}
