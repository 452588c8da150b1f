namespace CommercialDictation.Domain;

/// <summary>
/// What the words add up to: how long someone would have spent typing them,
/// and how long dictating them actually took. The difference is the time
/// saved — and unlike a typing-speed comparison it's arithmetic over things
/// already measured, with nothing hidden or inflated.
///
/// Pure logic, no Windows references.
/// </summary>
public static class UsageSummary
{
    /// <summary>
    /// A comfortable typist's speed in words a minute. The honest baseline:
    /// most people type far more slowly, so this is not a flattering
    /// comparison.
    /// </summary>
    public const int TypingWordsPerMinute = 40;

    /// <summary>Words in a piece of dictated text: runs that contain a letter or digit.</summary>
    public static int CountWords(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A null separator array splits on any whitespace; tokens made only of punctuation, such
        // as "—", are not counted.
        return text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
                   .Count(word => word.Any(char.IsLetterOrDigit));
    }

    /// <summary>
    /// Minutes saved this period — typing time at <see cref="TypingWordsPerMinute"/>
    /// less the minutes actually spent speaking. Never negative.
    /// </summary>
    public static double MinutesSaved(MonthUsage usage) =>
        Math.Max(0.0, usage.Words / (double)TypingWordsPerMinute - usage.SpeakingSeconds / 60.0);

    /// <summary>
    /// The one line shown for the month's usage, or empty when nothing was
    /// dictated (under five minutes saved says little, so the line then
    /// gives the word count alone rather than "0 minutes").
    /// </summary>
    public static string Line(MonthUsage usage)
    {
        if (usage.Words == 0) return "";
        string all = FormatWords(usage.Words);
        double saved = MinutesSaved(usage);
        // Below five minutes saved the line gives the word count alone.
        if (saved < 5) return all;
        // Under an hour the figure rounds to the nearest five minutes, so 23 shows as 25. From 60
        // to under 90 it shows "1 hour". Beyond that it rounds to whole hours, so 150 shows as "2
        // hours" because Math.Round rounds halves to even.
        string time = saved < 60
            ? $"{Math.Round(saved / 5) * 5:0} minutes"
            : saved < 90 ? "1 hour" : $"{Math.Round(saved / 60):0} hours";
        return $"{all} · about {time} saved";
    }

    private static string FormatWords(int words) => words == 1 ? "1 word this month" : $"{words:N0} words this month";
}
