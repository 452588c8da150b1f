/*
 * Validates normalized samples, copies them into a private array exposed read-only, and zeroes
 * that array on disposal, after which Samples throws.
 */
namespace CommercialDictation.Domain;

/// <summary>One bounded audio frame. Samples cross thread boundaries by copy, never by reference.</summary>
public sealed class AudioFrame : IDisposable
{
    private float[]? _samples;

    private AudioFrame(float[] samples) => _samples = samples;

    public static AudioFrame Copy(ReadOnlySpan<float> samples)
    {
        if (samples.Length is < 1 or > 16_000)
            throw new ArgumentException("Audio frames must contain between 1 and 16,000 samples.");
        // Any NaN, infinity or value outside -1 to 1 rejects the whole frame.
        foreach (var sample in samples)
            if (!float.IsFinite(sample) || sample is < -1f or > 1f)
                throw new ArgumentException("Audio must be finite and normalized.");

        return new AudioFrame(samples.ToArray());
    }

    public ReadOnlyMemory<float> Samples => _samples ?? throw new ObjectDisposedException(nameof(AudioFrame));

    public void Dispose()
    {
        // Swapping in null lets only the first Dispose call clear the array; later calls find
        // null.
        var samples = Interlocked.Exchange(ref _samples, null);
        if (samples is not null) Array.Clear(samples);
    }
}
