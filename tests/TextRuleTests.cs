/*
 * Checks each text rule that the dictation formatter chains, by calling each rule's public static
 * entry point with a spoken-style sentence and comparing the exact output string. The first two
 * tests go through DictationFormatter.Format with the default Preferences and then with every
 * switch off. The rest call each rule class on its own, so a failure points at one rule rather
 * than at the whole chain.
 */
using CommercialDictation.Domain;

namespace CommercialDictation.Tests;

/// <summary>The text rules that DictationFormatter runs, each through its public call.</summary>
public class TextRuleTests
{
    [Fact]
    public void FormatLaysOutAWholeDictation()
    {
        // One dictation exercises the vocabulary correction, filler removal, the spoken
        // self-correction, the spoken time, number digits, tidied capitals and letter layout
        // together.
        var formatted = DictationFormatter.Format(
            "Dear Ana, um the Meeting is on Tuesday, no wait, Wednesday at four twenty pm. We need twenty five chairs. Kind regards, Tom",
            [new(EntryKind.Correction, "ana", "Anna")]);

        // The lowercase correction entry is applied to the greeting name, and the later weekday
        // replaces the earlier one. The spoken time becomes "4:20 p.m.", and the greeting and
        // sign-off land in their own paragraphs.
        Assert.Equal("Dear Anna,\n\nThe meeting is on Wednesday at 4:20 p.m. We need 25 chairs.\n\nKind regards,\nTom", formatted.Text);
        Assert.Contains("Tuesday", formatted.WithoutCorrections);
        Assert.StartsWith("Dear Anna,", formatted.WithoutCorrections);
        // Counts one spoken self-correction and, separately, one vocabulary correction applied.
        Assert.Equal(1, formatted.MidSentenceFixes);
        Assert.Equal(1, formatted.CorrectionsApplied);
    }

    [Fact]
    public void FormatWithItsSwitchesOffLeavesTheWordsAsSaid()
    {
        // All eight Preferences switches are turned off, so no rule may run.
        var off = new Preferences(RemoveFillers: false, NumbersAsDigits: false, LetterLayout: false, SelfCorrections: false,
            VoiceCommands: false, TidyCapitals: false, EditingCommands: false, AutoCorrections: false);
        const string said = "Dear Anna, um, number one twenty five new line scratch that.";

        // The output must equal the input, even with a matching correction entry. This proves
        // fillers, spoken lists, line-break and editing commands, and vocabulary corrections are
        // each gated by a switch.
        Assert.Equal(said, DictationFormatter.Format(said, [new(EntryKind.Correction, "anna", "Hannah")], off).Text);
    }

    [Fact]
    public void CapitalizationLowersEverydayWordsButKeepsNamesTitlesAndSavedTerms()
    {
        // Capitalised everyday nouns mid-sentence are lowered, but a title stays capitalised when
        // it comes before a surname. Sentence starts, company-style names and numbered section
        // references are kept. The list argument holds saved terms that are kept as written.
        Assert.Equal("We signed the contract with the buyer.", Capitalization.Tidy("We signed the Contract with the Buyer.", []));
        Assert.Equal("The judge spoke to Judge Brown.", Capitalization.Tidy("The Judge spoke to Judge Brown.", []));
        Assert.Equal("Acme Corp called. See Section 3.", Capitalization.Tidy("Acme Corp called. See Section 3.", []));
        Assert.Equal("We met Blue Sky Holdings today.", Capitalization.Tidy("We met Blue Sky Holdings today.", ["Blue Sky Holdings"]));
        // SavedForm lowers a plain capitalised word but keeps all-caps forms and a surname.
        Assert.Equal("breach", Capitalization.SavedForm("Breach"));
        Assert.Equal("FBI", Capitalization.SavedForm("FBI"));
        Assert.Equal("US", Capitalization.SavedForm("US"));
        Assert.Equal("Smith", Capitalization.SavedForm("Smith"));
    }

