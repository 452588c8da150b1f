namespace CommercialDictation.Domain;

/// <summary>
/// One saved dictionary entry: what is heard and how it is written. A Word is spelled as heard,
/// a Correction replaces a mishearing, and a Phrase expands a spoken shortcut.
/// </summary>
public sealed record VocabularyEntry(EntryKind Kind, string Spoken, string Written);
