using System.Globalization;

namespace CommercialDictation.Domain;

/// <summary>
/// What dictation produced in one calendar month: how much the person
/// dictated and how long it took to speak, so the time it gave them back is
/// something they can see rather than take on trust.
///
/// Only totals are kept — never the dictated text itself. Pure domain, no
/// Windows references.
/// </summary>
public sealed record MonthUsage(string Month, int Words, int Dictations, double SpeakingSeconds)
{
    /// <summary>The <c>yyyy-MM</c> key a month's usage is stored under, taken from the given time's own calendar date.</summary>
    public static string KeyFor(DateTimeOffset time) => time.ToString("yyyy-MM", CultureInfo.InvariantCulture);

    /// <summary>An empty month.</summary>
    public static MonthUsage Empty(string month) => new(month, 0, 0, 0);

    /// <summary>This month with one dictation added.</summary>
    public MonthUsage Add(int words, double seconds) =>
        this with { Words = Words + words, Dictations = Dictations + 1, SpeakingSeconds = SpeakingSeconds + seconds };
}
