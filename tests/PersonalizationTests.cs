/*
 * Tests Personalization's correction preview and the export and import of a local profile.
 */
using CommercialDictation.Domain;

namespace CommercialDictation.Tests;

public class PersonalizationTests
{
    [Fact]
    public void PreviewReplacesCorrectionsAsWholeWordsIgnoringCase()
    {
        VocabularyEntry[] entries =
        [
            new(EntryKind.Correction, "pie thon", "Python"),
            new(EntryKind.Correction, "cat", "Kat"),
            new(EntryKind.Word, "dog", "Dog"),
        ];

        // "Pie thon" matches despite its capital, "catalog" keeps its "cat" because only whole
        // words are replaced, and the Word entry for "dog" changes nothing, so there are two
        // changes.
        var preview = Personalization.Preview("Pie thon and cat, not catalog or dog.", entries);

        Assert.Equal("Python and Kat, not catalog or dog.", preview.Corrected);
        Assert.Equal(2, preview.Changes);
    }

    [Fact]
    public void AProfileSurvivesExportAndImport()
    {
        var profile = new LocalProfile(new Preferences(MouseButton: MouseTrigger.Middle, OnboardingCompleted: true),
            "endpoint:{0.0.1}", [new(EntryKind.Word, "Kubernetes", "Kubernetes")]);

        var read = Personalization.Import(Personalization.Export(profile));

        Assert.Equal(profile.Preferences, read.Preferences);
        Assert.Equal(profile.Microphone, read.Microphone);
        Assert.Equal(profile.Vocabulary, read.Vocabulary);
    }

    [Fact]
    public void ImportRejectsInvalidPreferencesAndUnreadableFiles()
    {
        // Export writes invalid preferences as they are. Import validates them and throws, as it
        // also does for a file without preferences and for text that is not JSON.
        var invalid = Personalization.Export(new LocalProfile(new Preferences(HistoryRetentionDays: 14), null, []));

        Assert.Throws<ArgumentException>(() => Personalization.Import(invalid));
        Assert.Throws<ArgumentException>(() => Personalization.Import("{\"Microphone\": null}"));
        Assert.Throws<ArgumentException>(() => Personalization.Import("not json"));
    }
}
