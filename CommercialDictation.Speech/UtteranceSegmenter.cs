/*
 * Cuts 16 kHz mono audio into pieces at pauses that a voice detector finds, working in fixed
 * 512-sample windows. Push gathers samples into a window, and each full window is appended to a
 * growing buffer and judged as speech or not. A cut is made when enough silence follows speech in
 * a long enough piece, or at the quietest spot once the piece reaches its maximum length. Emit
 * records the pause before each piece and the speech in it, then hands the piece to the callback;
 * Flush ends a dictation and emits what is left.
 */
namespace CommercialDictation.Speech
{
    /// <summary>
    /// Splits a stream of 16 kHz mono audio into utterances at natural pauses.
    ///
    /// Dictation is spoken with pauses in it, which makes voice activity
    /// a far better chunker than the clock.
    /// </summary>
    internal sealed class UtteranceSegmenter : IDisposable
    {
        public const int WindowSize = 512; // what the Silero model takes at 16 kHz

        private const int SampleRate = 16000;
        private readonly int _paragraphPause;
        private readonly int _minSilence;
        private readonly int _minChunk;
        private readonly int _maxChunk;
        private readonly int _searchSpan;
        /// <summary>
        /// Owned by the segmenter: Dispose disposes it.
        /// </summary>
        private readonly IVoiceDetector _detector;

        private int _windowFill;
        private int _chunkLength;
        private int _silenceRun;
        private bool _speechSeen;
        /// <summary>
        /// The share of the last pause that the previous piece kept; added to _leadingSilence, it
        /// becomes PauseBeforeLastPiece.
        /// </summary>
        private int _trailingFromCut;
        private int _leadingSilence;
        private bool _leadingDone;
        /// <summary>
        /// Running total over every piece and flush; nothing resets it.
        /// </summary>
        public long SpeechSamples { get; private set; }
        /// <summary>
        /// Zero until a window of speech has been judged since the last pause cut or flush.
        /// </summary>
        public int PieceLength => _speechSeen ? _chunkLength : 0;
        public float[] CopyOfPiece(int from, int to) => _chunk.AsSpan(from, to - from).ToArray();

        /// <summary>
        /// The same search as QuietestCut, but it runs right up to end and returns the middle of
        /// the quietest window; when no whole window fits before end, end is returned.
        /// </summary>
        public int QuietestPointBefore(int end, int span)
        {
            var best = end;
            var bestEnergy = double.MaxValue;
            for (var start = Math.Max(0, end - span); start + WindowSize <= end; start += WindowSize / 2)
            {
                double energy = 0;
                for (var i = start; i < start + WindowSize; i++) energy += _chunk[i] * _chunk[i];
                if (energy < bestEnergy) { bestEnergy = energy; best = start + WindowSize / 2; }
            }
            return best;
        }
        public double PauseBeforeLastPiece { get; private set; }
        public double SpeechInLastPiece { get; private set; }

        private readonly float[] _window = new float[WindowSize];
        private float[] _chunk = new float[SampleRate * 4];
        /// <summary>
        /// Start offsets in _chunk of the windows judged as speech, in ascending order.
        /// </summary>
        private readonly List<int> _speechAt = new();

        public UtteranceSegmenter(IVoiceDetector detector, double minSilenceSeconds = 0.5, double minChunkSeconds = 1.5, double maxChunkSeconds = 20, double paragraphPauseSeconds = 0)
        {
            _detector = detector;
            // Seconds become sample counts, truncated, so the defaults give 8000, 24000 and 320000
            // samples; a paragraph pause of 0 turns that rule off.
            _paragraphPause = (int)(paragraphPauseSeconds * SampleRate);
            _minSilence = (int)(minSilenceSeconds * SampleRate);
            _minChunk = (int)(minChunkSeconds * SampleRate);
            _maxChunk = (int)(maxChunkSeconds * SampleRate);
            // Forced cuts look back at most 4 seconds (64000 samples), or half the maximum piece
            // when that is shorter.
            _searchSpan = Math.Min(_maxChunk / 2, SampleRate * 4);
        }

        public void Push(ReadOnlySpan<float> samples, Action<float[]> emit)
        {
            while (samples.Length > 0)
            {
                // A partial window waits here for the next Push call.
                var take = Math.Min(WindowSize - _windowFill, samples.Length);
                samples[..take].CopyTo(_window.AsSpan(_windowFill));
                _windowFill += take;
                samples = samples[take..];

                if (_windowFill == WindowSize)
                {
                    ProcessWindow(emit);
                    _windowFill = 0;
                }
            }
        }

        public void Flush(Action<float[]> emit)
        {
            // The partial window is kept as audio but is never shown to the detector.
            if (_windowFill > 0) { Append(_window.AsSpan(0, _windowFill)); _windowFill = 0; }
            if (_chunkLength > 0) Emit(_chunkLength, emit);
            _speechSeen = false;
            _silenceRun = 0;
            // The next audio opens a new dictation, with no pause carried over from this one.
            (_trailingFromCut, _leadingSilence, _leadingDone) = (0, 0, false);
        }

