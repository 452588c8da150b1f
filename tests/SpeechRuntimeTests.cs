/*
 * Runs the speech runtime end to end: it loads and warms up the model, opens an English decoder,
 * and feeds it every frame that WavFileCapture reads from the dictation recording. It then checks
 * the finished text for phrases spoken in it.
 */
using CommercialDictation.Domain;
using CommercialDictation.Speech;
using CommercialDictation.Stubs;

namespace CommercialDictation.Tests;

public class SpeechRuntimeTests
{
    [Fact]
    public async Task DecodesSpokenAudioPushedFromTheMicrophone()
    {
        using var folder = new SpeechModelFolder();
        await using var runtime = new ParakeetRuntime(folder.Model, folder.Store.VoiceActivityModel);
        await runtime.LoadAsync(null, CancellationToken.None);
        await runtime.WarmUpAsync(CancellationToken.None);
        await using var decoder = await runtime.CreateDecoderAsync(new RecognitionContext("en", []), null, CancellationToken.None);
        await using var microphone = new WavFileCapture(SpeechModelFolder.Dictation);
        await microphone.StartAsync(SpeechModelFolder.Dictation, 16000, CancellationToken.None);
        await foreach (var frame in microphone.ReadFramesAsync(CancellationToken.None))
        {
            // Each frame is disposed right after its samples are pushed.
            using (frame) await decoder.PushAudioAsync(frame.Samples, CancellationToken.None);
        }

        // Lowercased so the checks ignore the decoder's capitalisation.
        var text = (await decoder.FinishAsync(CancellationToken.None)).ToLowerInvariant();

        Assert.Contains("thank you", text);
        Assert.Contains("friday", text);
    }
}
