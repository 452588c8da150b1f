using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CommercialDictation.Domain;

/// <summary>
/// Repairs text the speaker changed their mind about.
///
/// A correction cue ("no wait", "no sorry", "wait no", "I mean", "make that") is followed by a replacement. The
/// smallest failed fragment before the cue is found and replaced: the replacement's first word repeated shortly
/// before the cue, a word of the same kind (number, day, month, name, direction, determiner, preposition), or a
/// repeated ending. A cue that fits none of these, or that reads as ordinary speech, is left alone.
///
/// "I mean" and "make that" are weak cues: they act only on shapes that are unlikely to be coincidence, and never
/// when the failed words and the replacement disagree about negation.
/// </summary>
public static partial class SelfCorrection
{
    public static string Apply(string text) => Apply(text, out _);

    public static string Apply(string text, out int fixes)
    {
        ArgumentNullException.ThrowIfNull(text);
        fixes = 0;
        if (text.Length == 0) return text;

        int start = 0;
        // Each pass either repairs and restarts or moves past an unrepaired cue, so the loop also
        // ends early once no cue remains after start.
        for (int iteration = 0; iteration < 50; iteration++)
        {
            Match? cue = Cue().Match(text, start);
            if (!cue.Success) break;
            string? repaired = TryRepair(text, cue);
            if (repaired is null)
            {
                // Keep scanning after a cue that did not repair (an idiom or negation). Otherwise a later "no"
                // in the same utterance would never be reached.
                start = cue.Index + cue.Length;
                continue;
            }
            text = repaired;
            fixes++;
            // After a successful repair the text has changed and earlier cues may now fit
            // differently, so scanning restarts from the beginning. The iteration cap of 50 bounds
            // the work when repairs keep producing new cues.
            start = 0;
        }
        return text;
    }

    /// <summary>The most words a removal may span.</summary>
    private const int MaxRemovedWords = 8;

