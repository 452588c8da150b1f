/*
 * Runs one dictation at a time: a local speech model is loaded, a microphone's frames are pushed
 * into a decoder, and the finished transcript goes into a review document. Public operations take
 * one shared semaphore, so prepare, start, stop, cancel and disable never overlap. Snapshots sit
 * under a separate lock and are pushed to listeners through Changed. StartAsync launches a
 * background pump that copies frames into the decoder, and StopAsync stops capture, waits for the
 * pump, finishes the decoder and commits. A generation counter drops decoder callbacks from
 * earlier runs, and a transcript the review document refuses is held as pending until it is
 * applied or discarded.
 */
namespace CommercialDictation.Domain;

/// <summary>
/// Immutable state given to listeners; Revision rises by one on every change made by SetState,
/// OnLevel or OnRecognition, so listeners can order snapshots that arrive on different threads.
/// </summary>
public sealed record DictationSnapshot(
    DictationState State,
    string PartialText,
    AudioLevel Level,
    SessionFault Fault,
    long Revision = 0);

public sealed class DictationSession : IAsyncDisposable
{
    private readonly ILocalSpeechRuntime _runtime;
    private readonly IAudioCapture _capture;
    private readonly ReviewDocument _review;
    private readonly Func<bool> _mayBegin;
    private readonly Func<string, string>? _format;
    /// <summary>
    /// Lets one public operation run at a time; ApplyPending and DiscardPending only try it without
    /// waiting.
    /// </summary>
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    /// <summary>
    /// Guards only _snapshot; Announce runs after the lock is released, so listeners never run
    /// while it is held.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// Makes the capture stop request be issued once per run, and makes DisposeAsync create a
    /// single dispose task.
    /// </summary>
    private readonly object _stopGate = new();
    private DictationSnapshot _snapshot = new(DictationState.Disabled, "", new AudioLevel(0, 0), SessionFault.None, 0);
    /// <summary>
    /// Per-run cancellation linked to the caller's token; it is disposed and cleared by
    /// CleanRunAsync or by PrepareAsync's finally.
    /// </summary>
    private CancellationTokenSource? _operation;
    private ISpeechDecoder? _decoder;
    private Task? _pump, _stopTask, _disposeTask;
    /// <summary>
    /// Outcome recorded by a failed start or by the pump; None means the run may still be finished
    /// and committed.
    /// </summary>
    private SessionFault _pumpFailure;
    /// <summary>
    /// Set before LoadAsync begins, so a load that fails or is cancelled midway still counts as
    /// loaded and gets unloaded.
    /// </summary>
    private volatile bool _loaded;
    /// <summary>
    /// True only after warm-up succeeds; StartAsync requires it.
    /// </summary>
    private volatile bool _modelReady;
    /// <summary>
    /// Marks that capture StartAsync was called in this run, so stopping and draining the device
    /// are needed.
    /// </summary>
    private volatile bool _captureTouched;
    private volatile bool _closing;
    private bool _append;
    /// <summary>
    /// Set only when stopping capture throws and never cleared, so every later prepare or start
    /// ends in Faulted with CaptureFailed.
    /// </summary>
    private bool _captureBroken;
    /// <summary>
    /// Incremented at each start and each cleanup; a decoder callback carrying an older value is
    /// ignored.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Review revision taken at start; the commit is refused if the document changed during
    /// recording.
    /// </summary>
    private long _reviewRevision;
    /// <summary>
    /// Formatted transcript the review document refused; while it is set, StartAsync answers
    /// ReviewChanged instead of recording.
    /// </summary>
    private string? _pending;

    public DictationSession(ILocalSpeechRuntime runtime, IAudioCapture capture, ReviewDocument review, Func<bool> mayBegin,
        Func<string, string>? format = null)
    {
        _format = format;
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _capture = capture ?? throw new ArgumentNullException(nameof(capture));
        _review = review ?? throw new ArgumentNullException(nameof(review));
        _mayBegin = mayBegin ?? throw new ArgumentNullException(nameof(mayBegin));
        // Subscribed last, after every argument check, so a constructor that throws leaves no
        // handler on the capture; DisposeCoreAsync removes it.
        _capture.LevelChanged += OnLevel;
    }

    public DictationSnapshot Snapshot
    {
        get { lock (_stateGate) return _snapshot; }
    }

