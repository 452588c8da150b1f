using System.Text.RegularExpressions;

namespace CommercialDictation.Domain;

/// <summary>
/// Turns one recognized transcript into two layouts: one with every correction applied, and one
/// where self-corrections are undone for comparison.
/// </summary>
public static class DictationFormatter
{
    /// <summary>
    /// Matches a dollar sign glued to a letter or clause punctuation and followed by a digit, so
    /// "total$5" becomes "total $5".
    /// </summary>
    private static readonly Regex SpaceBeforeMoney = new(@"(?<=[\p{L},;:])\$(?=\d)", RegexOptions.Compiled);

    public static FormattedDictation Format(string recognized, IReadOnlyList<VocabularyEntry> entries,
        Preferences? options = null, Func<string, bool>? isKnownWord = null)
    {
        ArgumentNullException.ThrowIfNull(recognized);
        ArgumentNullException.ThrowIfNull(entries);
        // With no preferences given, formatting runs with the Preferences defaults, not with the
        // user's saved settings.
        options ??= new Preferences();

        // Only Word entries feed capitalization and near-miss matching; other entry kinds reach
        // the later steps through the full list.
        var savedWords = entries.Where(e => e.Kind == EntryKind.Word).Select(e => e.Spoken).ToArray();

        // Speakers run spoken controls to what they dictate, "$5" included.
        recognized = SpaceBeforeMoney.Replace(recognized, " $");
        var sentences = options.TidyCapitals ? Capitalization.Tidy(recognized, savedWords) : recognized;
        if (options.RemoveFillers)
        {
            sentences = FillerWords.Remove(sentences);
        }

        if (options.EditingCommands)
        {
            sentences = VoiceEditing.Apply(sentences);
        }

        // Kept from before self-correction so a second layout can be shaped without the resolved
        // corrections.
        var withResolved = sentences;
        var corrections = 0;
        if (options.SelfCorrections)
        {
            sentences = SelfCorrection.Apply(sentences, out corrections);
        }

        // Punctuation and lists are shaped before near-miss matching, so saved words are compared
        // against the shaped text.
        sentences = Shape(sentences, entries, options);

        // Near-miss fixes only ever touch what was heard, so they sit before auto corrections and
        // before the layout options that render words as something else.
        var safe = SoundsLikeWords.Apply(sentences, savedWords.Select(Capitalization.SavedForm), isKnownWord,
            SoundsLikeWords.Threshold(options.VocabularyStrength));
        var refined = safe.Text;
        var changes = safe.Changes;

        // A failing personalization step costs only its own changes; the text from the near-miss
        // step is kept and formatting goes on.
        if (options.AutoCorrections)
        {
            try
            {
                var correction = Personalization.Preview(refined, entries);
                refined = correction.Corrected;
                changes += correction.Changes;
            }
            catch (Exception error) when (error is ArgumentException or RegexMatchTimeoutException)
            {
            }
        }

        // With no self-corrections, both layouts come from the same refined text and Shape is not
        // run twice; otherwise the comparison gets the same near-miss and auto corrections, so the
        // two differ only by the self-corrections.
        var revised = refined;
        if (corrections > 0)
        {
            revised = SoundsLikeWords.Apply(Shape(withResolved, entries, options), savedWords.Select(Capitalization.SavedForm),
                isKnownWord, SoundsLikeWords.Threshold(options.VocabularyStrength)).Text;
            try
            {
                revised = options.AutoCorrections ? Personalization.Preview(revised, entries).Corrected : revised;
            }
            catch (Exception error) when (error is ArgumentException or RegexMatchTimeoutException)
            {
            }
        }

        return new FormattedDictation(Layout(refined, options), Layout(revised, options), changes, corrections);
    }

    private static string Shape(string text, IReadOnlyList<VocabularyEntry> entries, Preferences options)
    {
        if (options.SpokenPunctuation)
        {
            text = SpokenPunctuation.Apply(text);
        }

        if (options.VoiceCommands)
        {
            text = SpokenLists.Apply(text);
        }

        // Runs whatever VoiceCommands is set to, because saved phrases can still apply when
        // commands are off.
        text = SpokenCommands.Apply(text, entries, options.VoiceCommands, options.SavedPhrases);
        // Bullets only earn their line breaks once commands say '- '; a plain list keeps its line.
        return options.VoiceCommands ? SpokenLists.TidyBullets(text) : text;
    }

    private static string Layout(string text, Preferences options)
    {
        if (options.NumbersAsDigits)
        {
            text = NumberFormatting.Apply(text);
        }

        return options.LetterLayout ? LetterLayout.Apply(text) : text;
    }
}
