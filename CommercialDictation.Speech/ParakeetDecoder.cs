/*
 * Turns pushed audio into dictated text in two stages, each running on its own task. Each push
 * feeds an utterance segmenter, which cuts pieces and hands them to Enqueue. Enqueue grades each
 * piece by how much speech it held and queues it for DecodeLoopAsync, which decodes pieces in
 * order, records each text with a boundary and reports the joined text. With live previews on,
 * QueueLiveWords and Enqueue also queue greedy decodes of the piece still being cut, and
 * LiveLoopAsync shows them after the final text. Text lists, preview state and pieces awaiting
 * their final decode are guarded by a lock on _texts, and FinishAsync must follow the last push.
 */
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using CommercialDictation.Domain;
using SherpaOnnx;

namespace CommercialDictation.Speech;

internal sealed class ParakeetDecoder : ISpeechDecoder, IAsyncDisposable
{
    private enum PieceHeard
    {
        Speech,
        Doubtful,
        Nothing
    }

    /// <summary>
    /// Samples to preview. KeepTo is the piece position whose text becomes a fixed prefix for later
    /// previews, or 0 for a replaceable preview. EndsPiece is the number of a just-cut piece, or 0
    /// for a mid-piece preview. From is where Samples begins in that cut piece.
    /// </summary>
    private readonly record struct LiveJob(float[] Samples, int KeepTo, long EndsPiece, int From);

    private readonly ParakeetRuntime _runtime;
    private readonly OfflineRecognizer _greedy;
    private readonly OfflineRecognizer _biased;
    private readonly nint _biasedHandle;
    private readonly string _hotwords;
    private readonly IReadOnlyList<string> _terms;
    private readonly IProgress<RecognitionUpdate>? _updates;
    private readonly UtteranceSegmenter _segmenter;
    private const double LeastSpeechSeconds = 0.3;
    private const float NearSilence = 0.01f; // a piece is loud if, anywhere, 20 ms averages at least this
    /// <summary>
    /// Set once any piece holds at least LeastSpeechSeconds of speech; from then on short pieces
    /// are dropped instead of being graded by loudness.
    /// </summary>
    private bool _speechHeard;
    private const int LiveMinimumIntervalMs = 300;
    /// <summary>
    /// At 16 kHz, 8000 samples is half a second of new audio before a preview, 6400 is the shortest
    /// tail worth decoding, and 48000 is the length after which text is fixed at a quiet cut
    /// searched within the last 16000.
    /// </summary>
    private const int LiveMinimumSamples = 8000;
    private const int LiveShortestTail = 6400;
    private const int LiveSlowDecodeMs = 500;
    private const int LiveSlowBackOff = 3;
    private const int LiveKeepSamples = 48000;
    private const int LiveQuietSearch = 16000;
    private const int LiveMostPiecesWaiting = 1; // with more queued, the backlog is already the fastest preview — don't add to it
    private readonly Task? _liveWorker;
    private readonly bool _live;
    /// <summary>
    /// Counts live jobs queued or running; QueueLiveWords adds no preview while it is nonzero, so
    /// mid-piece previews do not pile up.
    /// </summary>
    private int _liveBusy;
    /// <summary>
    /// Tick count before which no new mid-piece preview is queued.
    /// </summary>
    private long _liveDue;
    /// <summary>
    /// Start, within the piece being cut, of audio not yet covered by kept preview text; _keptTo
    /// lists each such cut in ascending order.
    /// </summary>
    private int _liveFrom;
    private long _liveSpeech;
    private int _lastPreviewLength;
    /// <summary>
    /// _piecesQueued minus _piecesDone is the final-decode backlog; pieces finish in number order,
    /// so _piecesDone is the newest finished piece.
    /// </summary>
    private long _piecesQueued;
    private long _piecesDone;
    /// <summary>
    /// Text fixed for the kept part of the current piece, followed by the latest full preview of
    /// that piece.
    /// </summary>
    private string _liveKept = "";
    private string _liveNow = "";
    /// <summary>
    /// Preview text of pieces already cut but not yet finally decoded, keyed by piece number so
    /// they show in order.
    /// </summary>
    private readonly SortedDictionary<long, string> _heardPieces = new();
    private readonly List<int> _keptTo = [];
    /// <summary>
    /// Each kept preview text paired with the cut it reaches, so a piece-end job can pick the text
    /// covering everything before its tail.
    /// </summary>
    private readonly List<(int KeepIndex, string Kept)> _keptWords = [];
    /// <summary>
    /// The last 48000 samples at most of the previously decoded piece, handed to CheckBreak
    /// together with the next piece.
    /// </summary>
    private float[]? _previousPiece;