    /// <summary>
    /// Read volatilely because the pump writes it from a background thread.
    /// </summary>
    public string? PendingTranscript => Volatile.Read(ref _pending);
    /// <summary>
    /// Raised on whichever thread changed the state, including capture and decoder callback
    /// threads.
    /// </summary>
    public event Action<DictationSnapshot>? Changed;

    /// <summary>
    /// Refuses while a run is active, clears any leftover run, and loads and warms the model only
    /// when none is loaded; an already ready model goes straight to Ready.
    /// </summary>
    public async Task PrepareAsync(CancellationToken cancellationToken = default)
    {
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_closing)
            {
                throw new ObjectDisposedException(nameof(DictationSession));
            }

            if (Snapshot.State is DictationState.Recording or DictationState.Starting or DictationState.Stopping or DictationState.Processing)
            {
                throw new InvalidOperationException("Finish the current session before preparing the model.");
            }

            // Ends a run left behind by a fault or cancel before the model is touched.
            await CleanRunAsync().ConfigureAwait(false);
            if (_captureBroken)
            {
                SetState(DictationState.Faulted, SessionFault.CaptureFailed);
                return;
            }

            if (!_runtime.Info.IsInstalled)
            {
                SetState(DictationState.Faulted, SessionFault.Unavailable);
                return;
            }

            // The ready model is kept through Cancel and faults; another model needs the old one gone first.
            if (_loaded && !_modelReady && !await TryUnloadAsync().ConfigureAwait(false))
            {
                SetState(DictationState.Faulted, SessionFault.RecognitionFailed);
                return;
            }

            // Linked, so CancelOperation from StopAsync or CancelAsync can abort loading.
            _operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            SetState(DictationState.Loading);
            try
            {
                if (!_loaded)
                {
                    _loaded = true;
                    await _runtime.LoadAsync(cancellationToken: _operation.Token).ConfigureAwait(false);
                    await _runtime.WarmUpAsync(_operation.Token).ConfigureAwait(false);
                    _modelReady = true;
                }

                // Catches a cancel that arrived after WarmUpAsync returned without observing it.
                _operation.Token.ThrowIfCancellationRequested();
                SetState(DictationState.Ready);
            }
            catch (OperationCanceledException)
            {
                // If the unload works the session falls back to Disabled with Cancelled; if it
                // fails the model's state is unknown, so the session faults.
                var unloaded = await TryUnloadAsync().ConfigureAwait(false);
                SetState(unloaded ? DictationState.Disabled : DictationState.Faulted,
                    unloaded ? SessionFault.Cancelled : SessionFault.RecognitionFailed);
            }
            catch (Exception)
            {
                // The model may be half loaded; the fault owns a model that is known good.
                await TryUnloadAsync().ConfigureAwait(false);
                SetState(DictationState.Faulted, SessionFault.RecognitionFailed);
            }
            finally
            {
                _operation?.Dispose();
                _operation = null;
            }
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Holds the gate for the whole start, so a StopAsync issued meanwhile waits until the pump is
    /// running or the start has failed.
    /// </summary>
    public async Task StartAsync(string deviceId, RecognitionContext context, bool append = true,
        CancellationToken cancellationToken = default)
    {
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_closing)
            {
                throw new ObjectDisposedException(nameof(DictationSession));
            }

            var state = Snapshot.State;
            // Faulted is accepted so a session can retry, but the model must still be ready.
            if (state is not (DictationState.Ready or DictationState.Review or DictationState.Faulted))
            {
                throw new InvalidOperationException("The session is not ready for recording.");
            }

            await CleanRunAsync().ConfigureAwait(false);
            if (_captureBroken)
            {
                SetState(DictationState.Faulted, SessionFault.CaptureFailed);
                return;
            }

            if (!_modelReady || !_runtime.Info.IsInstalled)
            {
                SetState(DictationState.Faulted, SessionFault.Unavailable);
                return;
            }

            if (_pending is not null)
            {
                SetState(DictationState.Review, SessionFault.ReviewChanged);
                return;
            }

            // Asked on every start, after the other checks; a refusal leaves the session in Review
            // with AccessDenied.
            if (!_mayBegin())
            {
                SetState(DictationState.Review, SessionFault.AccessDenied);
                return;
            }

            // The server just listed this device, but a disconnect can race between requests.
            if (!_capture.Devices.Any(device => device.Id == deviceId))
            {
                throw new ArgumentException("Choose an available microphone.");
            }