    [Fact]
    public void FillerWordsGoWithTheirCommasButAbbreviationsStay()
    {
        // Removing a filler also removes the commas around it. Removing a leading filler
        // capitalises the next word. A two-letter all-caps short form is not taken for a filler,
        // and an ellipsis is dropped as a hesitation.
        Assert.Equal("So the plan works.", FillerWords.Remove("So, um, the plan works."));
        Assert.Equal("The plan works.", FillerWords.Remove("Uhh the plan works."));
        Assert.Equal("The ER was busy.", FillerWords.Remove("The ER was busy."));
        Assert.Equal("Yes done", FillerWords.Remove("Yes... done"));
    }

    [Fact]
    public void VoiceEditingCommandsEditWhatCameBefore()
    {
        // "Scratch that" removes the whole previous sentence together with the command. "Delete
        // last word" removes the word before it and the comma that led into it.
        Assert.Equal("First sentence. Third one.", VoiceEditing.Apply("First sentence. Second one. Scratch that. Third one."));
        Assert.Equal("Red, green and blue", VoiceEditing.Apply("Red, green, yellow delete last word and blue"));
        // Case commands act on the word just before them and are then removed. "Literally" escapes
        // the following command and is itself dropped.
        Assert.Equal("Hello world.", VoiceEditing.Apply("hello capitalize that world."));
        Assert.Equal("call NASA now", VoiceEditing.Apply("call nasa all caps that now"));
        Assert.Equal("Please scratch that line.", VoiceEditing.Apply("Please literally scratch that line."));
    }

    [Fact]
    public void SelfCorrectionReplacesOnlyTheFailedFragment()
    {
        // Only the fragment before "no wait" is replaced. The out count reports one fix.
        Assert.Equal("Meet me on Friday.", SelfCorrection.Apply("Meet me on Thursday, no wait, Friday.", out var fixes));
        Assert.Equal(1, fixes);
        Assert.Equal("Order 12 boxes.", SelfCorrection.Apply("Order 10 boxes, I mean 12 boxes."));
        Assert.Equal("There was no wait at all.", SelfCorrection.Apply("There was no wait at all."));
    }

    [Fact]
    public void SpokenPunctuationBecomesTheMark()
    {
        // After a spoken question mark or exclamation point the next word is capitalised. No
        // closing mark is added when none is spoken, and paragraph breaks pass through.
        Assert.Equal("Is it done? Yes, it is.", SpokenPunctuation.Apply("Is it done question mark yes comma it is period"));
        Assert.Equal("Wow! Great", SpokenPunctuation.Apply("Wow exclamation point great"));
        Assert.Equal("It is done.\n\nNext one.", SpokenPunctuation.Apply("It is done period\n\nNext one period"));
    }

    [Fact]
    public void SpokenListsBecomeNumberedLinesAndBulletsTidy()
    {
        // "Number one … number two" after a colon becomes numbered lines with capitalised items.
        // The sentence after the last item moves into its own paragraph. A lone "number one" with
        // no "number two" stays as prose.
        Assert.Equal("Buy:\n1. Milk\n2. Bread\n\nThen go home.", SpokenLists.Apply("Buy: number one milk number two bread. Then go home."));
        Assert.Equal("I was number one in the race.", SpokenLists.Apply("I was number one in the race."));
        // TidyBullets drops the comma before the bullets, capitalises each item and splits off the
        // text after the final period.
        Assert.Equal("Items\n• Milk\n• Bread\n\nThen go home.", SpokenLists.TidyBullets("Items,\n• milk\n• bread. Then go home."));
    }

    [Fact]
    public void SpokenCommandsBreakLinesExpandPhrasesAndHonourLiterally()
    {
        VocabularyEntry[] phrases = [new(EntryKind.Phrase, "my address", "1 Main Street")];

        // "New paragraph" becomes a blank line and capitalises the next word. Saved phrases expand
        // in place and keep any punctuation after them.
        Assert.Equal("Hello,\n\nThe end.", SpokenCommands.Apply("Hello, new paragraph the end.", []));
        Assert.Equal("Send it to 1 Main Street today.", SpokenCommands.Apply("Send it to my address today.", phrases));
        Assert.Equal("Send it to 1 Main Street, please.", SpokenCommands.Apply("Send it to my address, please.", phrases));
        Assert.Equal("Write new line here.", SpokenCommands.Apply("Write literally new line here.", []));
        // With commands off, command words stay but phrases still expand. With savedPhrases off,
        // phrases stay as spoken.
        Assert.Equal("Hello, new paragraph the end.", SpokenCommands.Apply("Hello, new paragraph the end.", [], commands: false));
        Assert.Equal("Send it to 1 Main Street today.", SpokenCommands.Apply("Send it to my address today.", phrases, commands: false));
        Assert.Equal("Send it to my address today.", SpokenCommands.Apply("Send it to my address today.", phrases, savedPhrases: false));
    }

