using System.Text;
using System.Text.RegularExpressions;

namespace CommercialDictation.Domain;

/// <summary>
/// Turns spoken editing commands into edits — "scratch that" deletes the sentence
/// just said, "delete last word" removes the last word.
///
/// "Literally scratch that" types "scratch that" — the word "literally" is a way
/// out of what would otherwise be a command.
/// </summary>
public static partial class VoiceEditing
{
    // What a "literally" caught in front of a command is protected with — a zero-width
    // mark after each character, so the command no longer matches and the spoken words
    // come back once the mark is removed.
    private const char Keep = '\u200C';

    /// <summary>Deletion commands have two spellings; word-level ones act on a single word.</summary>
    private static readonly (string Phrase, Action Action)[] Commands =
    {
        ("scratch that", Action.Scratch),
        ("strike that", Action.Scratch),
        ("delete last word", Action.DeleteWord),
        ("scratch last word", Action.DeleteWord),
        ("capitalize that", Action.Capitalize),
        ("all caps that", Action.Uppercase),
        ("uppercase that", Action.Uppercase)
    };

    /// <summary>
    /// Applies every command in the text, in the order spoken, and returns the result with the
    /// protective marks removed.
    /// </summary>
    public static string Apply(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length == 0) return text;

        // "Literally" protects the words after it: "literally scratch that" types
        // "scratch that". Without the word spoken the command works as ever.
        foreach (var (phrase, _) in Commands)
            text = Rule("(?<![\\p{L}\\p{N}'])literally[,.]?\\s+(" + Words(phrase) + ")(?![\\p{L}\\p{N}'])")
                .Replace(text, match => Protect(match.Groups[1].Value));