    public ParakeetDecoder(ParakeetRuntime runtime, OfflineRecognizer greedy, OfflineRecognizer biased,
        nint biasedHandle, string hotwords, IReadOnlyList<string> terms, IVoiceDetector detector, IProgress<RecognitionUpdate>? updates, Segmentation segmentation,
        bool repairBreaks, double paragraphPauseSeconds, bool live = false)
    {
        // Previews need somewhere to report, so they stay off without an updates sink.
        _live = live && updates != null;
        _repairBreaks = repairBreaks;
        _paragraphPause = paragraphPauseSeconds;
        _runtime = runtime;
        _greedy = greedy;
        _biased = biased;
        _biasedHandle = biasedHandle;
        _hotwords = hotwords;
        _terms = terms;
        _updates = updates;
        _segmenter = new UtteranceSegmenter(detector, segmentation.MinPauseSeconds,
            segmentation.MinChunkSeconds, segmentation.MaxChunkSeconds, paragraphPauseSeconds);
        _worker = Task.Run(DecodeLoopAsync);
        if (_live)
            _liveWorker = Task.Run(LiveLoopAsync);
    }

    public Task PushAudioAsync(ReadOnlyMemory<float> samples, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (_finished)
            throw new InvalidOperationException("The utterance is already finished.");
        // The faulted worker task is returned so that the caller's await rethrows the decoding
        // error.
        if (_worker.IsFaulted)
            return _worker; // surfaces the decoder error instead of silently discarding it
        // Segmentation runs synchronously on the caller's thread.
        _segmenter.Push(samples.Span, Enqueue);
        if (_live)
            QueueLiveWords();
        return Task.CompletedTask;
    }


    public async Task<string> FinishAsync(CancellationToken cancellationToken)
    {
        if (_finished)
            throw new InvalidOperationException("The utterance is already finished.");
        _finished = true;
        _segmenter.Flush(Enqueue);
        _segments.Writer.TryComplete();
        _liveJobs.Writer.TryComplete();

        // Caller cancellation stops both loops through _stop, and the decoder then cannot finish
        // normally.
        using (var cancelOnCallerCancellation = cancellationToken.Register(() => _stop.Cancel()))
            await _worker.ConfigureAwait(false);
        // Covers cancellation that arrives after the worker has already completed.
        cancellationToken.ThrowIfCancellationRequested();
        lock (_texts) return Join();
    }

    private void Enqueue(float[] segment)
    {
        // Pieces are numbered from 1; the number 0 marks a live job that ends no piece.
        var piece = ++_piecesQueued;
        // Until real speech has been heard once, a short quiet piece is still decoded if
        // anything in it is loud; after that, short pieces are skipped.
        var heard = _segmenter.SpeechInLastPiece >= LeastSpeechSeconds ? PieceHeard.Speech
            : _speechHeard ? PieceHeard.Nothing
            : Loudest(segment) < NearSilence ? PieceHeard.Nothing
            : PieceHeard.Doubtful;
        // Updated after grading, so the current piece is judged by the pieces that came before it.
        _speechHeard |= _segmenter.SpeechInLastPiece >= LeastSpeechSeconds;

        if (_live && !_finished)
        {
            // Last keep point inside this piece; the live preview already fixed text up to there,
            // so only the tail after it is decoded.
            var since = _keptTo.LastOrDefault(to => to <= segment.Length);
            // An empty tail is still sent: its job clears the live state and keeps any fixed text
            // as this piece's preview.
            float[] rest = heard != PieceHeard.Speech || PiecesWaiting() > LiveMostPiecesWaiting
                ? ([]) : segment[since..];
            Interlocked.Increment(ref _liveBusy);
            if (!_liveJobs.Writer.TryWrite(new LiveJob(rest, 0, piece, since)))
            {
                Interlocked.Decrement(ref _liveBusy);
                Array.Clear(rest);
            }
        }
        // The next piece starts with no kept preview.
        _liveFrom = 0;
        _keptTo.Clear();
        // The write fails only once the channel is completed, and the samples are then zeroed
        // instead.
        if (!_segments.Writer.TryWrite((segment, _segmenter.PauseBeforeLastPiece, piece, heard)))
            Array.Clear(segment);
    }

    private long PiecesWaiting() => Volatile.Read(ref _piecesQueued) - Volatile.Read(ref _piecesDone);

    /// <summary>
    /// Returns the RMS of the loudest 320-sample window, stepping by 160 so windows overlap by
    /// half. For 1000 samples, windows start at 0, 160, 320, 480 and 640; fewer than 320 samples
    /// give 0.
    /// </summary>
    private static double Loudest(float[] samples)
    {
        double best = 0;
        for (var frame = 0; frame + 320 <= samples.Length; frame += 160)
        {
            double sum = 0;
            for (var i = frame; i < frame + 320; i++) sum += samples[i] * samples[i];
            best = Math.Max(best, sum);
        }
        return Math.Sqrt(best / 320);
    }

