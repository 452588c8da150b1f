using CommercialDictation.Domain;
using CommercialDictation.Speech;

namespace CommercialDictation.Windows;

/// <summary>
/// Joins the real parts of dictation: the microphone, the speech runtime and the review document,
/// under one session that formats each recording for the current profile.
/// </summary>
public sealed class DictationHost : IAsyncDisposable
{
    private readonly WaveInCapture _capture = new();
    private readonly ParakeetRuntime _runtime;
    private LocalProfile _profile = new(new Preferences(), null, []);

    public DictationHost(SpeechModelStore models, Func<bool> mayBegin)
    {
        _runtime = new ParakeetRuntime(models.Get(SpeechModelStore.EnglishId), models.VoiceActivityModel);
        // The formatter reads the profile on each call, so a changed vocabulary or preference
        // applies to the next recording.
        Session = new DictationSession(_runtime, _capture, Review, mayBegin,
            text => DictationFormatter.Format(text, _profile.Vocabulary, _profile.Preferences,
                Capitalization.IsEverydayWord).Text);
    }

    public DictationSession Session { get; }

    public ReviewDocument Review { get; } = new();

    public IReadOnlyList<AudioDevice> Microphones => _capture.Devices;

    public LocalProfile Profile
    {
        get => _profile;
        set => _profile = value ?? throw new ArgumentNullException(nameof(value));
    }

    /// <summary>Gives the runtime the profile's settings, then loads the model.</summary>
    public Task PrepareAsync()
    {
        var preferences = _profile.Preferences;
        _runtime.HotwordScore = preferences.HotwordScore;
        _runtime.LiveWords = preferences.LiveWords;
        _runtime.ParagraphPauseSeconds = preferences.ParagraphPauseSeconds;
        _runtime.VocabularyExpected = Words().Any();
        return Session.PrepareAsync();
    }

    /// <summary>Records from the saved microphone, with a hint for each saved word.</summary>
    public Task StartAsync()
    {
        var hints = Words().Select(word => new RecognitionHint(word.Spoken, [word.Spoken])).ToArray();
        return Session.StartAsync(Microphone(), new RecognitionContext("en", hints));
    }

    private IEnumerable<VocabularyEntry> Words() => _profile.Vocabulary.Where(entry => entry.Kind == EntryKind.Word);

    /// <summary>The saved microphone while it is still connected, else the system default.</summary>
    private string Microphone()
    {
        if (_profile.Microphone is { } saved && _capture.Normalize(saved) is var id && _capture.IsAvailable(id))
        {
            return id;
        }

        return WaveInCapture.DefaultDeviceId;
    }

    /// <summary>The session disposes the microphone and the runtime with it.</summary>
    public ValueTask DisposeAsync() => Session.DisposeAsync();
}
