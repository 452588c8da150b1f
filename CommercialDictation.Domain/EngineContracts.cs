/*
 * Contracts for the dictation engines: audio capture that starts on a device at a sample rate,
 * yields frames and reports level changes, and a local speech runtime that loads, warms up,
 * unloads and hands out decoders.
 */
namespace CommercialDictation.Domain;

public interface IAudioCapture : IAsyncDisposable
{
    event Action<AudioLevel> LevelChanged;
    IReadOnlyList<AudioDevice> Devices { get; }
    Task StartAsync(string deviceId, int sampleRate, CancellationToken cancellationToken);
    IAsyncEnumerable<AudioFrame> ReadFramesAsync(CancellationToken cancellationToken);
    Task StopAsync(CancellationToken cancellationToken);
}

public interface ILocalSpeechRuntime : IAsyncDisposable
{
    SpeechEngineInfo Info { get; }
    Task LoadAsync(IProgress<EngineLoadProgress>? progress = null, CancellationToken cancellationToken = default);
    Task WarmUpAsync(CancellationToken cancellationToken);
    Task UnloadAsync(CancellationToken cancellationToken);
    /// <summary>Creates a decoder for one dictation.</summary>
    Task<ISpeechDecoder> CreateDecoderAsync(
        RecognitionContext context,
        IProgress<RecognitionUpdate> updates,
        CancellationToken cancellationToken);
}

public interface ISpeechDecoder : IAsyncDisposable
{
    /// <summary>
    /// Audio goes in as float samples; recognition updates go to the progress reporter passed to
    /// CreateDecoderAsync.
    /// </summary>
    Task PushAudioAsync(ReadOnlyMemory<float> samples, CancellationToken cancellationToken);
    /// <summary>Flushes leftover audio and returns the final text.</summary>
    Task<string> FinishAsync(CancellationToken cancellationToken);
}