    private static string? TryRepair(string text, Match cue)
    {
        bool mean = cue.Groups["mean"].Success;
        bool make = cue.Groups["make"].Success;
        Strength strength = mean || make ? Strength.Weak : Strength.Strong;
        string left = text[..cue.Index].TrimEnd(' ', '\t');
        string right = text[(cue.Index + cue.Length)..];
        string separator = LeadingPunctuation().Match(right).Value;
        string rest = right[separator.Length..];
        // A cue with nothing after it, or one followed by a line break, has no replacement on the
        // same line to splice in.
        if (rest.Length == 0 || separator.Contains('\n')) return null;

        bool leftEndsSentence = left.Length > 0
            && left[^1] is '.' or '!' or '?';

        bool leftClosed = left.Length > 0
            && left[^1] is '.' or '!' or '?' or ',' or ';' or ':' or '—' or '-';

        // A cue with a comma inside it ("no, wait") must also be set off by punctuation after it.
        if (cue.Groups["inner"].Success && !separator.Any(c => c is ',' or '.' or ';' or ':' or '—'))
            return null;

        // A cue right after an opening parenthesis is left alone.
        if (left.EndsWith('(')) return null;

        List<Token> leftTokens = Tokens(left);
        if (leftTokens.Count == 0) return null;
        List<Token> sentence = LastSentence(left, leftTokens);
        if (sentence.Count == 0) return null;
        List<Token> restTokens = Tokens(rest);
        // The replacement must begin at the first non-punctuation character. If rest starts with a
        // symbol that is not part of a word, the token offsets would not line up with rest.
        if (restTokens.Count == 0 || restTokens[0].Start != 0) return null;

        // Rules about the cue itself come before anything that depends on a match: "there was no wait",
        // "no wait time" and "I'm so sorry, no" are ordinary speech.
        if (cue.Groups["nowait"].Success && !leftClosed && BeforeNoWait.Contains(sentence[^1].Lower))
            return null;
        if (cue.Groups["nowait"].Success && AfterNoWait.Contains(restTokens[0].Lower))
            return null;
        if (cue.Value.StartsWith("sorry", StringComparison.OrdinalIgnoreCase)
            && BeforeSorry.Contains(sentence[^1].Lower))
            return null;

        // "I mean" often clarifies rather than retracts.
        if (mean)
        {
            // When the sentence before the cue is already complete, the cue clarifies it.
            if (leftEndsSentence) return null;
            // "what do you mean" and "when X, I mean" are not a turn.
            if (BeforeIMean.Contains(sentence[^1].Lower) && !leftClosed) return null;
            if (separator.Any(c => c is '.' or '!' or '?')) return null;
            if (Subordinate.Contains(sentence[0].Lower)
                || sentence.Any(t => Saying.Contains(t.Lower)))
                return null;
        }

        // Only the first sentence after the cue is treated as the replacement. Later sentences
        // stay in the tail.
        List<Token> first = FirstSentence(rest, restTokens);
        Edit? edit = Plan(sentence, first, rest, strength, make);
        if (edit is not { } chosen) return null;

        int cut = chosen.Cut;
        // A KeepFrom of -1 means nothing of the old clause is kept, so the discarded span runs to
        // the end of left.
        int keepEnd = chosen.KeepFrom >= 0 ? chosen.KeepFrom : left.Length;

        // The failed words that are about to go. None, or more than a correction ever spans, means no edit.
        string[] discarded = Tokens(left[cut..keepEnd].TrimEnd(',', ';', ':', '.', '?', '!', ' '))
            .Select(t => t.Lower).ToArray();
        // Zero discarded words would make the edit a pure insertion. More than MaxRemovedWords (8)
        // means the cut reached too far back to be one correction. Either way the text is left as
        // spoken.
        if (discarded.Length is > MaxRemovedWords or 0) return null;

        // A replacement that opens with every discarded word restates rather than corrects.
        string[] afterwards = first.Select(t => t.Lower).ToArray();
        // Example: "the red car no wait the red car is fine" discards "the red car", and the
        // replacement opens with the same three words, so nothing is corrected. This check applies
        // only when the replacement does not keep the rest of the clause.
        if (chosen.KeepFrom < 0 && afterwards.Length >= discarded.Length
            && discarded.SequenceEqual(afterwards[..discarded.Length]))
            return null;

        // The words named as the replacement. A replacement phrase with a finite verb is a turn, unless the
        // failed words held one too.
        string[] namedWords = left.EndsWith(',') ? Phrase(rest, first) : afterwards;
        // Skip(1) ignores the first word, because that word is what the plan matched against. A
        // finite verb later on, such as "no wait, it is late", starts a new statement unless the
        // discarded words also held a verb.
        if (chosen.KeepFrom < 0 && namedWords.Skip(1).Any(Finite.Contains)
            && !discarded.Any(Finite.Contains)) return null;

        if (strength == Strength.Weak
            && discarded.Any(IsNegation) != afterwards.Any(IsNegation))
            return null;

        string head = text[..cut].TrimEnd(' ', '\t');

        // The replacement opens a sentence when what stays before it ends one; otherwise it follows the case of
        // the words it replaces.
        string replacement = rest[..chosen.SpliceEnd];
        string tail = rest[chosen.SpliceEnd..];
        // KeepFrom and KeepTo carry the rest of the clause after the failed words. Example: "meet
        // on Monday at noon no wait Tuesday" yields "meet on Tuesday at noon".
        if (chosen.KeepFrom >= 0) replacement += left[chosen.KeepFrom..chosen.KeepTo];
        else if (left.EndsWith(',')) replacement = DropClosingComma(replacement);
        // The replacement is capitalized at the start of the text, after a line break, or after a
        // completed sentence. Otherwise its case follows the words it replaces.
        replacement = head.Length == 0 || head[^1] == '\n' || EndsSentence(head)
            ? Upper(replacement)
            : MatchCase(replacement, old: left[cut..]);

        // No space is added at the start of the text or of a line, so leading indentation and line
        // structure survive.
        string spacing = head.Length == 0 || head.EndsWith('\n') ? "" : " ";
        return head + spacing + replacement + tail;
    }

