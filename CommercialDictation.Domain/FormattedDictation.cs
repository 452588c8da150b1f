namespace CommercialDictation.Domain;

/// <summary>
/// The formatted text, the same text without corrections, and how many corrections were applied.
/// </summary>
public sealed record FormattedDictation(
    string Text,
    string WithoutCorrections,
    int CorrectionsApplied,
    int MidSentenceFixes = 0);