        // Each pass removes one command phrase, so any text ends within its own command count; the
        // 200 cap bounds the work per update.
        for (var step = 0; step < 200; step++)
        {
            // Find the command spoken first in this update.
            Match? command = null;
            var action = Action.Scratch;
            foreach (var (phrase, kind) in Commands)
            {
                // Keep counts as part of a word on both sides, so a protected phrase can never
                // match as a command.
                var match = Rule("(?<![\\p{L}\\p{N}'" + Keep + "])" + Words(phrase) + "(?![\\p{L}\\p{N}'" + Keep + "])[,;:.!?]?").Match(text);
                if (!match.Success) continue;
                // The earliest match wins, and on equal index the command listed first keeps it.
                if (command is not null && match.Index >= command.Index) continue;
                command = match;
                action = kind;
            }
            if (command is null) break;

            // Only spaces and tabs are trimmed, so a line break spoken before or after a command
            // survives the edit.
            var before = text[..command.Index].TrimEnd(' ', '\t');
            var after = text[(command.Index + command.Length)..].TrimStart(' ', '\t');
            before = action switch
            {
                Action.Scratch => RemoveSentence(before),
                Action.DeleteWord => RemoveLastWord(before),
                Action.Capitalize => ChangeLastWord(before, word => char.ToUpperInvariant(word[0]) + word[1..]),
                _ => ChangeLastWord(before, word => word.ToUpperInvariant())
            };
            text = Join(before, after);
        }
        // Removing the marks last turns a protected phrase back into the plain words that were
        // spoken.
        return text.Replace(Keep.ToString(), "");
    }

    /// <summary>
    /// Removes the last sentence or clause, together with the punctuation that closed it.
    /// Truncation is always acceptable here — the speaker said the text was wrong.
    /// </summary>
    private static string RemoveSentence(string before)
    {
        var text = before.TrimEnd();
        if (text.Length == 0) return "";

        var scratchedEnding = EndsSentence(text);
        // After a full sentence, its closing marks go so the search below finds the sentence
        // before it; otherwise a trailing clause comma goes instead.
        text = scratchedEnding ? text.TrimEnd('.', '?', '!', '”', '’', '"', '\'', ')') : text.TrimEnd(' ', ',', ';', ':');

        var keep = 0;
        for (var i = text.Length - 1; i >= 0; i--)
        {
            // A line break always bounds the scratch, so an earlier paragraph is never removed.
            if (text[i] == '\n') { keep = i + 1; break; }

            var closes = text[i] is '.' or '?' or '!';
            // A clause comma only closes the scratched part when what was scratched
            // did not end a sentence.
            var clause = !scratchedEnding && text[i] is ',' or ';' or ':';
            // A mark only counts when followed by whitespace, so "3.5" or "e.g." inside the
            // sentence does not cut it short.
            if (!(closes || clause) || i + 1 >= text.Length || !char.IsWhiteSpace(text[i + 1])) continue;
            keep = i + 1;
            break;
        }
        return text[..keep].TrimEnd(' ', '\t');
    }

    /// <summary>
    /// "Delete last word" removes the final word, tidying the comma it leaves behind.
    /// </summary>
    private static string RemoveLastWord(string before)
    {
        var match = LastWord().Match(before);
        if (!match.Success) return before;
        var text = before[..match.Index].TrimEnd(' ', '\t');
        // One trailing comma or semicolon goes too: "red, green" minus "green" gives "red".
        return text.EndsWith(',') || text.EndsWith(';') ? text[..^1] : text;
    }

    /// <summary>
    /// Changes the last word's case, leaving whatever followed it — a comma, a full
    /// stop — where it stood. "Capitalize that" after "hello." gives "Hello.", not
    /// "Hello".
    /// </summary>
    private static string ChangeLastWord(string before, Func<string, string> change)
    {
        var match = LastWord().Match(before);
        if (!match.Success) return before;
        var word = match.Groups["word"];
        return before[..word.Index] + change(word.Value) + before[(word.Index + word.Length)..];
    }

    /// <summary>
    /// Joins what was before a command to what followed it, capitalising what came
    /// after when the sentence it started has ended.
    /// </summary>
    private static string Join(string before, string after)
    {
        // "Hello. scratch that now" keeps "Hello." and restarts with "Now"; after nothing or a
        // line break the same capital applies.
        if (after.Length > 0 && (before.Length == 0 || EndsSentence(before) || before.EndsWith('\n'))
            && char.IsLower(after[0]))
            after = char.ToUpperInvariant(after[0]) + after[1..];

        if (before.Length == 0) return after;
        if (after.Length == 0) return before;

        // No space goes before punctuation or around a line break, so "word" plus ", next" gives
        // "word, next".
        var gap =
            before.EndsWith('\n') || after.StartsWith('\n') ||
            (after[0] is ',' or '.' or ';' or ':' or '?' or '!');
        return before + (gap ? "" : " ") + after;
    }

    /// <summary>Whether the text ends a sentence, looking past closing quotes and brackets.</summary>
    private static bool EndsSentence(string text)
    {
        var trimmed = text.TrimEnd().TrimEnd('\'', '"', ')', '”', '’');
        return trimmed.Length > 0 && trimmed[^1] is '.' or '?' or '!';
    }

    /// <summary>
    /// A phrase as a pattern tolerant of how recognition writes it — "all caps" arrives
    /// as "all caps", "all-caps" or "all, caps" and words are not always separated by a
    /// space alone.
    /// </summary>
    private static string Words(string phrase) =>
        string.Join("[,.]?[\\s\\-]+", phrase.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Regex.Escape));

    /// <summary>
    /// The 250 ms timeout makes a pathological input throw RegexMatchTimeoutException instead of
    /// hanging.
    /// </summary>
    private static Regex Rule(string pattern) => new(pattern,
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));

    /// <summary>
    /// "ab" becomes "a", mark, "b", mark.
    /// </summary>
    private static string Protect(string words)
    {
        var sb = new StringBuilder();
        foreach (var c in words) sb.Append(c).Append(Keep);
        return sb.ToString();
    }

    /// <summary>
    /// The last word of a text, with whatever punctuation and space follows it.
    /// </summary>
    [GeneratedRegex("(?<word>[\\p{L}\\p{N}][\\p{L}\\p{N}'’\\-]*)[^\\s\\p{L}\\p{N}]*\\s*$")]
    private static partial Regex LastWord();

    private enum Action { Scratch, DeleteWord, Capitalize, Uppercase }
}
