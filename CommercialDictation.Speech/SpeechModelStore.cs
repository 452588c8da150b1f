/*
 * Maps a root folder to the speech model folders and the voice activity model file inside it, and
 * picks which root to use. A model counts as installed only when all of its required files sit in
 * its folder. Locate tries the folder beside the binaries and then the per-user one, judging each
 * with HasEnglishModel.
 */
namespace CommercialDictation.Speech
{
    public sealed record SpeechModel(string Id, string DisplayName, string Languages, string Directory)
    {
        public static readonly string[] RequiredFiles = { "encoder.int8.onnx", "decoder.int8.onnx", "joiner.int8.onnx", "tokens.txt", "bpe.vocab" };
        /// <summary>
        /// False as soon as any required file is missing, including when the folder itself does not
        /// exist.
        /// </summary>
        public bool IsInstalled => RequiredFiles.All(file => File.Exists(Path.Combine(Directory, file)));
    }

    /// <summary>
    /// Where our speech models live on disk and what is in them.
    /// </summary>
    public sealed class SpeechModelStore
    {
        public const string EnglishId = "parakeet-tdt-0.6b-v2-int8";
        public const string MultilingualId = "parakeet-tdt-0.6b-v3-int8";

        public SpeechModelStore(string root) => Root = Path.GetFullPath(root);
        public string Root { get; }
        public string VoiceActivityModel => Path.Combine(Root, "silero_vad.onnx");

        public static SpeechModelStore ForCurrentUser() => new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CommercialDictation.Product", "models"));

        // Models beside the binaries win; otherwise the per-user location is used
        // if it holds the English model.
        public static SpeechModelStore Locate()
        {
            var beside = new SpeechModelStore(Path.Combine(AppContext.BaseDirectory, "models"));
            if (beside.HasEnglishModel) return beside;
            var user = ForCurrentUser();
            // When neither root holds the English model, the folder beside the binaries is still
            // returned, so the result may have no usable model.
            return user.HasEnglishModel ? user : beside;
        }

        /// <summary>
        /// Checks only the voice activity file and the English model; the multilingual model plays
        /// no part.
        /// </summary>
        public bool HasEnglishModel => File.Exists(VoiceActivityModel) && Get(EnglishId).IsInstalled;

        public IReadOnlyList<SpeechModel> Models =>
        [
            new SpeechModel(EnglishId, "English — most accurate", "English", Path.Combine(Root, EnglishId)),
            new SpeechModel(MultilingualId, "Multilingual — 25 European languages", "English and 24 European languages", Path.Combine(Root, MultilingualId))
        ];

        public SpeechModel Get(string id) => Models.FirstOrDefault(m => m.Id == id) ?? throw new ArgumentException("Unknown speech model.");
    }
}
