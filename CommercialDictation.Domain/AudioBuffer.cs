/*
 * Converts little-endian mono PCM16 microphone frames to normalized float frames and passes them
 * through an unbounded single-reader channel to one asynchronous consumer. A shared lock guards
 * the written and queued sample counters, the completion flag and the latest level, so the writer
 * and reader agree on backlog size. A write faults the stream once total duration or unconsumed
 * backlog would exceed its limit. Complete or Dispose ends writing, and Dispose also disposes
 * frames that were never read.
 */
#pragma warning disable CS1591
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace CommercialDictation.Domain;

/// <summary>Bounded zeroizing handoff between the microphone callback and transcription.</summary>
public sealed class AudioBuffer : IDisposable
{
    public static readonly TimeSpan RecommendedBacklog = TimeSpan.FromSeconds(30);
    private readonly Channel<AudioFrame> _frames;
    private readonly long _maximumSamples;
    private readonly long _maximumBacklogSamples;
    private long _writtenSamples;
    private long _queuedSamples;
    private bool _completed;
    private readonly object _gate = new();
    private AudioLevel _level = new(0, 0);

    public AudioBuffer(int sampleRate, TimeSpan maximumBacklog, TimeSpan maximumDuration)
    {
        if (sampleRate != 16000 || maximumBacklog <= TimeSpan.Zero || maximumBacklog > TimeSpan.FromSeconds(60) ||
            maximumDuration <= TimeSpan.Zero || maximumDuration > TimeSpan.FromMinutes(15))
            throw new ArgumentException("Invalid audio buffer limits.");

        // At 16000 Hz a 15-minute cap gives 14,400,000 samples, and checked arithmetic throws
        // rather than wrapping.
        _maximumSamples = checked((long)(sampleRate * maximumDuration.TotalSeconds));
        _maximumBacklogSamples = checked((long)Math.Ceiling(sampleRate * maximumBacklog.TotalSeconds));
        // The channel has no capacity limit of its own; backlog is bounded by the _queuedSamples
        // counter instead, so a full queue faults the recording rather than blocking the capture
        // callback.
        _frames = Channel.CreateUnbounded<AudioFrame>(new UnboundedChannelOptions { SingleReader = true });
    }

    public AudioLevel Level { get { lock (_gate) return _level; } }

    public void WritePcm16(ReadOnlySpan<byte> pcm)
    {
        // A frame holds 1 to 16,000 samples, which is at most one second at 16000 Hz.
        if (pcm.Length < 2 || pcm.Length > 32_000 || pcm.Length % sizeof(short) != 0)
            throw new ArgumentException("Invalid mono PCM16 frame.");

        lock (_gate)
        {
            if (_completed)
                throw new InvalidOperationException("Audio capture is already complete.");

            int count = pcm.Length / 2;
            // Both limit breaches go through Fault, which completes the channel with the error, so
            // the reader's enumeration ends by throwing it.
            if (_writtenSamples + count > _maximumSamples)
                throw Fault("The recording duration limit was reached.");
            if (_queuedSamples + count > _maximumBacklogSamples)
                throw Fault("Audio processing could not keep up. Recording must stop.");

            var samples = new float[count];
            float peak = 0;
            double sumSquares = 0;
            try
            {
                for (int i = 0; i < samples.Length; i++)
                {
                    // Dividing by 32768 maps -32768..32767 onto -1.0 up to just under 1.0.
                    float value = BinaryPrimitives.ReadInt16LittleEndian(pcm.Slice(i * 2, 2)) / 32768f;
                    samples[i] = value;
                    peak = Math.Max(peak, Math.Abs(value));
                    sumSquares += value * value;
                }
                var frame = AudioFrame.Copy(samples);
                if (!_frames.Writer.TryWrite(frame))
                {
                    frame.Dispose();
                    throw Fault("Audio capture is already complete.");
                }
                // The counters and level change only after the frame is queued, so a rejected
                // frame leaves them untouched.
                _writtenSamples += samples.Length;
                _queuedSamples += samples.Length;
                _level = new AudioLevel(peak, (float)Math.Sqrt(sumSquares / samples.Length));
            }
            finally { Array.Clear(samples); }
        }
    }

    private InvalidOperationException Fault(string message)
    {
        var error = new InvalidOperationException(message);
        _completed = true;
        _frames.Writer.TryComplete(error);
        return error;
    }

    public void Complete(Exception? error = null)
    {
        lock (_gate)
        {
            _completed = true;
            _frames.Writer.TryComplete(error);
        }
    }

    public async IAsyncEnumerable<AudioFrame> ReadAllAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (var frame in _frames.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            // Decrementing as each frame is handed out frees backlog room for the writer before
            // the consumer finishes with the frame.
            lock (_gate) _queuedSamples -= frame.Samples.Length;
            yield return frame;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _completed = true;
            _frames.Writer.TryComplete();
            // Frames still queued are disposed here because no reader will receive them.
            while (_frames.Reader.TryRead(out var frame))
                frame.Dispose();
            _queuedSamples = 0;
            _level = new AudioLevel(0, 0);
        }
    }
}
