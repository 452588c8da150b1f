/*
 * Tests the speech rules that need no model: joining decoded pieces, spotting stuck decodes,
 * shortening pauses, cutting audio into utterances, and finding installed models. Tone makes
 * alternating ±0.5 samples that LoudIsSpeech counts as speech, while zeroed arrays count as
 * silence, so each test sets exactly where its pauses fall.
 */
using CommercialDictation.Speech;

namespace CommercialDictation.Tests;

public class SpeechRuleTests
{
    [Fact]
    public void SegmentJoinerJoinsPiecesAndBreaksParagraphsOnlyAfterASentence()
    {
        // A piece that is only a space is dropped, and the two sentences are joined by one space.
        Assert.Equal("Hello there. How are you?", SegmentJoiner.Join(["Hello there.", " ", "How are you?"]));
        // With paragraphs on, a pause flag breaks the paragraph only when the piece before ends a
        // sentence. "first" does not, so those pieces are joined with a space.
        Assert.Equal("First.\n\nSecond.", SegmentJoiner.Join(["First.", "Second."], true, [false, true]));
        Assert.Equal("first second", SegmentJoiner.Join(["first", "second"], true, [false, true]));
        // With Boundary values given per piece, the full stop the cut put after "was" is removed
        // and "Of" is lowercased.
        Assert.Equal("The bill was of course", SegmentJoiner.Join(["The bill was.", "Of course"], false,
            [new Boundary(false, null, false), new Boundary(true, true, true)]));
    }

    [Fact]
    public void SegmentJoinerRepairsBreaksTheCutChoseButNotAbbreviations()
    {
        // Breaks placed by the cut are joined back, as after "not." and "Most.", while "Mr." stays
        // as an abbreviation and "It ended." as a real sentence end.
        Assert.Equal("The bill was not of course", SegmentJoiner.Join(["The bill was not.", "of course"]));
        Assert.Equal("Most of them came.", SegmentJoiner.Join(["Most.", "Of them came."]));
        Assert.Equal("I met Mr. lee today.", SegmentJoiner.Join(["I met Mr.", "lee today."]));
        Assert.Equal("It ended. Then we left.", SegmentJoiner.Join(["It ended.", "Then we left."]));
        // With repairBreaks off, the pieces are joined unchanged.
        Assert.Equal("The bill was not. of course", SegmentJoiner.Join(["The bill was not.", "of course"], repairBreaks: false));
    }

    [Fact]
    public void RepetitionGuardSpotsAStuckDecodeAndCleansIt()
    {
        // Four repeats of "a," and a run of o's count as stuck; two uses of "a" far apart do not.
        Assert.True(RepetitionGuard.IsStuck("so a, a, a, a then"));
        Assert.True(RepetitionGuard.IsStuck("it was goooood"));
        Assert.False(RepetitionGuard.IsStuck("a cool book, a good book"));
        // Clean keeps one of each repeated word and shortens letter runs, bbbb to b and goooood to
        // good.
        Assert.Equal("so a then b and good", RepetitionGuard.Clean("so a, a, a, a then bbbb and goooood"));
    }

    [Fact]
    public void PauseCompressorKeepsOnlyTheEndsOfALongSilence()
    {
        // Tone, then two seconds of silence (32,000 samples), then tone again; the pause is far
        // longer than the 0.3 seconds allowed.
        var samples = Tone(8000).Concat(new float[32_000]).Concat(Tone(8000)).Concat(Tone(100)).ToArray();

        var compressed = PauseCompressor.Compress(samples, 0.3);

        // 15 frames of pause allowed: 7 frames (2240 samples) kept at each end of it.
        Assert.Equal(8000 + 4480 + 8000 + 100, compressed.Length);
        // The first 10,240 samples are the 8,000 of tone plus the 2,240 of silence kept before the
        // pause, unchanged.
        Assert.Equal(samples[..10_240], compressed[..10_240]);
        var shortInput = new float[3000];
        // Input this short comes back as the same array, not a copy.
        Assert.Same(shortInput, PauseCompressor.Compress(shortInput));
    }