            // Validates and copies before any state changes, so an invalid context throws with
            // nothing started.
            var frozen = FreezeContext(context);
            _reviewRevision = _review.Revision;
            _append = append;
            _pumpFailure = SessionFault.None;
            _operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The progress callback captures this value, which is how stale updates are told apart
            // later.
            var generation = Interlocked.Increment(ref _generation);
            SetState(DictationState.Starting);
            try
            {
                // DirectProgress calls back synchronously on the decoder's thread instead of
                // posting to a captured synchronization context as Progress<T> does.
                _decoder = await _runtime.CreateDecoderAsync(frozen,
                    new DirectProgress<RecognitionUpdate>(update => OnRecognition(update, generation)),
                    _operation.Token).ConfigureAwait(false);

                // Set before StartAsync so a device that fails partway through starting is still
                // stopped and drained.
                _captureTouched = true;
                await _capture.StartAsync(deviceId, _runtime.Info.SampleRate, _operation.Token).ConfigureAwait(false);
                _operation.Token.ThrowIfCancellationRequested();
                SetState(DictationState.Recording);
                // Copied into locals so the pump keeps this run's decoder and token after
                // CleanRunAsync clears the fields.
                var decoder = _decoder;
                var token = _operation.Token;
                // CancellationToken.None makes the pump always start and record its own outcome,
                // even when the run is already cancelled.
                _pump = Task.Run(() => PumpAsync(decoder, token), CancellationToken.None);
            }
            // The start's own fault stands in for the pump's, so draining a capture that failed
            // halfway cannot throw past the state change and leave the session in Starting.
            catch (OperationCanceledException)
            {
                _pumpFailure = SessionFault.Cancelled;
                await CleanRunAsync().ConfigureAwait(false);
                SetState(DictationState.Ready, SessionFault.Cancelled);
            }
            catch (Exception)
            {
                _pumpFailure = SessionFault.CaptureFailed;
                await CleanRunAsync().ConfigureAwait(false);
                SetState(DictationState.Faulted, SessionFault.CaptureFailed);
            }
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Ends normally when stopping capture completes the frame stream, leaving _pumpFailure at None
    /// for StopAsync to finish. On a failure it stops capture, releases the decoder and sets
    /// Faulted itself.
    /// </summary>
    private async Task PumpAsync(ISpeechDecoder decoder, CancellationToken token)
    {
        bool decoding = false, deviceLost = false;
        try
        {
            await foreach (AudioFrame frame in _capture.ReadFramesAsync(token).ConfigureAwait(false))
            {
                // Each frame is disposed after it is pushed, even when the push throws.
                using (frame)
                {
                    // Tells a decoder failure (RecognitionFailed) from a failure reading frames,
                    // which is treated as a lost device (CaptureFailed).
                    decoding = true;
                    await decoder.PushAudioAsync(frame.Samples, token).ConfigureAwait(false);
                    decoding = false;
                }
            }
        }
        catch (OperationCanceledException)
        {
            _pumpFailure = SessionFault.Cancelled;
        }
        catch (Exception)
        {
            _pumpFailure = decoding ? SessionFault.RecognitionFailed : SessionFault.CaptureFailed;
            deviceLost = !decoding;
        }

        // Only a failed run cleans up here; a normal end leaves the decoder for StopAsync.
        if (_pumpFailure != SessionFault.None)
        {
            try
            {
                await EnsureCaptureStoppedAsync().ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A stop that throws replaces the earlier fault, since the device itself is then
                // in doubt.
                _pumpFailure = SessionFault.CaptureFailed;
            }

            // A disconnected device has nothing left to read, but the words heard so far are worth the fault.
            if (deviceLost)
            {
                try
                {
                    var finalText = await decoder.FinishAsync(token).ConfigureAwait(false);
                    if (!string.IsNullOrWhiteSpace(finalText))
                    {
                        var formatted = Format(finalText);
                        // A refused commit keeps the formatted text as pending, as StopAsync does.
                        if (!_review.TryCommitRecognition(_reviewRevision, finalText, _append, formatted))
                        {
                            Volatile.Write(ref _pending, formatted);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            await ReleaseDecoderAsync().ConfigureAwait(false);
            SetState(DictationState.Faulted, _pumpFailure);
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Starting cannot be joined yet, so this stop cancels it before taking the gate.
        if (Snapshot.State == DictationState.Starting)
        {
            CancelOperation();
        }

        // The request is issued now; StopAsync must not await capture ahead of the silence tail.
        var stopping = EnsureCaptureStoppedAsync();
        // The caller's token cancels the run, not the gate wait, so a stop always gets its turn
        // and records a state.
        using var cancelRegistration = cancellationToken.Register(CancelOperation);
        await _operationGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var state = Snapshot.State;
            // A cancelled or disconnected session can still have a decoder to finish.
            if (state is not (DictationState.Recording or DictationState.Faulted) || (!_captureTouched && _pump is null))
            {
                // Nothing to stop, for example from Ready or Review, or from Faulted when no run
                // is left.
                return;
            }

            SetState(DictationState.Stopping);
            try
            {
                await stopping.ConfigureAwait(false);
                // Returns the same stop task if one was issued; it issues a new one when the
                // earlier call ran before capture was touched.
                await EnsureCaptureStoppedAsync().ConfigureAwait(false);
                if (_pump is not null)
                {
                    // The pump ends once the stopped capture's frame stream completes.
                    await _pump.ConfigureAwait(false);
                }

                // A pump or start failure is reported as is, and nothing is committed.
                if (_pumpFailure != SessionFault.None)
                {
                    SetState(DictationState.Faulted, _pumpFailure);
                    return;
                }
                SetState(DictationState.Processing);
                // The decoder and operation are present because a run reached Recording without a
                // pump failure.
                var recognized = await _decoder!.FinishAsync(_operation!.Token).ConfigureAwait(false);
                _operation.Token.ThrowIfCancellationRequested();
                // Finalization can finish without an update, so commands and the main partial could otherwise never meet.
                var formatted = Format(recognized);
                if (!_review.TryCommitRecognition(_reviewRevision, recognized, _append, formatted))
                {
                    Volatile.Write(ref _pending, formatted);
                    SetState(DictationState.Review, SessionFault.ReviewChanged);
                    return;
                }

                SetState(DictationState.Review);
            }
            catch (OperationCanceledException)
            {
                // A cancel during finishing commits nothing and returns to Review.
                SetState(DictationState.Review, SessionFault.Cancelled);
            }
            catch (Exception)
            {
                SetState(DictationState.Faulted, SessionFault.RecognitionFailed);
            }
            finally
            {
                // Runs even after faults, and may still turn the state into Faulted when the
                // capture broke.
                await CleanRunAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _operationGate.Release();
        }
    }

    public async Task CancelAsync()
    {
        // Cancels before taking the gate, so a start or stop holding it is interrupted and lets
        // go.
        CancelOperation();
        var stopping = EnsureCaptureStoppedAsync();
        // StopAsync records a durable state even after this token is cancelled.
        await _operationGate.WaitAsync().ConfigureAwait(false);
        try
        {
            try
            {
                await stopping.ConfigureAwait(false);
                await CleanRunAsync().ConfigureAwait(false);
                // Abandoning a recording does not give up a ready model; only a model error does.
                SetState(_modelReady ? DictationState.Ready : DictationState.Disabled, SessionFault.Cancelled);
            }
            catch (Exception)
            {
                SetState(DictationState.Faulted, SessionFault.CaptureFailed);
            }
        }
        finally
        {
            _operationGate.Release();
        }
    }

    public async Task DisableAsync()
    {
        // CancelAsync takes and releases the gate itself, so the gate is taken again here.
        await CancelAsync().ConfigureAwait(false);
        // Before unload, or the join can land on a runtime another request is already rebuilding.
        await _operationGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A start that took the gate between the cancel and this wait has its run ended too,
            // so no microphone or pump outlives the model.
            CancelOperation();
            await CleanRunAsync().ConfigureAwait(false);
            // A failed unload falls to the catch and faults the session.
            await UnloadAsync().ConfigureAwait(false);
            SetState(DictationState.Disabled);
        }
        catch (Exception)
        {
            SetState(DictationState.Faulted, SessionFault.RecognitionFailed);
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// Never waits: returns false while another operation holds the gate, when nothing is pending,
    /// or when the commit is refused, and then keeps the pending text.
    /// </summary>
    public bool ApplyPending(bool append = false)
    {
        if (!_operationGate.Wait(0))
        {
            return false;
        }

        try
        {
            if (_pending is null)
            {
                return false;
            }

            // Uses the current revision, so edits made since recording are not a conflict; the
            // null format follows because the pending text is already formatted.
            if (!_review.TryCommitRecognition(_review.Revision, _pending, append, null))
            {
                return false;
            }
            _pending = null;
            SetState(DictationState.Review);
            return true;
        }
        finally
        {
            _operationGate.Release();
        }
    }

    public void DiscardPending()
    {
        if (!_operationGate.Wait(0))
        {
            // Unlike ApplyPending, a busy session throws here instead of returning false.
            throw new InvalidOperationException("Wait for processing to finish.");
        }

        try
        {
            _pending = null;
        }
        finally
        {
            _operationGate.Release();
        }
    }

    /// <summary>
    /// All callers in one run share one stop task; a synchronous throw becomes a faulted task, so
    /// callers see it only when they await.
    /// </summary>
    private Task EnsureCaptureStoppedAsync()
    {
        lock (_stopGate)
        {
            // Cancellation before the first read is immediate, and touching WASAPI would block forever.
            if (!_captureTouched)
            {
                return Task.CompletedTask;
            }

            if (_stopTask is not null)
            {
                return _stopTask;
            }

            try
            {
                return _stopTask = _capture.StopAsync(CancellationToken.None);
            }
            catch (Exception error)
            {
                return _stopTask = Task.FromException(error);
            }
        }
    }

    /// <summary>
    /// Stops capture, waits for the pump, drains unread frames, releases the decoder and resets the
    /// run's fields, in that order, so no frame reaches a released decoder.
    /// </summary>
    private async Task CleanRunAsync()
    {
        try
        {
            await EnsureCaptureStoppedAsync().ConfigureAwait(false);
        }
        catch (Exception)
        {
            // A live or faulted microphone makes this run's capture object useless for a future accepted start.
            CancelOperation();
            _captureBroken = true;
            // Later prepare or start calls see _captureBroken and fault instead of using this
            // capture.
            await _capture.DisposeAsync().ConfigureAwait(false);
        }

        if (_pump is not null)
        {
            await _pump.ConfigureAwait(false);
        }

        if (_captureTouched && !_captureBroken)
        {
            try
            {
                // Drains frames still buffered so the next run does not read this run's audio; an
                // error here propagates unless the pump already recorded a fault.
                await foreach (var unread in _capture.ReadFramesAsync(CancellationToken.None).ConfigureAwait(false))
                {
                    unread.Dispose();
                }
            }
            catch (Exception) when (_pumpFailure != SessionFault.None)
            {
                // The pump's fault is already the one the caller gets; a device that cannot restart then ends the session.
            }
        }

        await ReleaseDecoderAsync().ConfigureAwait(false);
        // Clearing _stopTask lets the next run issue its own stop.
        _pump = null; _captureTouched = false; _stopTask = null;
        _operation?.Dispose();
        _operation = null;
        // Invalidates every callback still pending from this run.
        Interlocked.Increment(ref _generation);
        if (_captureBroken)
        {
            SetState(DictationState.Faulted, SessionFault.CaptureFailed);
        }
    }

    private string Format(string recognized)
    {
        // No formatter is the same as a formatter that changes nothing.
        if (_format is null || recognized.Length == 0)
        {
            return recognized;
        }

        try
        {
            // A formatter that throws leaves the raw transcript, never an error.
            return _format(recognized);
        }
        catch (Exception)
        {
            // The heard words always survive; the layout will be retried on the next result.
            return recognized;
        }
    }

    private async Task ReleaseDecoderAsync()
    {
        // The exchange disposes the decoder once, even if the pump and a cleanup release it at the
        // same time.
        var decoder = Interlocked.Exchange(ref _decoder, null);
        if (decoder is not null)
        {
            await decoder.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// _loaded is cleared only after a successful unload, so a failed unload leaves it true and a
    /// later prepare tries again.
    /// </summary>
    private async Task UnloadAsync()
    {
        // Until this returns, the runtime may still be running caller-owned callbacks and must stay usable by unload alone.
        _modelReady = false;   // No recording once it has begun, even if the unload itself fails.
        if (!_loaded)
        {
            return;
        }

        await _runtime.UnloadAsync(CancellationToken.None).ConfigureAwait(false);
        _loaded = false;
    }

    private async Task<bool> TryUnloadAsync()
    {
        try
        {
            await UnloadAsync().ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The source may be disposed by the gate holder while this runs, so that exception is ignored.
    /// </summary>
    private void CancelOperation()
    {
        try
        {
            _operation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Every state change clears PartialText and Level, so a partial transcript or a meter reading
    /// never lingers into Stopping or Review.
    /// </summary>
    private void SetState(DictationState state, SessionFault fault = SessionFault.None)
    {
        DictationSnapshot snapshot;
        lock (_stateGate)
        {
            snapshot = _snapshot = new(state, "", new AudioLevel(0, 0), fault, _snapshot.Revision + 1);
        }

        Announce(snapshot);
    }

    /// <summary>
    /// Raised by the capture's LevelChanged event, on its thread.
    /// </summary>
    private void OnLevel(AudioLevel level)
    {
        DictationSnapshot snapshot;
        lock (_stateGate)
        {
            // A stale level after processing has begun would make that live state lie.
            if (_snapshot.State is not (DictationState.Recording or DictationState.Starting))
            {
                return;
            }

            snapshot = _snapshot = _snapshot with { Level = level, Revision = _snapshot.Revision + 1 };
        }
        Announce(snapshot);
    }

    private void OnRecognition(RecognitionUpdate update, long generation)
    {
        DictationSnapshot snapshot;
        lock (_stateGate)
        {
            // Out-of-order decoder callbacks cannot repaint a stopped, cancelled, or newer session.
            if (generation != _generation || _snapshot.State != DictationState.Recording || !_runtime.Info.SupportsPartialResults)
            {
                return;
            }

            snapshot = _snapshot = _snapshot with { PartialText = update.Text, Revision = _snapshot.Revision + 1 };
        }
        Announce(snapshot);
    }

    private void Announce(DictationSnapshot snapshot)
    {
        // Read once, so a listener leaving on another thread cannot empty it between the check and
        // the list.
        var changed = Changed;
        if (changed is null)
        {
            return;
        }

        // A listener that outlived a sign-out cannot take the session down with it.
        foreach (var listener in changed.GetInvocationList())
        {
            try
            {
                ((Action<DictationSnapshot>)listener).Invoke(snapshot);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Limits: language non-blank and at most 35 characters, at most 2000 hints, each with a
    /// non-blank spelling of at most 200 characters and at most 16 non-blank spoken forms of at
    /// most 200. The lists are copied into read-only arrays, so later changes by the caller do not
    /// reach the decoder.
    /// </summary>
    private static RecognitionContext FreezeContext(RecognitionContext context)
    {
        // Runtimes run on caller-defined synthetic input; the boundary checks real data the same way it checks settings.
        if (context is null || string.IsNullOrWhiteSpace(context.Language) || context.Language.Length > 35 || context.Hints is null || context.Hints.Count > 2000)
        {
            throw new ArgumentException("Invalid recognition context.");
        }

        var hints = context.Hints.Select(hint =>
        {
            if (hint is null || string.IsNullOrWhiteSpace(hint.PreferredSpelling) || hint.PreferredSpelling.Length > 200
                || hint.SpokenForms is null || hint.SpokenForms.Count > 16 || hint.SpokenForms.Any(form => string.IsNullOrWhiteSpace(form) || form.Length > 200))
            {
                throw new ArgumentException("Invalid vocabulary hint.");
            }

            return new RecognitionHint(hint.PreferredSpelling, Array.AsReadOnly(hint.SpokenForms.ToArray()));
        }).ToArray();
        return new RecognitionContext(context.Language, Array.AsReadOnly(hints));
    }

    public ValueTask DisposeAsync()
    {
        lock (_stopGate)
        {
            // The lock makes concurrent calls share one dispose task.
            return new(_disposeTask ??= DisposeCoreAsync());
        }
    }

    private async Task DisposeCoreAsync()
    {
        // Set before disabling, so a prepare or start that gets the gate afterwards throws
        // ObjectDisposedException.
        _closing = true;
        await DisableAsync().ConfigureAwait(false);
        _capture.LevelChanged -= OnLevel;
        try
        {
            await _capture.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            // The runtime is disposed even when disposing the capture throws.
            await _runtime.DisposeAsync().ConfigureAwait(false);
        }
    }
}

/// <summary>
/// Reports synchronously on the caller's thread, with no context capture.
/// </summary>
internal sealed class DirectProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