    private enum Kind { None, Number, Day, Month, Name, Direction, Determiner, Preposition }

    private readonly record struct Edit(int Cut, int KeepFrom, int KeepTo, int SpliceEnd);

    private static Edit? Plan(List<Token> clause, List<Token> sentence, string rest, Strength strength, bool make)
    {
        if (sentence.Count == 0) return null;
        Token head = sentence[0];
        // fullEnd is where the replacement sentence stops inside rest. It is the splice end when
        // the whole sentence replaces the failed words.
        int fullEnd = Math.Min(SentenceBreak(rest, sentence), rest.Length);

        // The replacement's first word repeated shortly before the cue marks where the failed words start. A weak
        // cue does not trust a leading pronoun, and "make that" never uses this shape.
        if (!make && !(strength == Strength.Weak && SubjectPronouns.Contains(head.Lower)))
            for (int j = clause.Count - 1; j >= Math.Max(0, clause.Count - (strength == Strength.Strong ? MaxRemovedWords : 4)); j--)
                if (clause[j].Lower == head.Lower)
                    // The last word said again with nothing after it is no correction.
                    return j == clause.Count - 1 && sentence.Count == 1
                        ? null
                        : new Edit(clause[j].Start, -1, -1, fullEnd);

        Kind kind = KindOf(head);
        // "make that" only corrects a number.
        if (make && kind != Kind.Number) return null;

        // A word of no known kind can only be repaired as a same ending.
        if (kind == Kind.None) return SameEnding(clause, sentence, strength, fullEnd);

        // Directions, determiners and prepositions are too common to act on after a weak cue.
        if ((kind is Kind.Direction or Kind.Determiner or Kind.Preposition) && strength == Strength.Weak) return null;

        // Otherwise back up at most four words (two after a weak cue) to a word of the same kind.
        int reach = strength == Strength.Strong ? 4 : 2;
        int removedFrom = -1;
        for (int j = clause.Count - 1; j >= Math.Max(0, clause.Count - reach); j--)
            if (KindOf(clause[j], j == 0) == kind)
            {
                removedFrom = j;
                break;
            }
        if (removedFrom < 0) return SameEnding(clause, sentence, strength, fullEnd);

        // The failed words run back over adjacent words of the same kind.
        int cutAt = removedFrom;
        while (cutAt > 0 && KindOf(clause[cutAt - 1], cutAt - 1 == 0) == kind) cutAt--;

        // The new words run over words of the same kind; a name also over further capitalized words.
        int newWords = 1;
        while (newWords < sentence.Count
            && (KindOf(sentence[newWords]) == kind || kind == Kind.Name && char.IsUpper(sentence[newWords].Word[0])))
            newWords++;
        // For names, the cut backs over capitalized words only up to the replacement's width.
        // "John Smith no wait Jane Doe" replaces both words.
        if (kind == Kind.Name) cutAt = NameStart(clause, removedFrom, newWords);

        // When the replacement is only the new words and the clause went on after the failed ones, the rest of
        // the clause is kept after the new words.
        return newWords == sentence.Count && removedFrom < clause.Count - 1
            ? new Edit(clause[cutAt].Start, clause[removedFrom].End,
                clause[^1].End, sentence[newWords - 1].End)
            : new Edit(clause[cutAt].Start, -1, -1, fullEnd);
    }

    /// <summary>Backs up while a capitalized word is adjacent, at most the replacement's own width.</summary>
    private static int NameStart(List<Token> clause, int last, int words)
    {
        int start = last;
        while (start > 0 && last - start + 1 < words && char.IsUpper(clause[start - 1].Word[0]))
            start--;
        return start;
    }

