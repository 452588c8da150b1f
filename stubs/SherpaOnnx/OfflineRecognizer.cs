// Stand-in for sherpa-onnx's offline recognizer (the org.k2fsa.sherpa.onnx package is not served
// here). Recognition is handed to Debian's pocketsphinx (libpocketsphinx3, pocketsphinx-en-us) with
// its US English model; the model files in the config are not read. It has no native hotword
// handle, so the runtime skips vocabulary hints.
using System.Runtime.InteropServices;

namespace SherpaOnnx;

public sealed class OfflineRecognizer : IDisposable
{
    private const string ModelFolder = "/usr/share/pocketsphinx/model/en-us";
    private readonly object _decodeGate = new();
    private nint _config;
    private nint _decoder;

    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        string[] args =
        [
            "-hmm", Path.Combine(ModelFolder, "en-us"),
            "-lm", Path.Combine(ModelFolder, "en-us.lm.bin"),
            "-dict", Path.Combine(ModelFolder, "cmudict-en-us.dict"),
            "-logfn", "/dev/null",
        ];
        _config = cmd_ln_parse_r(0, ps_args(), args.Length, args, 1);
        _decoder = _config == 0 ? 0 : ps_init(_config);
        if (_decoder == 0)
        {
            Dispose();
            throw new InvalidOperationException("pocketsphinx could not load its English model.");
        }
    }

    public OfflineStream CreateStream() => new(0);

    /// <summary>One decoder serves one utterance at a time, so decodes take turns.</summary>
    public void Decode(OfflineStream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var pcm = stream.Samples.Select(s => (short)Math.Clamp(s * 32767f, short.MinValue, short.MaxValue)).ToArray();
        lock (_decodeGate)
        {
            ObjectDisposedException.ThrowIf(_decoder == 0, this);
            if (ps_start_utt(_decoder) < 0 || ps_process_raw(_decoder, pcm, (nuint)pcm.Length, 0, 1) < 0 || ps_end_utt(_decoder) < 0)
            {
                throw new InvalidOperationException("pocketsphinx could not decode the audio.");
            }

            stream.Result.Text = Marshal.PtrToStringUTF8(ps_get_hyp(_decoder, out _)) ?? "";
        }
    }

    public void Dispose()
    {
        lock (_decodeGate)
        {
            if (_decoder != 0) ps_free(_decoder);
            if (_config != 0) cmd_ln_free_r(_config);
            _decoder = _config = 0;
        }
    }

    [DllImport("libpocketsphinx.so.3")] private static extern nint ps_args();
    [DllImport("libpocketsphinx.so.3")] private static extern nint ps_init(nint config);
    [DllImport("libpocketsphinx.so.3")] private static extern int ps_start_utt(nint decoder);
    [DllImport("libpocketsphinx.so.3")] private static extern int ps_process_raw(nint decoder, short[] data, nuint samples, int noSearch, int fullUtterance);
    [DllImport("libpocketsphinx.so.3")] private static extern int ps_end_utt(nint decoder);
    [DllImport("libpocketsphinx.so.3")] private static extern nint ps_get_hyp(nint decoder, out int bestScore);
    [DllImport("libpocketsphinx.so.3")] private static extern int ps_free(nint decoder);

    [DllImport("libsphinxbase.so.3")]
    private static extern nint cmd_ln_parse_r(nint config, nint definitions, int argc,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] argv, int strict);

    [DllImport("libsphinxbase.so.3")] private static extern int cmd_ln_free_r(nint config);
}

/// <summary>The text a decode produced.</summary>
public sealed class OfflineRecognizerResult
{
    public string Text { get; internal set; } = "";
}

/// <summary>Collects one utterance's audio until the recognizer decodes it.</summary>
public sealed class OfflineStream : IDisposable
{
    /// <summary>sherpa-onnx wraps a native stream here; the stand-in has none, so the handle is unused.</summary>
    public OfflineStream(nint handle)
    {
    }

    internal List<float> Samples { get; } = [];

    public OfflineRecognizerResult Result { get; } = new();

    public void AcceptWaveform(int sampleRate, float[] samples)
    {
        if (sampleRate != 16000) throw new ArgumentException("The recognizer takes 16 kHz audio.");
        Samples.AddRange(samples);
    }

    public void Dispose() => Samples.Clear();
}