    // Runs on the caller's thread after each push; a long piece is previewed in steps
    // that end at a quiet point.
    private void QueueLiveWords()
    {
        // Skips while a preview is pending, before _liveDue, when no new speech has arrived since
        // the last preview, or when more than one piece awaits its final decode.
        if (Volatile.Read(ref _liveBusy) != 0 || Environment.TickCount64 < Volatile.Read(ref _liveDue)
            || _segmenter.SpeechSamples <= _liveSpeech || PiecesWaiting() > LiveMostPiecesWaiting)
            return;
        var end = _segmenter.PieceLength;
        if (end - _liveFrom < LiveMinimumSamples) return;
        // Example: with _liveFrom at 0 and 50000 samples cut, keep is the quietest point in the
        // last 16000 samples, say 40000. Samples 0 to 40000 are decoded as kept text, and the next
        // preview starts at 40000.
        var large = end - _liveFrom >= LiveKeepSamples;
        var keep = large ? _segmenter.QuietestPointBefore(end, LiveQuietSearch) : end;
        var samples = _segmenter.CopyOfPiece(_liveFrom, keep);
        if (large) { _liveFrom = keep; _keptTo.Add(keep); }
        _liveSpeech = _segmenter.SpeechSamples;
        Interlocked.Increment(ref _liveBusy);
        if (!_liveJobs.Writer.TryWrite(new LiveJob(samples, large ? keep : 0, 0, 0)))
        {
            Interlocked.Decrement(ref _liveBusy);
            Array.Clear(samples);
        }
    }

