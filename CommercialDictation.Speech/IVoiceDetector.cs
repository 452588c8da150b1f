namespace CommercialDictation.Speech;

/// <summary>
/// Says whether one window of 16 kHz audio holds speech; the segmenter cuts pieces on its answers.
/// </summary>
internal interface IVoiceDetector : IDisposable
{
    bool IsSpeech(float[] window);
}
