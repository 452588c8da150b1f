namespace CommercialDictation.Domain;

/// <summary>
/// One dictionary entry offered for removal, with the reason it's offered
/// and whether it starts out selected. Pure data, no Windows references.
/// </summary>
/// <param name="Entry">The entry to (possibly) remove.</param>
/// <param name="Reason">Why it's being offered.</param>
/// <param name="Ticked">Whether it's pre-selected for removal.</param>
public sealed record CleanupSuggestion(VocabularyEntry Entry, CleanupReason Reason, bool Ticked);
