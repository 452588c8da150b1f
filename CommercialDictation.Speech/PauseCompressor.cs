namespace CommercialDictation.Speech;

// Shortens long silent stretches in a recording.
//
// Silence is found by energy: a 20 ms frame is silent when its RMS is below 8% of the
// 90th-percentile frame RMS, floored at 0.002. A silent run longer than the limit keeps
// only its head and tail; everything else is passed through untouched.
public static class PauseCompressor
{
    private const int Frame = 320; // 20 ms

    // maxPauseSeconds: silent runs longer than this keep only half of it at each end.
    public static float[] Compress(float[] samples, double maxPauseSeconds = 0.3)
    {
        var frames = samples.Length / Frame;
        // Under 10 frames (200 ms) the input is returned as is, not as a copy.
        if (frames < 10)
            return samples;
        var rms = new double[frames];
        for (var f = 0; f < frames; f++)
        {
            double sum = 0;
            for (var i = f * Frame; i < (f + 1) * Frame; i++)
                sum += samples[i] * samples[i];
            rms[f] = Math.Sqrt(sum / Frame);
        }
        var sorted = rms.OrderBy(v => v).ToArray();
        // Reference = 90th percentile: a dictation recording is mostly silence, so a low
        // percentile would measure the noise floor rather than speech.
        var reference = sorted[(int)(sorted.Length * 0.90)];
        // The 0.002 floor stops near-digital silence from making every faint frame count as
        // speech.
        var silence = Math.Max(0.002, reference * 0.08);
        // 0.3 s at 16 kHz is 4800 samples, which is 15 frames.
        var maxPauseFrames = (int)(maxPauseSeconds * 16000 / Frame);
        var output = new List<float>(samples.Length);
        for (var f = 0; f < frames;)
        {
            var silent = rms[f] < silence;
            var end = f;
            while (end < frames && (rms[end] < silence) == silent)
                end++;
            var from = f * Frame;
            var to = end * Frame;
            if (silent && end - f > maxPauseFrames)
            {
                // Keep the head and tail of the pause and drop its middle.
                var keep = maxPauseFrames / 2 * Frame;
                output.AddRange(samples.AsSpan(from, keep).ToArray());
                output.AddRange(samples.AsSpan(to - keep, keep).ToArray());
            }
            else
            {
                output.AddRange(samples.AsSpan(from, to - from).ToArray());
            }
            f = end;
        }
        // Samples after the last whole frame are added without being checked for silence.
        output.AddRange(samples.AsSpan(frames * Frame).ToArray());
        return output.ToArray();
    }
}
