// Stand-in for the microphone (WaveInCapture, winmm), which is a device and does not run here: it
// plays a 16 kHz mono 16-bit WAV file into the project's own AudioBuffer as if it were being heard.
using System.Buffers.Binary;
using CommercialDictation.Domain;

namespace CommercialDictation.Stubs;

public sealed class WavFileCapture(string path) : IAudioCapture
{
    // 50 ms of 16-bit audio at 16 kHz, the size of one WaveInCapture buffer.
    private const int ChunkBytes = 1600;
    private readonly object _gate = new();
    private AudioBuffer? _buffer;
    private CancellationTokenSource? _stop;

    public event Action<AudioLevel>? LevelChanged;

    public IReadOnlyList<AudioDevice> Devices => [new AudioDevice(path, Path.GetFileName(path), true)];

    /// <summary>Completes once the file has been played to its end or stopped.</summary>
    public Task Played { get; private set; } = Task.CompletedTask;

    public Task StartAsync(string deviceId, int sampleRate, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (sampleRate != 16000)
        {
            throw new ArgumentException("Capture supports 16 kHz.");
        }

        if (deviceId != path)
        {
            throw new ArgumentException("Choose an available microphone.");
        }

        var pcm = ReadPcm(path);
        lock (_gate)
        {
            _buffer?.Dispose();
            var buffer = _buffer = new AudioBuffer(16000, AudioBuffer.RecommendedBacklog, TimeSpan.FromMinutes(15));
            var stop = _stop = new CancellationTokenSource();
            Played = Task.Run(() => Play(pcm, buffer, stop.Token));
        }

        return Task.CompletedTask;
    }

    private void Play(byte[] pcm, AudioBuffer buffer, CancellationToken stop)
    {
        try
        {
            for (var offset = 0; offset < pcm.Length && !stop.IsCancellationRequested; offset += ChunkBytes)
            {
                buffer.WritePcm16(pcm.AsSpan(offset, Math.Min(ChunkBytes, pcm.Length - offset)));
                LevelChanged?.Invoke(buffer.Level);
            }

            buffer.Complete();
        }
        catch (Exception error)
        {
            buffer.Complete(error);
        }
    }

    public IAsyncEnumerable<AudioFrame> ReadFramesAsync(CancellationToken cancellationToken) =>
        (_buffer ?? throw new InvalidOperationException("The microphone has not been started.")).ReadAllAsync(cancellationToken);

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _stop?.Cancel();
        await Played.ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        lock (_gate)
        {
            _buffer?.Dispose();
            _buffer = null;
        }
    }

    /// <summary>The samples of the file's data chunk; only 16 kHz mono 16-bit PCM is taken.</summary>
    private static byte[] ReadPcm(string file)
    {
        var bytes = File.ReadAllBytes(file);
        var format = false;
        for (var at = 12; at + 8 <= bytes.Length;)
        {
            var id = System.Text.Encoding.ASCII.GetString(bytes, at, 4);
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at + 4)), (uint)(bytes.Length - at - 8));
            var body = bytes.AsSpan(at + 8, size);
            if (id == "fmt ")
            {
                format = BinaryPrimitives.ReadUInt16LittleEndian(body) == 1
                    && BinaryPrimitives.ReadUInt16LittleEndian(body[2..]) == 1
                    && BinaryPrimitives.ReadUInt32LittleEndian(body[4..]) == 16000
                    && BinaryPrimitives.ReadUInt16LittleEndian(body[14..]) == 16;
            }
            else if (id == "data" && format)
            {
                return body[..(size & ~1)].ToArray();
            }

            at += 8 + size + (size & 1);
        }

        throw new InvalidDataException("The file is not 16 kHz mono 16-bit PCM audio.");
    }
}
