/*
 * Normalizes transcribed text through a fixed sequence of regex replacements, then trims it; null
 * or whitespace-only input returns an empty string.
 */
using System.Text.RegularExpressions;

namespace CommercialDictation.Domain;

public static partial class TranscriptionCleanupHelper
{
    public static string Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var cleanedText = FillerWords.Standalone().Replace(text, "$1");
        // Drops whitespace before "..." or "…" but keeps the ellipsis, so "wait  ..." becomes
        // "wait...".
        cleanedText = EllipsisRegex().Replace(cleanedText, "$1");

        // These passes run on the text left after the removals above.
        cleanedText = FillerWords.Spaces().Replace(cleanedText, " ");
        cleanedText = FillerWords.SpaceBeforePunctuation().Replace(cleanedText, "$1");
        cleanedText = FillerWords.LeadingPunctuation().Replace(cleanedText, string.Empty);

        return cleanedText.Trim();
    }

    [GeneratedRegex(@"\s*(\.\.\.|…)")]
    private static partial Regex EllipsisRegex();
}
