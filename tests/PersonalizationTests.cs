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

        var preview = Personalization.Preview("Pie thon and cat, not catalog or dog.", entries);

        Assert.Equal("Python and Kat, not catalog or dog.", preview.Corrected);
        Assert.Equal(2, preview.Changes);
    }
}