    private async Task LiveLoopAsync()
    {
        try
        {
            await foreach (var job in _liveJobs.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
            {
                // Previews are skipped after finishing. A failing preview is dropped and the loop
                // goes on, while finally zeroes the samples and releases the busy count.
                try { if (!_finished) ShowLiveWords(job); }
                catch (Exception) { }
                finally
                {
                    Array.Clear(job.Samples);
                    Interlocked.Decrement(ref _liveBusy);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void ShowLiveWords(LiveJob job)
    {
        var started = Environment.TickCount64;
        var text = job.Samples.Length < LiveShortestTail ? ""
            : _runtime.DecodeLive(_greedy, job.Samples);
        var elapsed = Environment.TickCount64 - started;
        // When a slow decode of 500 ms or more meets a backlog, the next preview waits three times
        // as long: a 600 ms decode gives an 1800 ms wait.
        var decodeTime = elapsed >= LiveSlowDecodeMs && PiecesWaiting() > 0
            ? elapsed * LiveSlowBackOff : elapsed;
        // Only mid-piece previews set the timer; piece-end jobs are not throttled.
        if (job.EndsPiece == 0)
            Volatile.Write(ref _liveDue, Environment.TickCount64 + Math.Max(LiveMinimumIntervalMs, decodeTime));
        var decoded = text.Length > 0 && !RepetitionGuard.IsStuck(text);
        // An empty or repeating decode leaves a mid-piece preview unchanged, but a piece-end job
        // continues so that the live state is reset.
        if (!decoded && job.EndsPiece == 0)
            return;

        // A piece-end job starts from the kept text that reaches up to the start of its tail; a
        // mid-piece job extends the current kept text.
        var kept = job.EndsPiece != 0 ? _keptWords.LastOrDefault(k => k.KeepIndex <= job.From).Kept ?? "" : _liveKept;
        var now = decoded ? JoinLive(kept, text) : kept;
        string preview;
        lock (_texts)
        {
            if (job.EndsPiece == 0)
            {
                if (job.KeepTo > 0) { _liveKept = now; _keptWords.Add((job.KeepTo, now)); }
                _liveNow = now;
            }
            else
            {
                _liveKept = _liveNow = "";
                _keptWords.Clear();
                // The preview is stored only if the final decode of that piece has not already
                // finished.
                if (job.EndsPiece > Volatile.Read(ref _piecesDone) && now.Length > 0)
                    _heardPieces[job.EndsPiece] = now;
            }
            preview = LivePreview();
            // A piece-end preview that would shorten the shown text is not reported.
            if (job.EndsPiece != 0 && preview.Length < _lastPreviewLength) return;
            _lastPreviewLength = preview.Length;
        }
        _updates?.Report(new RecognitionUpdate(preview, false));
    }

    /// <summary>
    /// Puts the final joined text first, then previews of cut pieces in piece order, then the
    /// current piece's preview; call it with _texts locked.
    /// </summary>
    private string LivePreview()
    {
        var parts = new List<string>(_heardPieces.Count + 2);
        if (_texts.Count > 0) parts.Add(Join());
        parts.AddRange(_heardPieces.Values);
        if (_liveNow.Length > 0) parts.Add(_liveNow);
        return string.Join(' ', parts);
    }

    /// <summary>
    /// Example: kept "We left." and text "Then we ate" give "We left then we ate", while "I" or
    /// "NASA" keep their capitals. The text must not be empty.
    /// </summary>
    private static string JoinLive(string kept, string text)
    {
        if (kept.Length == 0) return text;
        var join = char.IsUpper(text[0]) && text.Length > 1 && char.IsLower(text[1])
            ? char.ToLowerInvariant(text[0]) + text[1..] : text;
        return kept.TrimEnd('.') + " " + join;
    }

    private async Task DecodeLoopAsync()
    {
        await foreach (var (samples, pauseBefore, piece, heard) in _segments.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
        {
            try
            {
                // Skipped pieces still run the finally block, so the backlog count and the preview
                // map stay correct.
                if (heard == PieceHeard.Nothing) continue;
                var text = _runtime.DecodeSegment(_greedy, _biased, _biasedHandle, _hotwords,
                    _terms, samples);
                // A doubtful piece is dropped when decoding gives only non-speech sounds.
                if (text.Length == 0 || heard == PieceHeard.Doubtful && ParakeetRuntime.IsOnlySounds(text)) continue;
                var longPause = _paragraphPause > 0 && pauseBefore >= _paragraphPause;
                bool? broken = null;
                var lowercaseStart = false;
                var paragraphAllowed = true;
                string breakCheckText;
                lock (_texts) breakCheckText = _texts.Count > 0 ? _texts[^1] : "";
                // A break is checked only when repairing is on, a previous piece exists and the
                // last text ends a sentence.
                if (_repairBreaks && _previousPiece != null && breakCheckText.EndsWith('.'))
                {
                    (broken, lowercaseStart, paragraphAllowed) = _runtime.CheckBreak(_greedy, _previousPiece, samples, text);
                }
                if (_previousPiece != null) Array.Clear(_previousPiece);
                // Copied because the finally block zeroes samples.
                _previousPiece = samples.Length > LiveKeepSamples
                    ? samples[^LiveKeepSamples..] : (float[])samples.Clone();
                string preview;
                lock (_texts)
                {
                    _texts.Add(text);
                    // Texts and boundaries are added together so that their indexes match for
                    // SegmentJoiner.
                    _boundaries.Add(new Boundary(longPause && paragraphAllowed, broken, lowercaseStart));
                    _heardPieces.Remove(piece);
                    preview = _live ? LivePreview() : Join();
                }
                _updates?.Report(new RecognitionUpdate(preview, false));
            }
            finally
            {
                lock (_texts) _heardPieces.Remove(piece);
                // Written after the piece is removed from _heardPieces, so a piece-end preview
                // arriving later sees the piece is finished and does not store it.
                Volatile.Write(ref _piecesDone, piece);
                Array.Clear(samples);
            }
        }
    }

    /// <summary>
    /// Pieces are written only by Enqueue; live jobs come from both Enqueue and QueueLiveWords.
    /// </summary>
    private readonly Channel<(float[] Samples, double PauseBefore, long Piece, PieceHeard Heard)> _segments
        = Channel.CreateUnbounded<(float[] Samples, double PauseBefore, long Piece, PieceHeard Heard)>(
            new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
    private readonly Channel<LiveJob> _liveJobs
        = Channel.CreateUnbounded<LiveJob>(
            new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
    private readonly List<string> _texts = [];
    private readonly List<Boundary> _boundaries = [];
    private readonly double _paragraphPause;
    private readonly Task _worker;
    private readonly CancellationTokenSource _stop = new();
    private bool _finished;
    private readonly bool _repairBreaks;

    /// <summary>
    /// Call with _texts locked.
    /// </summary>
    private string Join() => SegmentJoiner.Join(_texts, _repairBreaks, _boundaries);

    /// <summary>
    /// Both workers are awaited, with their errors ignored, before any buffer is zeroed, so neither
    /// is still reading one.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _finished = true;
        _stop.Cancel();
        _segments.Writer.TryComplete();
        _liveJobs.Writer.TryComplete();
        try { await _worker.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception) { }
        if (_liveWorker != null) try { await _liveWorker.ConfigureAwait(false); }
            catch (OperationCanceledException) { } catch (Exception) { }
        while (_segments.Reader.TryRead(out var pending)) Array.Clear(pending.Samples);
        while (_liveJobs.Reader.TryRead(out var pendingLive)) Array.Clear(pendingLive.Samples);
        _segmenter.Dispose();
        lock (_texts) _texts.Clear();
        if (_previousPiece != null) Array.Clear(_previousPiece);
        _stop.Dispose();
    }
}
