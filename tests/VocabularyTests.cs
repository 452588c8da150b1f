/*
 * Checks the vocabulary tools: term extraction from a pasted list or prose, cleanup of saved
 * entries, and merging a preferred transcript into a heard one. Each test asserts on the tuples or
 * texts the static calls return.
 */
using CommercialDictation.Domain;

namespace CommercialDictation.Tests;

public class VocabularyTests
{
    [Fact]
    public void ExtractTrustsAListAsEnteredButLeavesOutExistingEntries()
    {
        // A numbered list is taken as entered, and every item is of kind Listed. An existing entry
        // is matched ignoring case and padding spaces and is left out, and the results are ordered
        // by term.
        var found = TermExtractor.Extract("1. Kubernetes\n2. PostgreSQL\n3. Acme Holdings\n4. kubectl", [" KUBECTL"]);

        Assert.Equal(["Acme Holdings", "Kubernetes", "PostgreSQL"], found.Select(c => c.Term));
        Assert.All(found, c => Assert.Equal(TermKind.Listed, c.Kind));
    }

    [Fact]
    public void ExtractReadsProseForNamesCodesAcronymsAndRareWords()
    {
        // Prose yields repeated two-word names with their count, multi-word names joined by "of",
        // all-caps acronyms and letter-digit codes. A rare word is found but not suggested.
        // Capitalised words that only start a sentence are not taken.
        var found = TermExtractor.Extract(
            "We met Sarah Connor at the Bank of England. The F150 and the SAP rollout came up with Sarah Connor. "
            + "Homicide is rare, but jurisprudential questions arose. Please call.", []);

        Assert.Equal([
            ("Sarah Connor", TermKind.Name, 2, true),
            ("Bank of England", TermKind.Name, 1, true),
            ("SAP", TermKind.Acronym, 1, true),
            ("F150", TermKind.Term, 1, true),
            ("jurisprudential", TermKind.Uncommon, 1, false),
        ], found.Select(c => (c.Term, c.Kind, c.Count, c.Suggested)));
    }

    [Fact]
    public void CleanupFindsEachReasonOncePerEntry()
    {
        // Each entry gets at most one reason. The first of two case variants is kept and the later
        // one is Repeated, while an all-caps form is flagged as Capitals instead. Everyday words
        // and phrases come back unticked. The product name, the Latin phrase and the Phrase-kind
        // entry are not reported.
        VocabularyEntry[] entries =
        [
            new(EntryKind.Word, "breach of the", ""), new(EntryKind.Word, "XIV", ""), new(EntryKind.Word, "x", ""),
            new(EntryKind.Word, "the party of the first part here", ""), new(EntryKind.Word, "CONTRACT", ""),
            new(EntryKind.Word, "contract", ""), new(EntryKind.Word, "standard", ""), new(EntryKind.Word, "Smith", ""), new(EntryKind.Word, "smith", ""),
            new(EntryKind.Word, "public meeting", ""), new(EntryKind.Word, "Kubernetes", ""), new(EntryKind.Word, "in absentia", ""),
            new(EntryKind.Phrase, "x", "y"),
        ];

        var found = VocabularyCleanup.Find(entries);

        Assert.Equal([
            ("breach of the", CleanupReason.Fragment, true),
            ("x", CleanupReason.NotAWord, true),
            ("XIV", CleanupReason.NotAWord, true),
            ("the party of the first part here", CleanupReason.TooLong, true),
            ("CONTRACT", CleanupReason.Capitals, true),
            ("standard", CleanupReason.Everyday, false),
            ("contract", CleanupReason.Repeated, true),
            ("smith", CleanupReason.Repeated, true),
            ("public meeting", CleanupReason.EverydayPhrase, false),
        ], found.Select(s => (s.Entry.Spoken, s.Reason, s.Ticked)));
    }

    [Fact]
    public void MergeTakesAPreferredSpellingOnlyWhereItSoundsAlike()
    {
        // Only a listed term that sounds like the heard word replaces it; the neighbouring name is
        // not recapitalised. A listed term that does not sound alike is rejected and counted.
        var accepted = VocabularyMerge.Merge("we met john smyth today", "we met John Smith today", ["John Smith"]);
        Assert.Equal("we met john Smith today", accepted.Text);
        Assert.Equal([new VocabularyChange("smyth", "Smith")], accepted.Accepted);

        var rejected = VocabularyMerge.Merge("flying to Paris now", "flying to Lyndoff now", ["Lyndoff"]);
        Assert.Equal("flying to Paris now", rejected.Text);
        Assert.Equal(1, rejected.Rejected);

        // A case-only difference is taken. With no terms, the heard text is kept, with only its
        // spacing collapsed.
        Assert.Equal("Acme called", VocabularyMerge.Merge("ACME called", "Acme called", ["Acme"]).Text);
        Assert.Equal("a b", VocabularyMerge.Merge("a  b", "a c", []).Text);
    }
}
