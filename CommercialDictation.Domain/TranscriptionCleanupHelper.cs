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

        var cleanedText = FillerWordRegex().Replace(text, "$1");
        cleanedText = EllipsisRegex().Replace(cleanedText, "$1");

        cleanedText = RepeatedSpaceRegex().Replace(cleanedText, " ");
        cleanedText = SpaceBeforePunctuationRegex().Replace(cleanedText, "$1");
        cleanedText = LeadingPunctuationRegex().Replace(cleanedText, string.Empty);

        return cleanedText.Trim();
    }

    [GeneratedRegex(
        @"(?<lead>^|(?<=[\s(""“]))(?<word>m+-?h+m+|u+h+-?h+u+h+|u+m+|u+h+|e+r+m*|a+h+|h+m+|m{2,})(?![\p{L}\p{N}']|-\p{L})[,.…]*",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FillerWordRegex();

    [GeneratedRegex(@"\s*(\.\.\.|…)")]
    private static partial Regex EllipsisRegex();

    [GeneratedRegex(@"[ \t]{2,}")]
    private static partial Regex RepeatedSpaceRegex();

    [GeneratedRegex(@"[ \t]+([,.;:!?])")]
    private static partial Regex SpaceBeforePunctuationRegex();

    [GeneratedRegex(@"^(?:[\s,;:]|\.(?![\p{L}\p{N}]))+")]
    private static partial Regex LeadingPunctuationRegex();
}