    /// <summary>
    /// The same-ending shape: every word of the replacement after its first repeats at the end of the last
    /// clause, so only the words the replacement covers go.
    /// </summary>
    private static Edit? SameEnding(List<Token> clause, List<Token> sentence,
        Strength strength, int fullEnd)
    {
        // A weak cue never acts on a same ending.
        if (strength == Strength.Weak || sentence.Count < 2 || clause.Count < sentence.Count) return null;
        int n = 0;
        // The comparison runs from the end: the replacement minus its first word must equal the
        // clause's final words. Example: "the blue house no wait red house" cuts "blue house".
        while (n < sentence.Count - 1
            && clause[^(n + 1)].Lower == sentence[^(n + 1)].Lower) n++;
        if (n != sentence.Count - 1) return null;
        // The cut starts one word before the matched ending, so the clause's word in the
        // replacement's first position is replaced as well.
        return new Edit(clause[clause.Count - sentence.Count].Start, -1, -1, fullEnd);
    }

    // Numerals, also with a currency sign, percent, ordinal or time suffix, and number words are numbers.
    // "May" and "March" are months only when capitalized away from a sentence start.
    private static Kind KindOf(Token token, bool sentenceStart = false)
    {
        string word = token.Lower;
        if (Digits().IsMatch(token.Word) || NumberWords.Contains(word)) return Kind.Number;
        if (Days.Contains(word)) return Kind.Day;
        // Lowercase "may" and "march" are usually a verb, and at a sentence start the capital
        // proves nothing, so neither counts as a month there.
        if (Months.Contains(word) && (word is not ("may" or "march") || (char.IsUpper(token.Word[0]) && !sentenceStart)))
            return Kind.Month;
        if (Directions.Contains(word)) return Kind.Direction;
        if (Determiners.Contains(word)) return Kind.Determiner;
        if (Prepositions.Contains(word)) return Kind.Preposition;
        // A capitalized word that is not everyday English, away from a sentence start and other than "I",
        // is treated as a name.
        return sentenceStart || !char.IsUpper(token.Word[0])
            || word == "i" || word.StartsWith("i'", StringComparison.Ordinal) || word.StartsWith("i\u2019", StringComparison.Ordinal)
            ? Kind.None
            : Capitalization.IsEverydayWord(word) ? Kind.None : Kind.Name;
    }

    private static bool IsNegation(string word)
        => Negations.Contains(word) || word.EndsWith("n't", StringComparison.Ordinal) || word.EndsWith("n\u2019t", StringComparison.Ordinal);

    private static List<Token> Tokens(string text) => Word().Matches(text)
        .Select(m => new Token(m.Index, m.Index + m.Length, m.Value)).ToList();

    /// <summary>
    /// The sentence immediately before the cue: the tokens after the last line break or the last
    /// <c>.</c>, <c>!</c> or <c>?</c> that ends a sentence.
    /// </summary>
    private static List<Token> LastSentence(string left, List<Token> tokens)
    {
        // Trailing punctuation is skipped so that the mark ending the clause just before the cue
        // is not read as a sentence boundary. The loop stops before index 0, and i + 1 is always
        // within left.
        int end = left.TrimEnd(',', ';', ':', '.', '?', '!', ' ', '\t').Length;
        int start = 0;
        for (int i = end - 1; i > 0; i--)
        {
            if (left[i] == '\n') { start = i + 1; break; }
            // A sentence ends with the ending mark followed by whitespace; a decimal point is followed by a
            // digit. Do not treat the mark as a boundary when the word it ends is an abbreviation such as
            // "Mr", "Dr" or "No", so "No. 3" stays in the same sentence.
            if (left[i] is '.' or '!' or '?' && char.IsWhiteSpace(left[i + 1]))
            {
                Token? ended = tokens.LastOrDefault(t => t.End <= i);
                // A mark after an abbreviation such as "Dr." continues the sentence, and the scan
                // keeps going backwards.
                if (ended is null || !Abbreviations.Contains(ended.Lower)) { start = i + 1; break; }
            }
        }
        return tokens.Where(t => t.Start >= start).ToList();
    }

    private static List<Token> FirstSentence(string rest, List<Token> tokens)
    {
        int end = SentenceBreak(rest, tokens);
        return tokens.Where(t => t.Start < end).ToList();
    }

