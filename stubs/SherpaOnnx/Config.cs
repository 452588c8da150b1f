// Stand-in for sherpa-onnx's configuration classes (the org.k2fsa.sherpa.onnx package is not
// served here): only the settings that ParakeetRuntime and SileroVoiceDetector set. The
// recognizer stand-in reads none of the model files they name.
namespace SherpaOnnx;

public sealed class FeatureConfig
{
    public int SampleRate { get; set; } = 16000;
    public int FeatureDim { get; set; } = 80;
}

public sealed class OfflineTransducerModelConfig
{
    public string Encoder { get; set; } = "";
    public string Decoder { get; set; } = "";
    public string Joiner { get; set; } = "";
}

public sealed class OfflineModelConfig
{
    public OfflineTransducerModelConfig Transducer { get; } = new();
    public string Tokens { get; set; } = "";
    public string ModelType { get; set; } = "";
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
    public string ModelingUnit { get; set; } = "";
    public string BpeVocab { get; set; } = "";
}

public sealed class OfflineRecognizerConfig
{
    public FeatureConfig FeatConfig { get; } = new();
    public OfflineModelConfig ModelConfig { get; } = new();
    public string DecodingMethod { get; set; } = "greedy_search";
    public int MaxActivePaths { get; set; } = 4;
    public float HotwordsScore { get; set; } = 1.5f;
}

public sealed class SileroVadModelConfig
{
    public string Model { get; set; } = "";
    public float Threshold { get; set; } = 0.5f;
    public float MinSilenceDuration { get; set; } = 0.5f;
    public float MinSpeechDuration { get; set; } = 0.25f;
    public int WindowSize { get; set; } = 512;
    public float MaxSpeechDuration { get; set; } = 20f;
}

public sealed class VadModelConfig
{
    public SileroVadModelConfig SileroVad { get; } = new();
    public int SampleRate { get; set; } = 16000;
    public int NumThreads { get; set; } = 1;
    public string Provider { get; set; } = "cpu";
}
