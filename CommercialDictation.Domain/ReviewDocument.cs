/*
 * Keeps dictated text in three forms under one lock: the raw recognizer output, the editable
 * display text, and a baseline copy of the display text from the last commit. Every real change
 * bumps Revision, so a recognition commit fails if an edit landed after the caller read Revision.
 */
using System;

namespace CommercialDictation.Domain;

/// <summary>Pure, lock-protected editable composition buffer.</summary>
public sealed class ReviewDocument
{
    private readonly object _gate = new();
    private string _raw = "", _text = "", _baseline = "";
    private long _revision;
    private bool _hasRecognition;

    public string RawText { get { lock (_gate) return _raw; } }
    public string Text { get { lock (_gate) return _text; } }
    public long Revision { get { lock (_gate) return _revision; } }
    public bool HasEdits { get { lock (_gate) return _hasRecognition && _text != _baseline; } }
    public CorrectionSuggestion? Suggestion
    {
        get
        {
            lock (_gate)
            {
                if (!_hasRecognition || _text == _baseline) return null;
                // start becomes the shared prefix and end the shared suffix, both widened to whole
                // words; baseline "the cat sat" versus text "the bat sat" gives start 4, end 6,
                // then from "cat" and to "bat".
                int start = 0, end = 0, basePos, textPos;
                while (start < Math.Min(_baseline.Length, _text.Length) && _baseline[start] == _text[start]) start++;
                // Bounded localized diff: no edit-distance matrix.
                for (; end < Math.Min(_baseline.Length, _text.Length) - start &&
                    _baseline[_baseline.Length - end - 1] == _text[_text.Length - end - 1]; end++) { }
                while (start > 0 && !char.IsWhiteSpace(_baseline[start - 1])) start--;
                basePos = _baseline.Length - end; textPos = _text.Length - end;
                while (basePos < _baseline.Length && !char.IsWhiteSpace(_baseline[basePos])) basePos++;
                while (textPos < _text.Length && !char.IsWhiteSpace(_text[textPos])) textPos++;
                string from = _baseline[start..basePos].Trim(), to = _text[start..textPos].Trim();
                // Empty, longer than 200 characters, or multi-line spans yield no suggestion.
                if (from.Length is < 1 or > 200 || to.Length is < 1 or > 200 ||
                    from.Contains('\n') || to.Contains('\n')) return null;
                return new CorrectionSuggestion(from, to);
            }
        }
    }

    public void Edit(string text)
    {
        ValidateText(text);
        lock (_gate)
        {
            // An unchanged edit leaves Revision alone, so pending commits stay valid.
            if (_text == text) return;
            _text = text; _revision++;
        }
    }

    public bool TryCommitRecognition(long expectedRevision, string recognizedText, bool append = false, string? formattedText = null)
    {
        ValidateText(recognizedText); string display = formattedText ?? recognizedText; ValidateText(display);
        lock (_gate)
        {
            // A whitespace-only result returns true without changing anything or bumping the
            // revision.
            if (_revision != expectedRevision) return false;
            if (string.IsNullOrWhiteSpace(recognizedText)) return true;
            string nextRaw = append ? Join(_raw, recognizedText) : recognizedText;
            string nextText = append ? Join(_text, display) : display;
            // Joined texts can pass the limit, so they are checked before any field is written.
            ValidateText(nextRaw); ValidateText(nextText);
            // Resetting the baseline makes HasEdits false until the next differing Edit.
            _raw = nextRaw; _text = nextText; _baseline = nextText;
            _hasRecognition = true; _revision++; return true;
        }
    }

    private static string Join(string prior, string next) =>
        prior.Length == 0 ? next : prior + (char.IsWhiteSpace(prior[^1]) || next.StartsWith('\n') ? "" : " ") + next;
    private static void ValidateText(string text)
    {
        if (text is null || text.Length > 1_000_000)
            throw new ArgumentException("Review text exceeds its limits.");
    }
}