    private static int SentenceBreak(string rest, List<Token> tokens)
    {
        for (int i = 0; i < rest.Length; i++)
        {
            if (rest[i] == '\n') return i;
            // A mark at the very end of rest counts as a sentence end, the same as one followed by
            // whitespace.
            if (rest[i] is '.' or '!' or '?'
                && (i + 1 >= rest.Length || char.IsWhiteSpace(rest[i + 1])))
            {
                // A full stop after an abbreviation such as "dr." or "no." does not end the sentence.
                Token? ended = tokens.LastOrDefault(t => t.End <= i);
                if (ended is null || !Abbreviations.Contains(ended.Lower)) return i;
            }
        }
        return rest.Length;
    }

    /// <summary>
    /// How the speaker named the replacement: the words before the first comma when there are one to four of
    /// them, otherwise the whole sentence.
    /// </summary>
    private static string[] Phrase(string rest, List<Token> sentence)
    {
        int comma = rest.IndexOf(',');
        List<Token> phrase = comma < 0 ? sentence : sentence.Where(t => t.End <= comma).ToList();
        int n = phrase.Count;
        // No words before the comma, or more than four, means the comma is not closing a short
        // replacement, so the whole sentence is used.
        return (n > 0 && n <= 4 ? phrase : sentence).Select(t => t.Lower).ToArray();
    }

    /// <summary>Drops the first comma of a replacement when at most four words come before it.</summary>
    private static string DropClosingComma(string replacement)
    {
        int comma = replacement.IndexOf(',');
        int words = Tokens(replacement).Count(t => t.End <= comma);
        // This mirrors Phrase, so the comma inside "2,500" is no closing comma. Example: after "on
        // Monday," the replacement "Tuesday, then lunch" becomes "Tuesday then lunch", and the
        // comma that stays after the old clause takes its place.
        return comma < 0 || words is 0 or > 4
            ? replacement
            : replacement[..comma] + replacement[(comma + 1)..];
    }

    /// <summary>
    /// Whether the text as it stands already ends a sentence: it ends with <c>.</c>, <c>!</c> or <c>?</c>
    /// that does not close an abbreviation.
    /// </summary>
    private static bool EndsSentence(string text)
    {
        string trimmed = text.TrimEnd();
        if (trimmed.Length == 0 || trimmed[^1] is not ('.' or '!' or '?')) return false;
        Token? last = Tokens(trimmed).LastOrDefault();
        return last == null || !Abbreviations.Contains(last.Lower);
    }

    private static string Upper(string text) => text.Length == 0 ? text
        : char.ToUpperInvariant(text[0]) + text[1..];

    private static string MatchCase(string replacement, string old)
    {
        Match word = Word().Match(replacement);
        if (!word.Success || word.Index != 0 || !char.IsUpper(replacement[0])) return replacement;
        // A capital on a word that is not everyday English belongs to the word itself.
        if (!Capitalization.IsEverydayWord(word.Value.ToLowerInvariant())) return replacement;

        // The capital is kept when the replaced words were capitalized too.
        if (char.IsUpper(old.TrimStart()[0])) return replacement;
        return char.ToLowerInvariant(replacement[0]) + replacement[1..];
    }

    /// <summary>
    /// The sets are matched ordinally against lowercased tokens, so every entry must be written in
    /// lowercase.
    /// </summary>
    private static HashSet<string> Set(string words) =>
        new(words.Split(' '), StringComparer.Ordinal);

