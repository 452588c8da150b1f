/*
 * Wraps a sherpa-onnx Silero voice activity detector for 16 kHz audio and answers, window by
 * window, whether speech is currently detected.
 */
using SherpaOnnx;

namespace CommercialDictation.Speech;

internal sealed class SileroVoiceDetector : IVoiceDetector, IDisposable
{
    private readonly VoiceActivityDetector _vad;

    public SileroVoiceDetector(string model)
    {
        var config = new VadModelConfig();
        config.SileroVad.Model = model;
        config.SileroVad.Threshold = 0.5f;
        config.SileroVad.MinSilenceDuration = 0.25f;
        config.SileroVad.MinSpeechDuration = 0.1f;
        config.SileroVad.WindowSize = UtteranceSegmenter.WindowSize;
        config.SileroVad.MaxSpeechDuration = 30.0f;
        config.SampleRate = 16000;
        config.NumThreads = 1;
        config.Provider = "cpu";
        _vad = new VoiceActivityDetector(config, bufferSizeInSeconds: 60);
    }

    public bool IsSpeech(float[] window)
    {
        _vad.AcceptWaveform(window);
        var speech = _vad.IsSpeechDetected();
        // Queued speech segments are popped and discarded so they do not build up between calls;
        // only the detection flag is used.
        while (!_vad.IsEmpty())
            _vad.Pop();
        return speech;
    }

    public void Dispose() => _vad.Dispose();
}
