using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CommercialDictation.Domain;
using SherpaOnnx;

namespace CommercialDictation.Speech;

public sealed partial class ParakeetRuntime(SpeechModel model, string voiceActivityModel, int threads = 0) : ILocalSpeechRuntime, IAsyncDisposable
{
    private const float HotwordScoreDefault = 2f;
    private const int RetryPadding = 4000;
    private readonly SpeechModel _model = model ?? throw new ArgumentNullException(nameof(model));
    private readonly string _vadModel = voiceActivityModel ?? throw new ArgumentNullException(nameof(voiceActivityModel));
    /// <summary>
    /// With no explicit count, half the logical processors are used, kept between 2 and 4. For
    /// example, 8 cores give 4 threads, 2 cores give 2, and 16 cores give 4.
    /// </summary>
    private readonly int _threads = threads > 0 ? threads : Math.Clamp(Environment.ProcessorCount / 2, 2, 4);
    private OfflineRecognizer? _greedy;
    private OfflineRecognizer? _biased;
    private nint _biasedHandle;
    private Task? _biasedLoad;
    private readonly object _loadGate = new();
    public float HotwordScore { get; set; } = HotwordScoreDefault;
    /// <summary>
    /// True when the user relies on a vocabulary. The modified-beam decoder is the
    /// only one that can score terms at all, so that case loads it up front and
    /// uses it for plain decoding too. Otherwise greedy search is loaded.
    /// </summary>
    public bool VocabularyExpected { get; set; }
    /// <summary>
    /// Load the vocabulary-capable decoder alongside the main one instead of on the first
    /// dictation that needs it.
    /// </summary>
    public bool LoadVocabularyDecoderWithModel { get; set; }

    public Segmentation Segmentation { get; set; } = Segmentation.Default;
    public bool RepairSentenceBreaks { get; set; } = true;
    public bool CompressPauses { get; set; } = true;
    public double ParagraphPauseSeconds { get; set; } = 3.0;

    public SpeechEngineInfo Info => new(
        "Parakeet TDT 0.6B",
        _model.Id,
        _model.IsInstalled && File.Exists(_vadModel),
        16_000,
        true,
        VocabularySupport.HotwordBias);

    public Task LoadAsync(IProgress<EngineLoadProgress>? progress, CancellationToken cancellationToken) => Task.Run(async () =>
    {
        if (!Info.IsInstalled) throw new InvalidOperationException("The speech model is not installed.");
        progress?.Report(new EngineLoadProgress("Loading speech model"));
        if (VocabularyExpected)
        {
            var both = new OfflineRecognizer(Config("modified_beam_search"));
            // One beam-search recognizer serves as both the plain and the vocabulary decoder.
            // Unload checks reference equality so that it disposes this shared instance only once.
            lock (_loadGate) (_greedy, _biased, _biasedHandle, _biasedLoad) = (both, both, NativeHandle(both), Task.CompletedTask);
            return;
        }
        // The vocabulary load starts before the greedy recognizer is built, so the two model loads
        // overlap instead of running one after the other.
        var biasedLoad = LoadVocabularyDecoderWithModel ? StartVocabularyDecoderLoad() : null;
        _greedy = new OfflineRecognizer(Config("greedy_search"));
        if (biasedLoad is not null)
        {
            try { await biasedLoad.ConfigureAwait(false); }
            catch (Exception) { /* the vocabulary pass reports its own failure */ }
        }
    }, cancellationToken);

    /// <summary>
    /// Build the vocabulary decoder on first use instead of at model load. A user with no
    /// vocabulary should not pay a second model load and two warm-ups on every start.
    /// </summary>
    public Task EnsureVocabularyDecoderAsync()
    {
        // Before the model is loaded there is nothing to pair the vocabulary decoder with, so the
        // call completes at once without starting a load.
        lock (_loadGate) return _greedy is null ? Task.CompletedTask : StartVocabularyDecoderLoad();
    }

    /// <summary>
    /// Start building the vocabulary decoder once and let everything that needs it wait on
    /// the same task. The warm-up is a full decode, so two callers racing to create it would
    /// pay for it twice and briefly hold two recognizers.
    /// </summary>
    private Task StartVocabularyDecoderLoad()
    {
        lock (_loadGate) return _biasedLoad ??= Task.Run(() =>
        {
            var recognizer = new OfflineRecognizer(Config("modified_beam_search"));
            var handle = NativeHandle(recognizer);
            // A zero handle means the native recognizer could not be reached, and hotword streams
            // are impossible. The warm-up then runs as a plain decode.
            Decode(recognizer, new float[16000], handle == 0 ? null : "warm up", handle);
            _biased = recognizer;
            _biasedHandle = handle;
        });
    }