    [GeneratedRegex(@"(?<![\p{L}\p{N}'’])(?:(?<nowait>no(?<inner>,)? wait)|no(?<inner>,)? weight(?=[,.])|wait(?<inner>,)? no|no(?<inner>,)? sorry|sorry(?<inner>,)? no|(?:no|sorry),? I mean|(?<mean>I mean)|(?<make>make that))(?![\p{L}\p{N}'’])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Cue();

    [GeneratedRegex(@"^[\s,.;:!?—–-]*")]
    private static partial Regex LeadingPunctuation();

    /// <summary>
    /// A word may hold inner punctuation such as "3.5", "don't" or "e-mail", and may carry a
    /// leading "$" or a trailing "%".
    /// </summary>
    [GeneratedRegex(@"\$?[\p{L}\p{N}]+(?:[.,:'’\-/][\p{L}\p{N}]+)*%?")]
    private static partial Regex Word();

    /// <summary>
    /// Numerals may carry separators and a suffix: "$1,200", "3:30pm", "21st" and "50%" all count
    /// as numbers.
    /// </summary>
    [GeneratedRegex(@"^\$?\d[\d,.:]*(?:%|st|nd|rd|th|am|pm)?$", RegexOptions.IgnoreCase)]
    private static partial Regex Digits();

    private static readonly HashSet<string> NumberWords = Set(
        "zero one two three four five six seven eight nine ten eleven twelve thirteen fourteen fifteen " +
        "sixteen seventeen eighteen nineteen twenty thirty forty fifty sixty seventy eighty ninety " +
        "hundred thousand million billion first second third fourth fifth sixth seventh eighth ninth tenth " +
        "eleventh twelfth half");

    private static readonly HashSet<string> Days = Set(
        "monday tuesday wednesday thursday friday saturday sunday today tomorrow tonight yesterday");

    private static readonly HashSet<string> Months = Set(
        "january february march april may june july august september october november december");

    private static readonly HashSet<string> Directions = Set(
        "left right up down north south east west before after above below");

    private static readonly HashSet<string> Determiners = Set("the a an this that these those my your his her our their");

    private static readonly HashSet<string> Prepositions = Set("at in on to from by with for into onto over under");

    private static readonly HashSet<string> SubjectPronouns = Set("i you he she we they it there this that");

    private static readonly HashSet<string> Negations = Set("not no never none nobody nothing cannot without");

    /// <summary>
    /// Finite verbs and their contractions: a replacement phrase holding one reads as a new turn rather than a
    /// correction.
    /// </summary>
    private static readonly HashSet<string> Finite = Set(
        "is are was were am be been has have had will would can could shall should may might must do does did " +
        "isn't aren't wasn't weren't hasn't haven't hadn't won't wouldn't can't couldn't shouldn't don't doesn't " +
        "didn't it's he's she's we're they're i'm");

    // A full stop after one of these does not end a sentence.
    private static readonly HashSet<string> Abbreviations = Set("dr mr mrs ms prof st no vs");

    /// <summary>Words after which "no wait" belongs to the sentence ("there was no wait") rather than correcting it.</summary>
    private static readonly HashSet<string> BeforeNoWait = Set(
        "is was are were be been isn't wasn't there there's had has have having with without little any " +
        "zero a the");

    /// <summary>Mirrors <see cref="BeforeNoWait"/>: before these, "no wait" is a noun phrase ("no wait time").</summary>
    private static readonly HashSet<string> AfterNoWait = Set("time times list lists staff period periods state");

    /// <summary>An apology after these ("I'm so sorry") is not a correction cue.</summary>
    private static readonly HashSet<string> BeforeSorry = Set(
        "i'm i’m am so very really was were are be terribly truly awfully feel felt");

    /// <summary>Words after which "I mean" is part of the sentence ("what do you mean") rather than a cue.</summary>
    private static readonly HashSet<string> BeforeIMean = Set("what which that whatever know see understand by if when as than do did don't didn't because so and but");

    /// <summary>A clause opening with one of these makes "I mean" a clarification.</summary>
    private static readonly HashSet<string> Subordinate = Set("when whenever if where wherever while unless although though because since by");

    /// <summary>Reported speech in the sentence before the cue makes "I mean" part of what was said.</summary>
    private static readonly HashSet<string> Saying = Set("say says said saying");

    private sealed record Token(int Start, int End, string Word)
    {
        public string Lower => Word.ToLowerInvariant();
    }

    private enum Strength { Strong, Weak }
}
