namespace CommercialDictation.Domain;

/// <summary>
/// Presents recognized text a word at a time. Recognition arrives in bursts, so this
/// tracks how far apart the bursts arrive and paces the words out at a constant
/// per-word interval fitted to that gap.
/// </summary>
public sealed class WordFlow
{
    private const double FastestMsPerWord = 25;
    private const double SlowestMsPerWord = 180;
    private string _target = "";
    private int[] _ends = Array.Empty<int>();
    /// <summary>
    /// Milliseconds since the text last changed.
    /// </summary>
    private double _sinceTarget;
    private const double DefaultGapMs = 400;
    private const double ShortestGapMs = 200;
    private const double LongestGapMs = 1500;
    private int _shown;
    private double _msPerWord = FastestMsPerWord;
    private double _gapMs = DefaultGapMs;
    /// <summary>
    /// Elapsed time not yet spent revealing a word. Accumulated rather than dropped, so
    /// a frame interval shorter than the per-word pace cannot round every word away.
    /// </summary>
    private double _credit;

    /// <summary>What to show now; empty until the first text.</summary>
    public string Shown { get; private set; } = "";

    public bool Waiting => _shown < _ends.Length;

    /// <summary>Starts a new dictation.</summary>
    public void Reset()
    {
        _target = "";
        _ends = Array.Empty<int>();
        _shown = 0;
        _credit = 0;
        Shown = "";
        _msPerWord = FastestMsPerWord;
        _gapMs = DefaultGapMs;
        _sinceTarget = 0;
    }

    /// <summary>
    /// Aims at new recognized text. The first text shows its first word at once; later
    /// texts keep the words already shown and pace out the rest.
    /// </summary>
    public void SetTarget(string text)
    {
        if (text == _target) return;
        // How long this burst was away from the one before it is how fast recognition is
        // being delivered.
        if (_target.Length > 0)
            _gapMs = 0.7 * _gapMs + 0.3 * Math.Clamp(_sinceTarget, ShortestGapMs, LongestGapMs);
        // The gap is smoothed 70/30 with each new burst clamped to 200–1500 ms: from 400, a 1000
        // ms burst gives 580.
        _sinceTarget = 0;
        var first = _target.Length == 0;
        _target = text;
        _ends = WordEnds(text);
        // Words already shown stay shown, but never past the new text's word count when a revision
        // is shorter.
        _shown = first ? Math.Min(1, _ends.Length) : Math.Min(_shown, _ends.Length);
        _credit = 0;
        // The words still hidden are spread over two thirds of the recognition gap.
        var remaining = _ends.Length - _shown;
        _msPerWord = remaining == 0
            ? SlowestMsPerWord
            : Math.Clamp(_gapMs * 2 / 3 / remaining, FastestMsPerWord, SlowestMsPerWord);
        Show();
    }

    /// <summary>
    /// Reveals whole words for the time that has passed. Returns false when nothing
    /// changed, so the caller can skip redrawing.
    /// </summary>
    public bool Advance(double elapsedMs)
    {
        _sinceTarget += elapsedMs;
        if (!Waiting) return false;
        _credit += elapsedMs;
        var words = (int)(_credit / _msPerWord);
        if (words == 0) return false;
        // Leftover time carries over: 60 ms credit at 25 ms per word shows 2 words and keeps 10.
        _credit -= words * _msPerWord;
        _shown = Math.Min(_shown + words, _ends.Length);
        Show();
        return true;
    }

    private void Show()
    {
        // The shown text ends at a word end, so trailing whitespace and half words never appear.
        Shown = _shown == 0 ? "" : _target[.._ends[_shown - 1]];
    }

    /// <summary>The offset just past each word's end.</summary>
    private static int[] WordEnds(string text)
    {
        var ends = new List<int>();
        for (var i = 1; i <= text.Length; i++)
            if (!char.IsWhiteSpace(text[i - 1]) && (i == text.Length || char.IsWhiteSpace(text[i]))) ends.Add(i);
        return ends.ToArray();
    }
}
