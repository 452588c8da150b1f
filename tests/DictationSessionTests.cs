/*
 * Drives a DictationSession built as the host builds it: the Parakeet runtime over a temporary
 * model folder, a WavFileCapture playing the dictation recording as the microphone, a
 * ReviewDocument, an entitlement check over a trial record, and the formatter. Each test prepares
 * the session, then starts, waits for the file to play out and stops. It then checks the states
 * seen, the fault and the review text. xUnit makes a new instance for each test, so every test
 * gets its own folder, microphone and document, and Dispose deletes the folder.
 */
using CommercialDictation.Domain;
using CommercialDictation.Licensing;
using CommercialDictation.Speech;
using CommercialDictation.Stubs;

namespace CommercialDictation.Tests;

/// <summary>The session joined as DictationHost joins it, behind the trial's rules.</summary>
public sealed class DictationSessionTests : IDisposable
{
    private static readonly RecognitionContext English = new("en", []);
    private readonly SpeechModelFolder _folder = new();
    /// <summary>
    /// Not readonly because a test may swap in another file. The swap must happen before Session()
    /// is called, since Session reads this field at that moment.
    /// </summary>
    private WavFileCapture _microphone = new(SpeechModelFolder.Dictation);
    private readonly ReviewDocument _review = new();

    private DictationSession Session(int trialDaysAgo = 1, SpeechModelFolder? folder = null)
    {
        folder ??= _folder;
        // The trial starts trialDaysAgo days before now; the lambda below evaluates the policy
        // each time it is called, not once here.
        var record = new LicenseRecord(DateTimeOffset.UtcNow.AddDays(-trialDaysAgo));
        var preferences = new Preferences();
        return new DictationSession(new ParakeetRuntime(folder.Model, folder.Store.VoiceActivityModel), _microphone, _review,
            () => EntitlementPolicy.Evaluate(record, DateTimeOffset.UtcNow).Status.CanStartDictation,
            text => DictationFormatter.Format(text, [], preferences, Capitalization.IsEverydayWord).Text);
    }

    private async Task RecordAsync(DictationSession session, Action? whileRecording = null)
    {
        await session.StartAsync(_microphone.Devices[0].Id, English);
        Assert.Equal(DictationState.Recording, session.Snapshot.State);
        whileRecording?.Invoke();
        // Waits until every chunk of the file has been written into the capture buffer before the
        // session is told to stop.
        await _microphone.Played;
        await session.StopAsync();
    }

    [Fact]
    public async Task DictatingGoesFromReadyThroughRecordingToFormattedReview()
    {
        await using var session = Session();
        List<DictationState> states = [];
        // Keeps only changes of state, dropping repeated snapshots with the same state; the lock
        // guards the list in case Changed is raised from more than one thread.
        session.Changed += snapshot => { lock (states) if (states.LastOrDefault() != snapshot.State) states.Add(snapshot.State); };

        await session.PrepareAsync();
        await RecordAsync(session);

        Assert.Equal([DictationState.Loading, DictationState.Ready, DictationState.Starting, DictationState.Recording,
            DictationState.Stopping, DictationState.Processing, DictationState.Review], states);
        Assert.Equal(SessionFault.None, session.Snapshot.Fault);
        // Text holds the formatted transcript with numbers as digits, while RawText keeps the
        // words as recognised, so "twenty five" appears only there.
        Assert.Contains("thank you", _review.Text);
        Assert.Contains("25 boxes", _review.Text);
        Assert.Contains("twenty five", _review.RawText);
    }

    [Fact]
    public async Task AnEndedTrialDeniesRecording()
    {
        // Fifteen days is past the end of the trial, so the entitlement lambda returns false.
        await using var session = Session(trialDaysAgo: 15);
        await session.PrepareAsync();

        await session.StartAsync(_microphone.Devices[0].Id, English);

        // A refused start goes to Review with AccessDenied rather than to Faulted, and nothing is
        // committed to the document.
        Assert.Equal(DictationState.Review, session.Snapshot.State);
        Assert.Equal(SessionFault.AccessDenied, session.Snapshot.Fault);
        Assert.Equal("", _review.Text);
    }

    [Fact]
    public async Task ARecordingThatLandsOnEditedTextWaitsUntilAppliedOrDiscarded()
    {
        await using var session = Session();
        await session.PrepareAsync();

        // The edit lands while recording, so the finished transcript is not committed over it; it
        // is held as PendingTranscript with the ReviewChanged fault.
        await RecordAsync(session, () => _review.Edit("Typed by hand."));
        Assert.Equal(SessionFault.ReviewChanged, session.Snapshot.Fault);
        Assert.Contains("25 boxes", session.PendingTranscript);
        session.DiscardPending();
        Assert.Null(session.PendingTranscript);
        Assert.Equal("Typed by hand.", _review.Text);

        await RecordAsync(session, () => _review.Edit("Typed again."));
        // Appending keeps the hand-typed text and adds the transcript after a space.
        Assert.True(session.ApplyPending(append: true));
        Assert.StartsWith("Typed again. ", _review.Text);
        Assert.Contains("25 boxes", _review.Text);
        Assert.Null(session.PendingTranscript);
    }

    [Fact]
    public async Task DisablingEndsARecordingThatStartedWhileItWaited()
    {
        await using var session = Session();
        await session.PrepareAsync();
        // The first recording has played out but has not been stopped when the stop, disable and
        // second start race below.
        await session.StartAsync(_microphone.Devices[0].Id, English);
        await _microphone.Played;
        List<DictationSnapshot> snapshots = [];
        session.Changed += snapshot => { lock (snapshots) snapshots.Add(snapshot); };

        // The stop holds the gate; the start queued behind the disable's cancel runs before its unload.
        var stopping = session.StopAsync();
        var disabling = session.DisableAsync();
        // The third task starts a second recording while the stop and the disable are still in
        // flight.
        await Task.WhenAll(stopping, disabling, session.StartAsync(_microphone.Devices[0].Id, English));

        // Proves the queued start did run rather than being dropped.
        Assert.Contains(snapshots, snapshot => snapshot.State == DictationState.Starting);
        Assert.Equal(DictationState.Disabled, session.Snapshot.State);
        // The second recording's pump was cancelled before the model went, not left running.
        Assert.Equal(SessionFault.Cancelled, snapshots.Last(snapshot => snapshot.State != DictationState.Disabled).Fault);
    }

    [Fact]
    public async Task AMicrophoneThatFailsToStartFaultsTheSession()
    {
        // These 15 bytes are shorter than the 12-byte header plus one 8-byte chunk header, so
        // ReadPcm's loop never runs and StartAsync throws InvalidDataException.
        var notAudio = Path.Combine(_folder.Store.Root, "not-audio.wav");
        File.WriteAllText(notAudio, "not a recording");
        _microphone = new WavFileCapture(notAudio);
        await using var session = Session();
        await session.PrepareAsync();

        await session.StartAsync(notAudio, English);

        Assert.Equal(DictationState.Faulted, session.Snapshot.State);
        Assert.Equal(SessionFault.CaptureFailed, session.Snapshot.Fault);
    }

    [Fact]
    public async Task PreparingWithoutModelFilesIsUnavailable()
    {
        // Without the files the model counts as not installed, so preparing faults as Unavailable.
        using var empty = new SpeechModelFolder(withFiles: false);
        await using var session = Session(folder: empty);

        await session.PrepareAsync();

        Assert.Equal(DictationState.Faulted, session.Snapshot.State);
        Assert.Equal(SessionFault.Unavailable, session.Snapshot.Fault);
    }

    public void Dispose() => _folder.Dispose();
}
