namespace CommercialDictation.Domain;

/// <summary>
/// Vocabulary a recognizer can be biased toward for one dictation.
/// </summary>
public sealed record RecognitionHint(string PreferredSpelling, IReadOnlyList<string> SpokenForms);

/// <summary>
/// Language is passed through as given; the shown code does not check its format.
/// </summary>
public sealed record RecognitionContext(
    string Language,
    IReadOnlyList<RecognitionHint> Hints);
