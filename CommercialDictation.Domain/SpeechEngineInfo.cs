namespace CommercialDictation.Domain;

/// <summary>
/// A speech engine and its properties.
/// </summary>
public sealed record SpeechEngineInfo(
    string Name,
    string ModelVersion,
    bool IsInstalled,
    int SampleRate = 16000,
    bool SupportsPartialResults = false,
    VocabularySupport VocabularySupport = VocabularySupport.None);
