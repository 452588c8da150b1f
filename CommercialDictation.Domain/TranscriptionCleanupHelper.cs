using System.Text.RegularExpressions;

namespace CommercialDictation.Domain;

public static partial class TranscriptionCleanupHelper
{
    private static readonly Regex FillerWordsRegex = FillerWordRegex2();
    private static readonly Regex WhitespaceRegex = RepeatedSpaceRegex();
    private static readonly Regex PunctuationSpacingRegex = SpaceBeforePunctuationRegex();
    private static readonly Regex LeadingPunctuationRegex = LeadingPunctuationRegex2();
    private static readonly Regex EllipsisSpacingRegex = EllipsisRegex();

    public static string Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var cleanedText = FillerWordsRegex.Replace(text, "$1");
        cleanedText = EllipsisSpacingRegex.Replace(cleanedText, "$1");

        cleanedText = WhitespaceRegex.Replace(cleanedText, " ");
        cleanedText = PunctuationSpacingRegex.Replace(cleanedText, "$1");
        cleanedText = LeadingPunctuationRegex.Replace(cleanedText, string.Empty);

        return cleanedText.Trim();
    }

    [GeneratedRegex(
        @"(?<lead>^|(?<=[\s(""“]))(?<word>m+-?h+m+|u+h+-?h+u+h+|u+m+|u+h+|e+r+m*|a+h+|h+m+|m{2,})(?![\p{L}\p{N}']|-\p{L})[,.…]*",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex FillerWordRegex2();

    [GeneratedRegex(@"\s*(\.\.\.|…)")]
    private static partial Regex EllipsisRegex();

    [GeneratedRegex(@"[ \t]{2,}")]
    private static partial Regex RepeatedSpaceRegex();

    [GeneratedRegex(@"[ \t]+([,.;:!?])")]
    private static partial Regex SpaceBeforePunctuationRegex();

    [GeneratedRegex(@"^(?:[\s,;:]|\.(?![\p{L}\p{N}]))+")]
    private static partial Regex LeadingPunctuationRegex2();
}
