// Stand-in for sherpa-onnx's voice activity detector (the org.k2fsa.sherpa.onnx package is not
// served here): a plain energy detector over each window instead of the Silero model, whose file
// it does not read.
namespace SherpaOnnx;

public sealed class VoiceActivityDetector : IDisposable
{
    // About -40 dBFS: a window louder than this on average counts as speech.
    private const float SpeechLevel = 0.01f;
    private readonly int _holdSamples;
    private readonly Queue<float[]> _segments = new();
    private readonly List<float> _current = [];
    private int _quietSamples;
    private bool _speaking;

    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds)
    {
        ArgumentNullException.ThrowIfNull(config);
        _holdSamples = (int)(config.SileroVad.MinSilenceDuration * config.SampleRate);
    }

    /// <summary>
    /// Speech starts with a loud window and is held through quiet ones until MinSilenceDuration
    /// of quiet has passed; the speech then becomes a finished segment.
    /// </summary>
    public void AcceptWaveform(float[] samples)
    {
        var level = samples.Length == 0 ? 0 : Math.Sqrt(samples.Sum(s => (double)s * s) / samples.Length);
        if (level > SpeechLevel)
        {
            _speaking = true;
            _quietSamples = 0;
        }
        else if (_speaking && (_quietSamples += samples.Length) >= _holdSamples)
        {
            _speaking = false;
            _segments.Enqueue([.. _current]);
            _current.Clear();
        }

        if (_speaking) _current.AddRange(samples);
    }

    public bool IsSpeechDetected() => _speaking;

    public bool IsEmpty() => _segments.Count == 0;

    public void Pop() => _segments.Dequeue();

    public void Dispose()
    {
        _segments.Clear();
        _current.Clear();
    }
}