    public Task WarmUpAsync(CancellationToken cancellationToken) => Task.Run(() =>
        Decode(Require(_greedy), new float[16000], null, 0), cancellationToken);

    public async Task UnloadAsync(CancellationToken cancellationToken)
    {
        Task? biasedLoad;
        lock (_loadGate)
        {
            biasedLoad = _biasedLoad;
            // The task is cleared under the lock, so an ensure call made after unload starts a
            // fresh load instead of reusing one whose recognizer is about to be disposed.
            _biasedLoad = null;
        }
        if (biasedLoad is not null)
        {
            try { await biasedLoad.ConfigureAwait(false); }
            catch (Exception) { /* load failure is reported by the vocabulary pass */ }
        }
        // The handle is zeroed before the recognizer is disposed, so no new decoder picks up a
        // handle to a freed native object.
        _biasedHandle = 0;
        var biased = Interlocked.Exchange(ref _biased, null);
        var greedy = Interlocked.Exchange(ref _greedy, null);
        biased?.Dispose();
        // When vocabulary is expected, greedy and biased are the same instance. Disposing it twice
        // must be avoided.
        if (!ReferenceEquals(greedy, biased)) greedy?.Dispose();
    }

    public async Task<ISpeechDecoder> CreateDecoderAsync(RecognitionContext context, IProgress<RecognitionUpdate>? updates, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);
        var greedy = Require(_greedy);
        // Terms are sanitized and deduplicated before use. A hint that sanitizes to empty is
        // dropped, and if no term remains, no vocabulary decoder is loaded at all.
        var terms = context.Hints.Select(h => h.PreferredSpelling).Select(Sanitize).Where(t => t.Length > 0).Distinct().ToArray();
        if (terms.Length > 0)
        {
            var load = EnsureVocabularyDecoderAsync();
            // A failed load is dropped, so the next dictation with terms tries again, and this one
            // falls back to greedy decoding below.
            try { await load.WaitAsync(cancellationToken).ConfigureAwait(false); }
            catch (Exception) when (load.IsFaulted) { lock (_loadGate) if (_biasedLoad == load) _biasedLoad = null; }
        }
        var biased = _biased;
        var handle = _biasedHandle;
        // The score is clamped to the range 0.5 to 5.0 and formatted with invariant culture, so
        // the native parser always sees a dot as the decimal separator. For example, 2 becomes
        // "2.0", 2.25 becomes "2.25", and 7 becomes "5.0".
        var score = Math.Clamp(HotwordScore, 0.5f, 5.0f).ToString("0.0#", CultureInfo.InvariantCulture);
        // Hotwords are sent as "term :score" entries joined by '/'. If any part is missing, the
        // decoder falls back to greedy-only decoding.
        var hotwords = terms.Length == 0 || biased is null || handle == 0 ? null : string.Join('/', terms.Select(t => t + " :" + score));
        var vad = new SileroVoiceDetector(_vadModel);
        return new ParakeetDecoder(this, greedy, hotwords is null ? null : biased, hotwords is null ? 0 : handle, hotwords, terms, vad, updates, Segmentation, RepairSentenceBreaks, ParagraphPauseSeconds, LiveWords);
    }

    /// <summary>
    /// Decide whether a paragraph break belongs at a cut. The audio on both sides of it
    /// is decoded together with a short pause between; a break qualifies when the first
    /// word of the next text comes back in lower case and no sentence break opens inside
    /// the decoded run.
    /// </summary>
    internal (bool Break, bool LowercaseStart, bool SentenceInside) CheckBreak(
        OfflineRecognizer greedy, float[] before, float[] after, string nextText)
    {
        // Keep the audio nearest the cut and pay for only what the framing needs.
        const int Context = 48_000;
        var near = before.Length > Context ? before[^Context..] : before;
        var far = after.Length > Context ? after[..Context] : after;
        // At 16 kHz, the 48,000-sample context is 3 s on each side. The 32,000 zeros are a 2 s
        // gap, which compression then shortens to BreakCheckPause.
        var padded = near.Concat(new float[32_000]).Concat(far).ToArray();
        var framed = PauseCompressor.Compress(padded, BreakCheckPause);
        var decoded = Decode(greedy, framed, null, 0);
        var first = new string(nextText.TrimStart().TakeWhile(char.IsLetter).ToArray());
        var position = first.Length > 0 ? decoded.IndexOf(first, StringComparison.OrdinalIgnoreCase) : -1;
        // A first word found in lower case means the decoder carried the sentence across the gap.
        var lowercaseStart = position >= 0 && char.IsLower(decoded[position]);
        var sentenceInside = SentenceBreakInside().IsMatch(decoded);
        return (!sentenceInside && lowercaseStart, lowercaseStart, sentenceInside);
    }

    // A sentence break followed by more speech anywhere in the decoded run, not only
    // at its start.
    [GeneratedRegex(@"[.?!]\s+\S")]
    private static partial Regex SentenceBreakInside();

    /// <summary>
    /// A segment that is nothing but backchannels - 'Yeah. Hm-mmh. Uh-huh.' - decodes
    /// as a run of breaks and looks like several sentences. It is one interjection, and
    /// it must not be able to split a paragraph.
    /// </summary>
    internal static bool IsOnlySounds(string text) => OnlySounds().IsMatch(text);

    [GeneratedRegex(@"^(?:(?:yeah|yep|okay|ok|oh|ah|right|m+-?h+m+|h+m+|m+|u+h+-?h+u+h+|u+h+|u+m+)[.,?!]*\s*)+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OnlySounds();

    internal static double BreakCheckPause = 0.3;

    /// <summary>The recipe the break-repair question is settled against.</summary>
    internal static int BreakCheckMode = 2;

    internal string DecodeSegment(OfflineRecognizer greedy, OfflineRecognizer? biased, nint biasedHandle, string? hotwords, IReadOnlyList<string> terms, float[] samples)
    {
        // Compress the pauses before the audio reaches either decoder.
        if (CompressPauses) samples = PauseCompressor.Compress(samples, 0.3);
        var text = DecodeGuarded(greedy, samples);
        // Recover before the vocabulary decode too, so a stuck plain result is
        // repaired before the merge can use it.
        if (RepetitionGuard.IsStuck(text)) text = Redecode(greedy, biased, samples, text);
        // Without a vocabulary decoder or hotwords, the repaired plain text is final.
        if (biased is null || hotwords is null) { StageObserver?.Invoke(text, null, text); return text; }
        var hinted = Decode(biased, samples, hotwords, biasedHandle);
        // A stuck result must be caught before the merge, not after: the merge backfills
        // a run of identical words by taking it from the clean decode, so the finished
        // text looks repetitive without ever having passed through this check.
        if (RepetitionGuard.IsStuck(hinted)) return text;
        var spoken = VocabularyMerge.Merge(text, hinted, terms);
        StageObserver?.Invoke(text, hinted, spoken.Text);
        return spoken.Text;
    }

    internal static Action<string, string?, string>? StageObserver;

    public bool LiveWords { get; set; }
    internal string DecodeLive(OfflineRecognizer greedy, float[] samples) => Decode(greedy, CompressPauses ? PauseCompressor.Compress(samples, 0.3) : samples, null, 0);

    /// <summary>Run the recogniser again after a decode gets stuck.</summary>
    private static string Redecode(OfflineRecognizer greedy, OfflineRecognizer? beam, float[] samples, string stuck)
    {
        // A stuck decode is a decoder that will not stop repeating, and a second pass
        // over the identical audio can be stuck for exactly the same reason. What has
        // been observed clearing it is more audio after the end, and a different
        // search once that is not enough - so that is what is tried, in order.
        var padded = new float[samples.Length + 2 * RetryPadding];
        // The audio sits at offset 4000, which leaves 4000 zero samples before it and 4000 after
        // it.
        Array.Copy(samples, 0, padded, RetryPadding, samples.Length);
        try
        {
            var clean = Decode(greedy, padded, null, 0);
            if (!RepetitionGuard.IsStuck(clean)) return clean;
            if (beam is not null && !ReferenceEquals(beam, greedy))
            {
                // The beam retry uses the original, unpadded samples and no hotwords.
                clean = Decode(beam, samples, null, 0);
                if (!RepetitionGuard.IsStuck(clean)) return clean;
            }
        }
        finally { Array.Clear(padded); }
        // If every retry is still stuck, the original text is cleaned instead of returned as is.
        return RepetitionGuard.Clean(stuck);
    }

    /// <summary>
    /// Decode a segment, splitting it at a quiet point where the single decode came
    /// back with too few words for its length.
    /// </summary>
    internal static string DecodeGuarded(OfflineRecognizer recognizer, float[] samples, int depth = 0)
    {
        var text = Decode(recognizer, samples, null, 0);
        // Samples are assumed to be 16 kHz mono, matching the rate that Decode passes to the
        // stream.
        var seconds = samples.Length / 16_000.0;
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
        // A full sentence runs at two to three words a second. One that comes back at
        // far less than that has been cut short, and splitting it recovers words the
        // single decode lost. The depth limit stops a sentence that never decodes well
        // from recursing forever.
        if (depth >= 2 || seconds < 6 || words >= seconds * 0.8) return text;
        var middle = QuietestPointNearMiddle(samples);
        var first = DecodeGuarded(recognizer, samples[..middle], depth + 1);
        var second = DecodeGuarded(recognizer, samples[middle..], depth + 1);
        var joined = SegmentJoiner.Join([first, second]);
        // The split result replaces the single decode only when it yields strictly more words. A
        // tie keeps the unsplit text.
        return joined.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length > words ? joined : text;
    }

    /// <summary>The quietest 32 ms frame in the middle half of the segment, so a split lands on a pause where one exists.</summary>
    private static int QuietestPointNearMiddle(float[] samples)
    {
        var middle = samples.Length / 2;
        const int window = 512, hop = 256;
        var best = middle;
        var quietest = double.MaxValue;
        // The search covers only the middle half, from one quarter to three quarters, stepping
        // half a window at a time.
        for (var start = samples.Length / 4; start + window < samples.Length * 3 / 4; start += hop)
        {
            double energy = 0;
            for (var i = start; i < start + window; i++) energy += samples[i] * samples[i];
            // start + hop is the centre of the 512-sample window. If no window fits, the exact
            // middle is kept.
            if (energy < quietest) { quietest = energy; best = start + hop; }
        }
        return best;
    }

    /// <summary>Decode one buffer, scoring the vocabulary when hotwords are given.</summary>
    private static string Decode(OfflineRecognizer recognizer, float[] samples, string? hotwords, nint handle)
    {
        using var stream = hotwords is null ? recognizer.CreateStream() : CreateHotwordStream(recognizer, handle, hotwords);
        stream.AcceptWaveform(16_000, samples);
        recognizer.Decode(stream);
        return stream.Result.Text.Trim();
    }

    [DllImport("sherpa-onnx-c-api", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint SherpaOnnxCreateOfflineStreamWithHotwords(nint recognizer, [MarshalAs(UnmanagedType.LPUTF8Str)] string hotwords);

    private static OfflineStream CreateHotwordStream(OfflineRecognizer recognizer, nint recognizerHandle, string hotwords)
    {
        var handle = SherpaOnnxCreateOfflineStreamWithHotwords(recognizerHandle, hotwords);
        // This keeps the managed recognizer reachable until the native call that uses its raw
        // handle has returned, so it cannot be finalized mid-call.
        GC.KeepAlive(recognizer);
        if (handle == 0) throw new InvalidOperationException("The vocabulary decoder could not create a stream.");
        // The returned stream takes ownership of the native handle, and the caller's using
        // statement releases it.
        return new OfflineStream(handle);
    }

    private OfflineRecognizerConfig Config(string decoding)
    {
        var config = new OfflineRecognizerConfig();
        config.FeatConfig.SampleRate = 16_000;
        config.FeatConfig.FeatureDim = 80;
        config.ModelConfig.Transducer.Encoder = Path.Combine(_model.Directory, "encoder.int8.onnx");
        config.ModelConfig.Transducer.Decoder = Path.Combine(_model.Directory, "decoder.int8.onnx");
        config.ModelConfig.Transducer.Joiner = Path.Combine(_model.Directory, "joiner.int8.onnx");
        config.ModelConfig.Tokens = Path.Combine(_model.Directory, "tokens.txt");
        config.ModelConfig.ModelType = "nemo_transducer";
        config.ModelConfig.NumThreads = _threads;
        config.ModelConfig.Provider = "cpu";
        config.DecodingMethod = decoding;
        // Only beam search needs the BPE vocabulary and the hotword score. Greedy decoding cannot
        // apply hotwords.
        if (decoding == "modified_beam_search")
        {
            config.MaxActivePaths = 4;
            config.ModelConfig.ModelingUnit = "bpe";
            config.ModelConfig.BpeVocab = Path.Combine(_model.Directory, "bpe.vocab");
            config.HotwordsScore = HotwordScoreDefault;
        }
        return config;
    }

    private static nint NativeHandle(OfflineRecognizer recognizer)
    {
        // The native handle is read by reflection from a private field. If the field is absent or
        // has another type, zero is returned and vocabulary hints are silently skipped.
        var field = typeof(OfflineRecognizer).GetField("_handle", BindingFlags.Instance | BindingFlags.NonPublic);
        var value = field?.GetValue(recognizer);
        return value is HandleRef handle ? handle.Handle : nint.Zero;
    }

    /// <summary>Keep spaces normalized and remove whitespace-delimited modeling markers.</summary>
    private static string Sanitize(string term) => string.Join(' ', new string(term.Where(c => !char.IsControl(c) && c != '/').ToArray())
        .Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => w.TrimStart(':')).Where(w => w.Length > 0));
    private static T Require<T>(T? value) where T : class =>
        value ?? throw new InvalidOperationException("The speech model is not loaded.");

    public ValueTask DisposeAsync() => new(UnloadAsync(CancellationToken.None));
}
