/*
 * Checks the domain types one at a time: the review document's commit and edit rules, preference
 * validation and hotword scores, the audio buffer's limits and level, and frame validation. It
 * also covers usage counting with its summary line, and the word pacing and wrapping used to show
 * text. Every test builds its own objects, so no state passes between tests.
 */
using CommercialDictation.Domain;

namespace CommercialDictation.Tests;

public class DomainModelTests
{
    [Fact]
    public void ReviewDocumentRefusesStaleCommitsAndSuggestsTheEditedWord()
    {
        var document = new ReviewDocument();
        // Commit 0 starts the document, with the raw and shown text both "the cat sat".
        Assert.True(document.TryCommitRecognition(0, "the cat sat"));
        // The edit changes one word, which the document offers as a correction from cat to cap.
        document.Edit("the cap sat");

        Assert.Equal(new CorrectionSuggestion("cat", "cap"), document.Suggestion);
        // After the edit, commit 1 is refused as stale while commit 2 is taken.
        Assert.False(document.TryCommitRecognition(1, "more"));
        // The last argument is the formatted text. It goes after the edited Text, while RawText
        // gets the raw words after the original recognition, not after the edit.
        Assert.True(document.TryCommitRecognition(2, "more words", append: true, "More words."));
        Assert.Equal("the cap sat More words.", document.Text);
        Assert.Equal("the cat sat more words", document.RawText);
        // A formatted piece that begins with a paragraph break is joined without a space, and the
        // suggestion is gone once another commit lands.
        Assert.True(document.TryCommitRecognition(3, "next", append: true, "\n\nNext"));
        Assert.Equal("the cap sat More words.\n\nNext", document.Text);
        Assert.Null(document.Suggestion);
    }

    [Fact]
    public void PreferencesRejectValuesOutsideTheirListsAndScoreVocabulary()
    {
        // A blank InsertAgainShortcut passes while a blank Shortcut fails, so the two fields are
        // checked differently.
        new Preferences(InsertAgainShortcut: " ").Validate();
        Assert.Throws<ArgumentException>(() => new Preferences(Shortcut: " ").Validate());
        Assert.Throws<ArgumentException>(() => new Preferences(Shortcut: "Ctrl+\n").Validate());
        // 14 days and 1 second each fall outside the list of values their field allows.
        Assert.Throws<ArgumentException>(() => new Preferences(HistoryRetentionDays: 14).Validate());
        Assert.Throws<ArgumentException>(() => new Preferences(ParagraphPauseSeconds: 1).Validate());
        Assert.Throws<ArgumentException>(() => new Preferences(GameApps: null!).Validate());
        // Casting 9 gives a MouseTrigger value with no named member.
        Assert.Throws<ArgumentException>(() => new Preferences(MouseButton: (MouseTrigger)9).Validate());
        Assert.Equal([1.5f, 2.0f, 3.0f], new[] { VocabularyStrength.Gentle, VocabularyStrength.Balanced, VocabularyStrength.Strong }
            .Select(strength => new Preferences(VocabularyStrength: strength).HotwordScore));
    }