        private void ProcessWindow(Action<float[]> emit)
        {
            Append(_window);
            var speech = _detector.IsSpeech(_window);
            if (speech)
            {
                _speechSeen = true;
                _silenceRun = 0;
                SpeechSamples += WindowSize;
                // Offset of the window just appended.
                _speechAt.Add(_chunkLength - WindowSize);
            }
            else
            {
                _silenceRun += WindowSize;
            }

            if (!_leadingDone)
            {
                if (speech) _leadingDone = true; else _leadingSilence += WindowSize;
            }

            var paragraphPause = _paragraphPause > 0 && _silenceRun >= _paragraphPause;
            // Silence grows 512 samples at a time, so the default 8000-sample threshold is crossed
            // after 16 silent windows, at 8192.
            if (_speechSeen && _silenceRun >= _minSilence && (_chunkLength >= _minChunk || paragraphPause))
            {
                // Cut at the midpoint of the pause, so both pieces keep part of it.
                var silence = _silenceRun;
                // Example: an 8192-sample silence cuts 4096 samples before the end, leaving 4096
                // silent samples to open the next piece. Emit runs before the fields below change,
                // so it still reads the pause values that belong to this piece.
                Emit(_chunkLength - silence / 2, emit);
                _speechSeen = false;
                // The kept half is all silence, so it counts toward the current silence run and,
                // below, as leading silence of the next piece.
                _silenceRun = _chunkLength;
                _trailingFromCut = silence - silence / 2;
                _leadingSilence = _chunkLength;
                _leadingDone = false;
            }
            else if (_chunkLength >= _maxChunk)
            {
                Emit(QuietestCut(), emit);
                // A cut through speech leaves no pause before the next piece, and _speechSeen
                // stays set because the remainder is still speech.
                if (_speechSeen) { _trailingFromCut = 0; _leadingSilence = 0; _leadingDone = true; }
            }
        }

        /// <summary>
        /// Finds where to cut a piece that grew too long without a pause.
        ///
        /// The quietest window near the end of the piece is taken, so the forced
        /// cut lands as close to a gap between words as the audio allows.
        /// </summary>
        private int QuietestCut()
        {
            // Used when no whole window fits the search range, which gives a cut 256 samples
            // before the end.
            var best = _chunkLength - WindowSize;
            var bestEnergy = double.MaxValue;
            // The last window is left out of the search.
            for (var start = Math.Max(0, _chunkLength - _searchSpan); start + WindowSize <= _chunkLength - WindowSize; start += WindowSize / 2)
            {
                double energy = 0;
                for (var i = start; i < start + WindowSize; i++) energy += _chunk[i] * _chunk[i];
                // The strict comparison keeps the earliest of equally quiet windows.
                if (energy < bestEnergy) { bestEnergy = energy; best = start; }
            }
            // Cut in the middle of the quietest window.
            return best + WindowSize / 2;
        }

        private void Append(ReadOnlySpan<float> samples)
        {
            if (_chunkLength + samples.Length > _chunk.Length)
            {
                // Capacity doubles from 4 seconds, and the old array is zeroed before it is
                // dropped.
                var grown = new float[Math.Max(_chunk.Length * 2, _chunkLength + samples.Length)];
                _chunk.AsSpan(0, _chunkLength).CopyTo(grown);
                Array.Clear(_chunk);
                _chunk = grown;
            }
            samples.CopyTo(_chunk.AsSpan(_chunkLength));
            _chunkLength += samples.Length;
        }

        private void Emit(int length, Action<float[]> emit)
        {
            length = Math.Clamp(length, 0, _chunkLength);
            if (length == 0) return;
            PauseBeforeLastPiece = (_trailingFromCut + _leadingSilence) / (double)SampleRate;
            // A window counts toward this piece when it starts before the cut, even if it runs
            // past it; each one adds 0.032 s.
            var inPiece = _speechAt.Count(at => at < length);
            SpeechInLastPiece = inPiece * WindowSize / (double)SampleRate;
            _speechAt.RemoveRange(0, inPiece);
            // Offsets of the windows still held are rebased to the new front of the buffer.
            for (var i = 0; i < _speechAt.Count; i++) _speechAt[i] -= length;

            var piece = _chunk.AsSpan(0, length).ToArray();
            var remaining = _chunkLength - length;
            _chunk.AsSpan(length, remaining).CopyTo(_chunk);
            // The vacated tail is zeroed.
            _chunk.AsSpan(remaining, length).Clear();
            _chunkLength = remaining;
            // Called last, so the callback can read this piece's PauseBeforeLastPiece and
            // SpeechInLastPiece; it receives its own copy of the samples.
            emit(piece);
        }

        // Clear the audio so no dictation lingers in memory.
        public void Dispose() { Array.Clear(_chunk); Array.Clear(_window); _chunkLength = _windowFill = 0; _detector.Dispose(); }
    }
}
