namespace CommercialDictation.Domain;

/// <summary>
/// What is saved for the person on this computer: their preferences, the microphone they chose
/// (null until one is) and their vocabulary.
/// </summary>
public sealed record LocalProfile(Preferences Preferences, string? Microphone, IReadOnlyList<VocabularyEntry> Vocabulary);