    [Fact]
    public async Task AudioBufferEndsAtItsDurationAndBacklogLimits()
    {
        // The second argument is the backlog and the third the longest recording. 8 kHz and a
        // 61-second backlog are refused; the buffer under test keeps one second of backlog and
        // records up to two.
        Assert.Throws<ArgumentException>(() => new AudioBuffer(8000, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1)));
        Assert.Throws<ArgumentException>(() => new AudioBuffer(16000, TimeSpan.FromSeconds(61), TimeSpan.FromSeconds(1)));
        using var buffer = new AudioBuffer(16000, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2));
        // Three bytes is not a whole number of 16-bit samples, and 32,002 bytes is 16,001 samples,
        // one more than a second of backlog at 16 kHz.
        Assert.Throws<ArgumentException>(() => buffer.WritePcm16(new byte[3]));
        Assert.Throws<ArgumentException>(() => buffer.WritePcm16(new byte[32_002]));

        // Little-endian 0x4000 is 16384 and 0xC000 is -16384, each half of 32768, so the samples
        // come out as 0.5 and -0.5.
        byte[] loud = [0x00, 0x40, 0x00, 0xC0];
        buffer.WritePcm16(loud);
        Assert.Equal(new AudioLevel(0.5f, 0.5f), buffer.Level);
        await foreach (var frame in buffer.ReadAllAsync())
        {
            Assert.Equal([0.5f, -0.5f], frame.Samples.ToArray());
            // Only the first frame is read; the buffer is still open.
            break;
        }

        // These 16,000 samples fill the one-second backlog, so the next write of two samples
        // throws. A single sample still throws afterwards, so the buffer has ended rather than
        // refusing only one write.
        buffer.WritePcm16(new byte[32_000]);
        Assert.Throws<InvalidOperationException>(() => buffer.WritePcm16(new byte[4]));
        Assert.Throws<InvalidOperationException>(() => buffer.WritePcm16(new byte[2]));
    }

    [Fact]
    public void AudioFramesHoldOneSecondOfNormalizedSamplesUntilDisposed()
    {
        // An empty frame, 16,001 samples (over one second at 16 kHz), NaN and a value beyond ±1
        // are all refused.
        Assert.Throws<ArgumentException>(() => AudioFrame.Copy([]));
        Assert.Throws<ArgumentException>(() => AudioFrame.Copy(new float[16_001]));
        Assert.Throws<ArgumentException>(() => AudioFrame.Copy([float.NaN]));
        Assert.Throws<ArgumentException>(() => AudioFrame.Copy([1.5f]));
        var frame = AudioFrame.Copy([0.25f]);
        frame.Dispose();
        // Reading Samples after Dispose throws.
        Assert.Throws<ObjectDisposedException>(() => frame.Samples);
    }

    [Fact]
    public void UsageCountsWordsAndRoundsTheTimeSaved()
    {
        // The dash and the line break separate words but are not words themselves, so Hello, world
        // and 42 make three.
        Assert.Equal(3, UsageSummary.CountWords("Hello — world\n42"));
        // 23:00 at UTC-5 on 31 December is already 1 January in UTC, yet the key is 2026-12, so
        // the month comes from the timestamp's own offset.
        Assert.Equal("2026-12", MonthUsage.KeyFor(new DateTimeOffset(2026, 12, 31, 23, 0, 0, TimeSpan.FromHours(-5))));
        // Add takes in the 1000 and the 60 and counts one more, matching the record built on the
        // next line.
        var month = MonthUsage.Empty("2026-12").Add(1000, 60);
        Assert.Equal(new MonthUsage("2026-12", 1000, 1, 60), month);
        Assert.Equal(24, UsageSummary.MinutesSaved(month));
        Assert.Equal(0, UsageSummary.MinutesSaved(new MonthUsage("2026-12", 10, 1, 600)));

        // An empty month gives no line at all, and a single word is written in the singular.
        Assert.Equal("", UsageSummary.Line(MonthUsage.Empty("2026-12")));
        Assert.Equal("1 word this month", UsageSummary.Line(new MonthUsage("2026-12", 1, 1, 0)));
        // MinutesSaved gives 24 for this month, but the line shows about 25, so the line applies
        // its own rounding.
        Assert.Equal("1,000 words this month · about 25 minutes saved", UsageSummary.Line(month));
        // Larger totals switch to hours: 1 for 2,800 words and 2 for 6,000.
        Assert.Equal("2,800 words this month · about 1 hour saved", UsageSummary.Line(new MonthUsage("2026-12", 2800, 1, 0)));
        Assert.Equal("6,000 words this month · about 2 hours saved", UsageSummary.Line(new MonthUsage("2026-12", 6000, 1, 0)));
    }

    [Fact]
    public void WordFlowShowsTheFirstWordAtOnceAndPacesTheRest()
    {
        var flow = new WordFlow();
        // The first word shows as soon as the target is set.
        flow.SetTarget("one two three");
        Assert.Equal("one", flow.Shown);
        // 100 is not enough for the next word, but 40 more, 140 in all, is, so Advance adds up the
        // values it is given.
        Assert.False(flow.Advance(100));
        Assert.True(flow.Advance(40));
        Assert.Equal("one two", flow.Shown);
        Assert.True(flow.Advance(1000));
        Assert.Equal("one two three", flow.Shown);
        Assert.False(flow.Waiting);
        // A shorter target is shown at once, and Reset clears what is shown.
        flow.SetTarget("one");
        Assert.Equal("one", flow.Shown);
        flow.Reset();
        Assert.Equal("", flow.Shown);
    }

    [Fact]
    public void WordLinesDropTheOldestWholeLinesAndNeverShrinkTheCount()
    {
        // Width is measured here as a character count, with two lines visible.
        var lines = new WordLines(text => text.Length, width: 10, lines: 2);

        // The text wraps to "one two", "three four" and "five six", since "one two three" would be
        // 13 characters. Only the last two lines are returned, while LineCount reports all three.
        Assert.Equal(["three four", "five six"], lines.Wrap("one two three four five six"));
        Assert.Equal(3, lines.LineCount);
        Assert.Equal(["five six", "seven"], lines.Wrap("one two three four five six seven"));
        Assert.Equal(4, lines.LineCount);
        // A shorter text leaves LineCount at its high mark of four.
        Assert.Equal(["a b"], lines.Wrap("a b"));
        Assert.Equal(4, lines.LineCount);
        Assert.Equal(["five six", "seven"], lines.Wrap("one two three four five six seven"));
        Assert.Equal(4, lines.LineCount);
        // Blank text returns no lines and is the one case shown that resets the count to zero.
        Assert.Empty(lines.Wrap(" "));
        Assert.Equal(0, lines.LineCount);
    }
}