    [Fact]
    public void UtteranceSegmenterCutsInThePauseAndCountsIt()
    {
        List<float[]> pieces = [];
        // Lengths are in 512-sample steps: 64 steps of speech, a pause of 32 steps (1.024 s), then
        // 32 more steps of speech.
        using var segmenter = new UtteranceSegmenter(new LoudIsSpeech(), 0.5, 1.5, 20);

        segmenter.Push(Tone(64 * 512).Concat(new float[32 * 512]).Concat(Tone(32 * 512)).ToArray(), pieces.Add);
        Assert.Single(pieces);
        // The first cut falls 8 steps into the pause, so the piece holds 64 + 8 steps, and its
        // speech is 64 × 512 / 16000 = 2.048 seconds.
        Assert.Equal(64 * 512 + 8 * 512, pieces[0].Length);
        Assert.Equal(2.048, segmenter.SpeechInLastPiece);
        segmenter.Flush(pieces.Add);

        Assert.Equal(2, pieces.Count);
        // The flushed piece holds the other 24 pause steps plus the 32 speech steps. The whole
        // 32-step pause is reported before it, not only the part inside it.
        Assert.Equal(24 * 512 + 32 * 512, pieces[1].Length);
        Assert.Equal(32 * 512 / 16000.0, segmenter.PauseBeforeLastPiece);
    }

    [Fact]
    public void UtteranceSegmenterForcesACutAtTheQuietestPointOfTheLongestPiece()
    {
        List<float[]> pieces = [];
        // 70 steps last 2.24 seconds, longer than the 2 passed here, so a cut is forced. The
        // cleared 1,024 samples at 20,480 are the quietest point, and the cut lands inside them.
        using var segmenter = new UtteranceSegmenter(new LoudIsSpeech(), 0.5, 1.5, 2);
        var speech = Tone(70 * 512);
        Array.Clear(speech, 20_480, 1024);

        segmenter.Push(speech, pieces.Add);

        var cut = Assert.Single(pieces).Length;
        Assert.InRange(cut, 20_480, 21_504);
    }

    [Fact]
    public void SpeechModelStoreKnowsItsModelsAndWhenTheyAreInstalled()
    {
        using var folder = new SpeechModelFolder();
        // Removing the voice activity model file alone makes the English model count as missing,
        // and removing bpe.vocab makes the model itself uninstalled.
        Assert.True(folder.Store.HasEnglishModel);
        File.Delete(folder.Store.VoiceActivityModel);
        Assert.False(folder.Store.HasEnglishModel);
        File.Delete(Path.Combine(folder.Model.Directory, "bpe.vocab"));
        Assert.False(folder.Model.IsInstalled);
        // Model ids are matched case-sensitively.
        Assert.Throws<ArgumentException>(() => folder.Store.Get(SpeechModelStore.EnglishId.ToUpperInvariant()));
        Assert.Equal(SpeechModelStore.MultilingualId, folder.Store.Get(SpeechModelStore.MultilingualId).Id);
    }

    [Fact]
    public void LocatePrefersModelsBesideTheProgramThenTheUsersFolder()
    {
        var beside = Path.Combine(AppContext.BaseDirectory, "models");
        var home = Directory.CreateTempSubdirectory("home").FullName;
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Points XDG_DATA_HOME at a temporary folder, so the user store the test installs into
        // lies under that folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        try
        {
            // With no models installed anywhere, Locate falls back to the folder beside the
            // program. A user install is then preferred, and a model beside the program wins over
            // both.
            Assert.Equal(beside, SpeechModelStore.Locate().Root);
            SpeechModelFolder.Install(SpeechModelStore.ForCurrentUser());
            Assert.Equal(SpeechModelStore.ForCurrentUser().Root, SpeechModelStore.Locate().Root);
            SpeechModelFolder.Install(new SpeechModelStore(beside));
            Assert.Equal(beside, SpeechModelStore.Locate().Root);
        }
        finally
        {
            // Restores the variable and removes both folders even when an assertion fails.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            Directory.Delete(home, recursive: true);
            if (Directory.Exists(beside)) Directory.Delete(beside, recursive: true);
        }
    }

    private static float[] Tone(int length) => Enumerable.Range(0, length).Select(i => i % 2 == 0 ? 0.5f : -0.5f).ToArray();

    /// <summary>A window holds speech when any of it is loud.</summary>
    private sealed class LoudIsSpeech : IVoiceDetector
    {
        public bool IsSpeech(float[] window) => window.Any(sample => Math.Abs(sample) > 0.1f);

        public void Dispose()
        {
        }
    }
}