    [Fact]
    public void SoundsLikeWordsMatchesSavedWordsHeardNearly()
    {
        // The predicate marks everyday words that are never matched against saved words. The
        // misspelt word is replaced by the saved spelling it sounds like, and Changes counts one.
        var result = SoundsLikeWords.Apply("I work at Kubernetties now", ["Kubernetes"], word => word is "i" or "work" or "at" or "now");

        Assert.Equal("I work at Kubernetes now", result.Text);
        Assert.Equal(1, result.Changes);
    }

    [Fact]
    public void NumberFormattingWritesNumbersAsDigits()
    {
        // Multi-word numbers become digits, while a lone small number stays a word. "Dollars"
        // becomes a leading "$" with a thousands comma.
        Assert.Equal("I have 25 boxes and three cats.", NumberFormatting.Apply("I have twenty five boxes and three cats."));
        Assert.Equal("It costs $1,200.", NumberFormatting.Apply("It costs one thousand two hundred dollars."));
        // One sentence covers single spoken digits joined together, a clock time, a date whose
        // year is spoken in pairs, "percent", a thousands figure and a paired-up year.
        Assert.Equal("Call 5551 at 4:20 on April 5, 2024 about 50% of 12,500 in 1984.",
            NumberFormatting.Apply("Call five five five one at four twenty on april five twenty twenty four about fifty percent of twelve thousand five hundred in nineteen eighty four."));
        // A spoken ordinal keeps its suffix, and "and" inside a spoken number is absorbed into the
        // figure.
        Assert.Equal("We may march on the 21st.", NumberFormatting.Apply("We may march on the twenty first."));
        Assert.Equal("We met at 11:30 and paid 1020, then 124.",
            NumberFormatting.Apply("We met at eleven thirty and paid one thousand and twenty, then one hundred and twenty-four."));
    }

    [Fact]
    public void LetterLayoutSeparatesGreetingAndSignOff()
    {
        // A greeting closed by a comma gets its own paragraph. The sign-off and the name that
        // follows it go on separate lines.
        Assert.Equal("Dear Anna,\n\nThanks for the quote.\n\nBest regards,\nTom",
            LetterLayout.Apply("Dear Anna, thanks for the quote. Best regards, Tom"));
        Assert.Equal("Dear sir, thanks.", LetterLayout.Apply("Dear sir, thanks."));
    }

    [Fact]
    public void SpelledLettersReadAcronymsAsLetterNames()
    {
        // A short all-caps token counts as letters even with trailing punctuation. A single "I" or
        // a pronounceable acronym does not, and Spoken rewrites letter tokens as letter names.
        Assert.True(SpelledLetters.IsLetterToken("TV."));
        Assert.False(SpelledLetters.IsLetterToken("I"));
        Assert.False(SpelledLetters.IsLetterToken("NASA"));
        Assert.Equal("watch teevee now", SpelledLetters.Spoken("watch TV now"));
    }

    [Fact]
    public void TranscriptionCleanupDropsFillersAndTidiesSpacing()
    {
        // Clean drops fillers, collapses doubled spaces and removes spaces before punctuation
        // without capitalising. All-whitespace input gives an empty string, and unlike
        // FillerWords.Remove, it keeps an ellipsis.
        Assert.Equal("so the plan, works.", TranscriptionCleanupHelper.Clean("um so the  plan , works."));
        Assert.Equal("", TranscriptionCleanupHelper.Clean("   "));
        Assert.Equal("I was... thinking", TranscriptionCleanupHelper.Clean("I was ... thinking"));
    }
}
