using CommercialDictation.Speech;

namespace CommercialDictation.Tests;

/// <summary>
/// A model folder of empty placeholder files, so SpeechModelStore counts the model as installed;
/// the sherpa-onnx stand-in reads none of them.
/// </summary>
public sealed class SpeechModelFolder : IDisposable
{
    public SpeechModelFolder(bool withFiles = true)
    {
        Store = new SpeechModelStore(Directory.CreateTempSubdirectory("models").FullName);
        Model = Store.Get(SpeechModelStore.EnglishId);
        if (withFiles) Install(Store);
    }

    public static void Install(SpeechModelStore store)
    {
        var model = store.Get(SpeechModelStore.EnglishId);
        Directory.CreateDirectory(model.Directory);
        foreach (var file in SpeechModel.RequiredFiles) File.WriteAllBytes(Path.Combine(model.Directory, file), []);
        File.WriteAllBytes(store.VoiceActivityModel, []);
    }

    public SpeechModelStore Store { get; }
    public SpeechModel Model { get; }

    public static string Dictation => Path.Combine(AppContext.BaseDirectory, "Audio", "dictation.wav");

    public void Dispose() => Directory.Delete(Store.Root, recursive: true);
}
