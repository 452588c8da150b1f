namespace CommercialDictation.Domain;

/// <summary>
/// Keeps the words that fit in a set number of lines, measured by the caller's own
/// function. When the text exceeds the lines available the oldest whole lines are
/// dropped rather than wrapping again from where the text begins.
/// </summary>
/// <remarks>
/// Width comes from a callback rather than a font, so the wrap follows the rendered
/// font.
/// </remarks>
public sealed class WordLines(Func<string, double> measure, double width, int lines)
{
    /// <summary>Index of the first word wrapped; the words before it have been dropped.</summary>
    private int _start;

    /// <summary>The most lines the text has taken, counting the dropped ones.</summary>
    public int LineCount { get; private set; }

    private int Dropped { get; set; }

    public void Reset()
    {
        _start = 0;
        _words = [];
        LineCount = 0;
        Dropped = 0;
    }

    /// <summary>The lines the text occupies now.</summary>
    public IReadOnlyList<string> Wrap(string text)
    {
        // A null separator splits on any whitespace, so runs of spaces and line breaks yield no
        // empty words.
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            Reset();
            return [];
        }
        // A shorter text — another reading, or a caller's reset — begins again, with no lines
        // dropped.
        if (_start >= words.Length) (_start, Dropped) = (0, 0);
        // At most the last MostWordsWrapped words are wrapped; what passes over the edge
        // stays dropped.
        _start = Math.Max(_start, words.Length - MostWordsWrapped);
        // Shared so wrapping pieces of the window does not copy the words again.
        _words = words;
        while (true)
        {
            var wrapped = WrapFrom(_start);
            if (wrapped.Count <= lines)
            {
                // LineCount never falls, so the caller's layout does not shrink when lines are
                // dropped.
                LineCount = Math.Max(LineCount, Dropped + wrapped.Count);
                return [.. wrapped.Select(w => string.Join(' ', _words[w.First..w.Last]))];
            }
            // Drops exactly the oldest whole line.
            var (second, _) = wrapped[1];
            _start = second;
            Dropped++;
        }
    }

    private List<(int First, int Last)> WrapFrom(int start)
    {
        var wraps = new List<(int, int)>();
        var first = start;
        // A word wider than the width alone still takes its own line, since a break only comes
        // before a later word.
        for (var i = start + 1; i <= _words.Length; i++)
        {
            if (i == _words.Length)
            {
                wraps.Add((first, i));
                break;
            }
            // Measures the whole candidate line, as joined words are not guaranteed to measure as
            // the sum of their parts.
            if (measure(string.Join(' ', _words[first..(i + 1)])) > width)
            {
                wraps.Add((first, i));
                first = i;
            }
        }
        return wraps;
    }

    /// <summary>
    /// The most words wrapped at once, so the cost stays the same however long the
    /// text grows.
    /// </summary>
    private const int MostWordsWrapped = 80;
    private string[] _words = [];
}
