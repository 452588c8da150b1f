/*
 * Rewrites spoken number words in dictated text as digits, dates, years, currency, percentages,
 * clock times and ordinals. Apply splits the text on spaces and capitalizes month names. It then
 * walks the tokens, trying a digit run first and then Parse. Each parsed number is checked in
 * order against the date, year, currency or percent, and clock-time cases before plain formatting.
 * Regex passes over the joined result then tidy numbers that were digits in the input. The helpers
 * Core, Trail and Lead strip or restore punctuation around tokens, and the only shared state is
 * the static lookup tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CommercialDictation.Domain;

public static partial class NumberFormatting
{
    /// <summary>
    /// Cardinal words from zero to nineteen plus the round tens. Parse adds these into the current
    /// group, DigitRun accepts only the entries 0–9, and lookup ignores case.
    /// </summary>
    private static readonly Dictionary<string, long> Small = new(StringComparer.OrdinalIgnoreCase)
    {
        ["zero"] = 0, ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4,
        ["five"] = 5, ["six"] = 6, ["seven"] = 7, ["eight"] = 8, ["nine"] = 9,
        ["ten"] = 10, ["eleven"] = 11, ["twelve"] = 12, ["thirteen"] = 13,
        ["fourteen"] = 14, ["fifteen"] = 15, ["sixteen"] = 16, ["seventeen"] = 17,
        ["eighteen"] = 18, ["nineteen"] = 19, ["twenty"] = 20, ["thirty"] = 30,
        ["forty"] = 40, ["fifty"] = 50, ["sixty"] = 60, ["seventy"] = 70,
        ["eighty"] = 80, ["ninety"] = 90,
    };

    /// <summary>
    /// A piece found here but not in Small marks the number as ordinal. That stops Parse after the
    /// token and rules out a decimal part.
    /// </summary>
    private static readonly Dictionary<string, long> Ordinals = new(StringComparer.OrdinalIgnoreCase)
    {
        ["first"] = 1, ["second"] = 2, ["third"] = 3, ["fourth"] = 4, ["fifth"] = 5,
        ["sixth"] = 6, ["seventh"] = 7, ["eighth"] = 8, ["ninth"] = 9, ["tenth"] = 10,
        ["eleventh"] = 11, ["twelfth"] = 12, ["thirteenth"] = 13, ["fourteenth"] = 14,
        ["fifteenth"] = 15, ["sixteenth"] = 16, ["seventeenth"] = 17, ["eighteenth"] = 18,
        ["nineteenth"] = 19, ["twentieth"] = 20, ["thirtieth"] = 30, ["fortieth"] = 40,
        ["fiftieth"] = 50, ["sixtieth"] = 60, ["seventieth"] = 70, ["eightieth"] = 80,
        ["ninetieth"] = 90,
    };

    /// <summary>
    /// Inside Parse, hundred multiplies the current group, while thousand and above move the group
    /// into the running total.
    /// </summary>
    private static readonly Dictionary<string, long> Scales = new(StringComparer.OrdinalIgnoreCase)
    {
        ["hundred"] = 100,
        ["thousand"] = 1_000,
        ["million"] = 1_000_000,
        ["billion"] = 1_000_000_000,
        ["trillion"] = 1_000_000_000_000,
    };

    // Months are always capitalized; "May"/"March" only when a calendar day follows
    // (so "may report", "you may", "march toward" stay lowercase).
    private static readonly HashSet<string> Months = new(StringComparer.Ordinal)
    {
        "January", "February", "March", "April", "May", "June", "July",
        "August", "September", "October", "November", "December",
    };

    /// <summary>
    /// CapitalizeMonths capitalizes these without further checks. "may" and "march" are left out
    /// because they also need a following day, and since matching is case-sensitive only
    /// all-lowercase spellings change.
    /// </summary>
    private static readonly HashSet<string> LowerMonths = new(StringComparer.Ordinal)
    {
        "january", "february", "april", "june", "july", "august",
        "september", "october", "november", "december",
    };

    /// <summary>
    /// When one of these words comes just before a number, a pair like "eleven thirty" reads as a
    /// clock time rather than a year. They also let an hour–minute pair without am/pm become
    /// "11:30".
    /// </summary>
    private static readonly HashSet<string> BeforeTime = new(StringComparer.OrdinalIgnoreCase)
    {
        "at", "around", "by", "until", "before", "after",
    };

    // Digit runs are only converted when the number looks clearly numeric — three or more
    // consecutive digit-words, so a short pair like "one two" is left alone.
    // Stops at punctuation so the decimal fraction of the next number ("21.4") is not swallowed.
    private static (string Text, int Next)? DigitRun(List<string> tokens, int start)
    {
        // The second condition stops the run at a token carrying a quote or bracket, because Core
        // strips those but this TrimEnd does not. For example, "(five" gives lengths 4 and 5.
        string digits = "";
        int i = start;
        while (i < tokens.Count && Small.TryGetValue(Core(tokens[i]), out long v) && v <= 9
            && Core(tokens[i]).Length == tokens[i].TrimEnd(',', '.', ';', ':', '!', '?').Length)
        {
            digits += v.ToString(CultureInfo.InvariantCulture);
            i++;
            // A token ending a clause closes the run, and the caller puts its mark back through
            // Trail, so "five five five." becomes "555.".
            if (EndsClause(tokens[i - 1])) break;
        }
        return digits.Length >= 3 ? (digits, i) : null;
    }

    public static string Apply(string text)
    {
        // Null throws, and an empty string comes back unchanged before any splitting.
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length == 0) return text;
        // Splitting only on spaces keeps punctuation attached to each token, and the final Join
        // restores single spaces, so runs of spaces collapse to one.
        var tokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        // Months are capitalized first because the date check below looks up the previous output
        // word in the case-sensitive Months set.
        CapitalizeMonths(tokens);
        var output = new List<string>();
        int i = 0;
        while (i < tokens.Count)
        {
            // Digit runs are tried before Parse, so "five five five" yields "555" instead of
            // separate words.
            if (DigitRun(tokens, i) is var (digits, next))
            {
                output.Add(digits + Trail(tokens[next - 1]));
                i = next;
                continue;
            }
            var number = Parse(tokens, i);
            if (number is null)
            {
                output.Add(tokens[i]);
                i++;
                continue;
            }
            // after and after2 are the raw tokens following the number, or empty past the end.
            // before is the previous output token without punctuation, and it may already be a
            // converted value.
            string after = Word(tokens, number.Value.End);
            string after2 = Word(tokens, number.Value.End + 1);
            string before = output.Count > 0 ? Core(output[^1]) : "";

            // spoken date: "April five twenty twenty-four" -> "April 5, 2024"
            if (Months.Contains(before)
                && number is { Decimals: null, Value: >= 1 and <= 31 }
                && !EndsClause(output[^1]))
            {
                // Only a whole number from 1 to 31 right after a month qualifies, and not when the
                // month token ends with a comma or stop. Trace "April five twenty twenty-four":
                // Parse gives 5 ending at index 2, and Year from index 2 gives 2024 ending at 4,
                // so the output is "5," then "2024".
                string day = number.Value.Value.ToString(CultureInfo.InvariantCulture);
                if (Year(tokens, number.Value.End) is { } dateYear)
                {
                    output.Add(day + ",");
                    output.Add(dateYear.Value.ToString(CultureInfo.InvariantCulture)
                        + Trail(tokens[dateYear.End - 1]));
                    i = dateYear.End;
                    continue;
                }
                // Without a following year the day stands alone with its trailing mark, so "may
                // fifth." becomes "May 5.".
                output.Add(day + Trail(tokens[number.Value.End - 1]));
                i = number.Value.End;
                continue;
            }

            // spoken year: "nineteen eighty-four" -> "1984"; "at eleven thirty" is a clock time.
            if (!number.Value.Ordinal
                && Year(tokens, i) is { Value: >= 1100 and <= 2099 } year
                && year.End > number.Value.End
                && !IsMeridiem(Word(tokens, year.End))
                && !(BeforeTime.Contains(before) && number.Value.Value <= 12 && year.Value % 100 < 60))
            {
                // Year must cover more tokens than Parse did alone, so "two thousand twenty" falls
                // through to plain formatting as "2020". In "nineteen eighty-four", Parse stops at
                // 19 because 80 cannot follow a tail of 19, and Year joins 19 and 84 into 1984.
                // The BeforeTime guard passes "at eleven thirty" on to the clock-time branch.
                output.Add(year.Value.ToString(CultureInfo.InvariantCulture) + Trail(tokens[year.End - 1]));
                i = year.End;
                continue;
            }

            // currency: "five hundred thousand dollars" -> "$500,000"
            if (!number.Value.Ordinal && !EndsClause(tokens[number.Value.End - 1]))
            {
                // A number whose last token ends in punctuation is never joined with the next
                // word. Otherwise "dollars" is consumed and its mark kept, so "five hundred
                // thousand dollars." becomes "$500,000.".
                if (IsWord(after, "dollars", "dollar"))
                {
                    output.Add("$" + Format(number.Value) + Trail(after));
                    i = number.Value.End + 1;
                    continue;
                }
                // "two million dollars" -> "$2 million"
                if (Scales.TryGetValue(Core(after), out long scale) && scale >= 1_000_000
                    && IsWord(after2, "dollars", "dollar"))
                {
                    // Reached, for example, when Parse ended with a decimal part: "two point five
                    // million dollars" gives 2.5, so the output is "$2.5" followed by "million".
                    output.Add("$" + Format(number.Value));
                    output.Add(Core(after) + Trail(after2));
                    i = number.Value.End + 2;
                    continue;
                }
                if (IsWord(after, "percent"))
                {
                    // Format keeps thousands separators here, and "twelve point five percent"
                    // becomes "12.5%".
                    output.Add(Format(number.Value) + "%" + Trail(after));
                    i = number.Value.End + 1;
                    continue;
                }
                if (IsWord(after, "per") && IsWord(after2, "cent"))
                {
                    output.Add(Format(number.Value) + "%" + Trail(after2));
                    i = number.Value.End + 2;
                    continue;
                }
            }
            // clock times — "four twenty pm" -> "4:20 p.m.", "nine am" -> "9 a.m.".
            // Only a single-token hour from 1 to 12 qualifies.
            if (!number.Value.Ordinal && number.Value.Decimals == null
                && number is { Value: >= 1 and <= 12 } && number.Value.End - i == 1
                && !EndsClause(tokens[i]))
            {
                // "nine am" becomes "9 a.m." because the hour is used as is, with no minutes.
                if (IsMeridiem(after))
                {
                    output.Add($"{number.Value.Value} {Meridiem(after)}");
                    i = number.Value.End + 1;
                    continue;
                }
                // The minutes must be one token worth 10 to 59. In "four twenty pm", Parse stops
                // at 4 because twenty cannot follow a tail of 4, then reads 20, giving "4:20
                // p.m.".
                var minutes = Parse(tokens, number.Value.End);
                if (minutes is { Ordinal: false, Decimals: null, Value: >= 10 and <= 59 }
                    && minutes.Value.End - number.Value.End == 1)
                {
                    if (IsMeridiem(Word(tokens, minutes.Value.End)))
                    {
                        output.Add($"{number.Value.Value}:{minutes.Value.Value:00} {Meridiem(Word(tokens, minutes.Value.End))}");
                        i = minutes.Value.End + 1;
                        continue;
                    }
                    // Without am/pm the pair becomes a time only after a BeforeTime word. So "at
                    // four twenty" becomes "4:20", while "four twenty" alone falls through.
                    if (BeforeTime.Contains(before))
                    {
                        output.Add($"{number.Value.Value}:{minutes.Value.Value:00}{Trail(tokens[minutes.Value.End - 1])}");
                        i = minutes.Value.End;
                        continue;
                    }
                }
                // This case handles minutes already written as two digits, so "four 20 pm" becomes
                // "4:20 p.m.". A comma after the digits keeps them apart from a following am/pm.
                var compact = TwoDigits().Match(Core(after));
                if (compact.Success)
                {
                    int minute = int.Parse(compact.Value, CultureInfo.InvariantCulture);
                    if (minute is >= 10 and <= 59)
                    {
                        string meridiem = Word(tokens, number.Value.End + 1);
                        if (IsMeridiem(meridiem) && !EndsClause(after))
                        {
                            output.Add($"{number.Value.Value}:{compact.Value} {Meridiem(meridiem)}");
                            i = number.Value.End + 2;
                            continue;
                        }
                        if (BeforeTime.Contains(before))
                        {
                            output.Add($"{number.Value.Value}:{compact.Value}{Trail(after)}");
                            i = number.Value.End + 1;
                            continue;
                        }
                    }
                }
            }

            // Values below ten with no decimal part stay as words. Ordinals get a suffix, so
            // "twenty-first" becomes "21st". Commas start at 10,000, so "two thousand five
            // hundred" becomes "2500" while "twelve thousand" becomes "12,000".
            if (number.Value.Value >= 10 || number.Value.Decimals != null)
            {
                string formatted = number.Value.Ordinal
                    ? number.Value.Value.ToString(CultureInfo.InvariantCulture) + OrdinalSuffix(number.Value.Value)
                    : Format(number.Value, number.Value.Value >= 10_000);
                // Only the first token's leading marks and the last token's trailing marks
                // survive, and punctuation on the tokens between them is dropped.
                output.Add(Lead(tokens[i]) + formatted + Trail(tokens[number.Value.End - 1]));
                i = number.Value.End;
            }
            else
            {
                // Only the first token is copied and i moves by one, so any further tokens Parse
                // consumed, as in "zero five", are examined again on their own.
                output.Add(tokens[i]);
                i++;
            }
        }
        // These passes work on the joined text, so they also reach numbers that were digits in the
        // input and that the loop copied unchanged.
        string result = string.Join(' ', output);
        result = DigitPercent().Replace(result, "$1%"); // "50 percent" -> "50%"
        // DigitDollars runs first. Its lookbehind skips numbers already preceded by "$", so
        // "$10,000 dollars" is left for DollarsTwice to drop the word.
        result = DigitDollars().Replace(result, m =>     // "2 million dollars" -> "$2 million"
            "$" + m.Groups[1].Value + (m.Groups[2].Success ? " " + m.Groups[2].Value : ""));
        result = DollarsTwice().Replace(result, "$1");   // "$10,000 dollars" -> "$10,000"
        return result;
    }

    /// <summary>
    /// Value is the integral part and Decimals the digit string spoken after "point", or null if
    /// there is none. End is the index just past the last consumed token.
    /// </summary>
    private readonly record struct Number(long Value, string? Decimals, bool Ordinal, int End);

    private static Number? Parse(List<string> tokens, int start)
    {
        // total holds the completed thousand-or-larger groups and current the group below them.
        // "two million three hundred five" ends with total 2,000,000 and current 305.
        long total = 0, current = 0;
        bool any = false, ordinal = false;
        int i = start;
        // The loop ends after an ordinal piece, since nothing further is added to an ordinal.
        while (i < tokens.Count && !ordinal)
        {
            string raw = tokens[i];
            string[] pieces = Core(raw).Split('-'); // "twenty-four" is one token split in two
            // Each token is applied to copies first. A hyphenated token with any unusable piece is
            // then rejected whole, leaving the totals unchanged.
            long tTotal = total, tCurrent = current;
            bool tAny = any;
            bool piecesOk = true;
            foreach (string piece in pieces)
            {
                if (Small.TryGetValue(piece, out long v) || Ordinals.TryGetValue(piece, out v))
                {
                    bool pieceOrdinal = Ordinals.ContainsKey(piece) && !Small.ContainsKey(piece);
                    // "four five" or "five five eighty five" are digit runs, not numbers.
                    long tail = tCurrent % 100;
                    // A word may follow a nonzero two-digit tail only when that tail is a round
                    // ten of 20 or more and the word is below ten. So "twenty four" gives 24 and
                    // "five hundred four" gives 504, but "four five" and "fifteen four" stop at
                    // the first word.
                    if (tAny && tail != 0 && (v >= 10 || tail % 10 != 0 || tail < 20))
                    {
                        piecesOk = false;
                        break;
                    }
                    tCurrent += v;
                    tAny = true;
                    if (pieceOrdinal) ordinal = true;
                }
                else if (Scales.TryGetValue(piece, out long scale) && tAny)
                {
                    if (scale == 100)
                    {
                        // "hundred" after a round or already-hundred value ends the number.
                        if (tCurrent % 100 == 0 || tCurrent >= 100) { piecesOk = false; break; }
                        tCurrent *= 100;
                    }
                    else { tTotal += tCurrent * scale; tCurrent = 0; }
                }
                else
                {
                    piecesOk = false;
                    break;
                }
            }
            if (!piecesOk) break;
            total = tTotal; current = tCurrent; any = tAny;
            i++;
            // A sentence-final word ends the number ("There are zero.") — otherwise the next
            // sentence and the decimal point of a following number get swallowed.
            if (EndsClause(raw)) break;
            // "one thousand and twenty" -> 1020, "one hundred and twenty-four" -> 124 (but not
            // "fifty and two"); after a thousand the hundreds are still zero.
            if (IsWord(Word(tokens, i), "and") && current % 100 == 0 && (current > 0 || total > 0)
                && Small.ContainsKey(Core(Word(tokens, i + 1)).Split('-')[0]))
            {
                // The "and" token is skipped and the loop carries on with the number word after
                // it.
                i++;
            }
        }
        // If no token was accepted, the position does not start a number.
        if (!any) return null;
        string? decimals = null;
        int end = i;
        // Decimals come from single digit words after "point", so "three point one four" gives 3
        // with "14". If no digit word follows, End stays before "point" and the word remains in
        // the text.
        if (!ordinal && IsWord(Word(tokens, end), "point") && !EndsClause(tokens[end - 1]))
        {
            string digits = "";
            int j = end + 1;
            while (j < tokens.Count && Small.TryGetValue(Core(tokens[j]), out long v) && v <= 9)
            {
                digits += v.ToString(CultureInfo.InvariantCulture);
                j++;
                if (EndsClause(tokens[j - 1])) break; // "$9.99. And" -> 9.99, not 9.99.00
            }
            if (digits.Length > 0)
            {
                decimals = digits;
                end = j;
            }
        }
        return new Number(total + current, decimals, ordinal, end);
    }

    // "twenty twenty-four" -> 2024, "nineteen ninety-eight" -> 1998.
    // Only the two-token year forms dictation speaks without saying "two thousand".
    private static Number? Year(List<string> tokens, int start)
    {
        var first = Parse(tokens, start);
        if (first is not { Ordinal: false, Decimals: null })
            return null;
        // A Parse result already in 1900–2099, such as "two thousand twenty-four", is returned as
        // it is.
        if (first.Value.Value is >= 1900 and <= 2099)
            return first;
        // Otherwise the first part must be one token from 11 to 21 that neither closes a clause
        // nor precedes "hundred", and the second part must be 10 to 99.
        if (first.Value.Value is < 11 or > 21
            || first.Value.End - start != 1
            || EndsClause(tokens[first.Value.End - 1])
            || IsWord(Word(tokens, first.Value.End), "hundred"))
            return null;
        var second = Parse(tokens, first.Value.End);
        if (second is { Ordinal: false, Decimals: null, Value: >= 10 and <= 99 })
            return new Number(first.Value.Value * 100 + second.Value.Value, null, false, second.Value.End);
        return null;
    }

    /// <summary>
    /// "#,0" with the invariant culture groups thousands with commas. The decimal digits are
    /// appended as spoken, so "point zero five" keeps its leading zero.
    /// </summary>
    private static string Format(Number n, bool commas = true)
        => (commas ? n.Value.ToString("#,0", CultureInfo.InvariantCulture) : n.Value.ToString(CultureInfo.InvariantCulture))
            + (n.Decimals is null ? "" : "." + n.Decimals);

    private static string OrdinalSuffix(long n)
    {
        // Endings 11 to 13 take "th", as in 112 giving "112th". Otherwise the last digit decides,
        // so 21 gives "21st" and 102 gives "102nd".
        long mod = n % 100;
        if (mod is 11 or 12 or 13) return "th";
        return (n % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
    }

    private static string Word(List<string> tokens, int index) => index < tokens.Count ? tokens[index] : "";
    /// <summary>
    /// Strips punctuation, quotes and parentheses from both ends, so lookups and comparisons see
    /// the bare word.
    /// </summary>
    private static string Core(string token) => token.Trim(',', '.', ';', ':', '!', '?', '"', '“', '”', '(', ')');
    // Punctuation ending a whole token — counted as a character class, not a substring, so the
    // decimal fraction "21.4" is not mistaken for a token ending with the group's full stop.
    private static string Trail(string token)
    {
        // Returns just the trailing marks, so "2024." gives "." and "five)," gives "),".
        string core = token.TrimEnd(',', '.', ';', ':', '!', '?', ')', '"', '”');
        return token[core.Length..];
    }

    /// <summary>The opening bracket or quote that Core strips, put back before a converted value.</summary>
    private static string Lead(string token) => token[..^token.TrimStart('(', '"', '“').Length];

    /// <summary>
    /// Only the last character counts, so a full stop followed by a closing quote does not end a
    /// clause.
    /// </summary>
    private static bool EndsClause(string token)
        => token.Length > 0 && token[^1] is ',' or '.' or ';' or ':' or '!' or '?';

    /// <summary>
    /// Compares the stripped token, so "percent," matches "percent". The empty string Word returns
    /// past the end matches none of the words used here.
    /// </summary>
    private static bool IsWord(string token, params string[] words)
        => words.Any(w => string.Equals(Core(token), w, StringComparison.OrdinalIgnoreCase));

    private static void CapitalizeMonths(List<string> tokens)
    {
        for (int i = 0; i < tokens.Count; i++)
        {
            string core = Core(tokens[i]);
            // "may" and "march" count only in lowercase, when not clause-final, and when followed
            // by a day such as "fifth" or "3rd".
            bool calendarMonth = LowerMonths.Contains(core)
                || ((core == "may" || core == "march")
                    && !EndsClause(tokens[i]) && IsDay(Core(Word(tokens, i + 1))));
            if (!calendarMonth) continue;
            // IndexOf finds the word after any leading quote or bracket, and only its first letter
            // is replaced, so "(june," becomes "(June,".
            int at = tokens[i].IndexOf(core, StringComparison.Ordinal);
            tokens[i] = tokens[i][..at] + char.ToUpperInvariant(core[0]) + tokens[i][(at + 1)..];
        }
    }

    private static bool IsDay(string word)
    {
        // "first" and "second" are excluded so "may first" stays unchanged; hyphenated ordinals
        // are checked by their last part.
        return Ordinals.ContainsKey(word.Split('-')[^1]) && word is not ("first" or "second")
            || DayDigits().IsMatch(word);
    }

    private static bool IsMeridiem(string token) => MeridiemPattern().IsMatch(token);

    /// <summary>
    /// Every caller checks IsMeridiem first, so anything other than am reads as pm. A leading
    /// period in the trailing marks is dropped, so "pm." gives "p.m." and "p.m.," keeps its comma.
    /// </summary>
    private static string Meridiem(string token)
        => (Core(token).Replace(".", "").Equals("am", StringComparison.OrdinalIgnoreCase) ? "a.m." : "p.m.")
            + Trail(token).TrimStart('.');

    /// <summary>
    /// Accepts am or pm with optional dots and trailing ",;:!?" marks, but not quotes or brackets.
    /// </summary>
    [GeneratedRegex(@"^(a\.?m\.?|p\.?m\.?)[,;:!?]*$", RegexOptions.IgnoreCase)]
    private static partial Regex MeridiemPattern();

    [GeneratedRegex(@"^\d\d$")]
    private static partial Regex TwoDigits();

    /// <summary>
    /// A day from 1 to 31 written in digits with an ordinal suffix, such as "3rd" or "31st".
    /// </summary>
    [GeneratedRegex(@"^(?:[1-9]|[12]\d|3[01])(?:st|nd|rd|th)$")]
    private static partial Regex DayDigits();

    [GeneratedRegex(@"\b(\d[\d,]*(?:\.\d+)?)\s+percent\b", RegexOptions.IgnoreCase)]
    private static partial Regex DigitPercent();

    [GeneratedRegex(@"(\$\d[\d,]*(?:\.\d+)?(?:\s(?:million|billion|trillion))?)\s+dollars?\b", RegexOptions.IgnoreCase)]
    private static partial Regex DollarsTwice();

    /// <summary>
    /// The lookbehind rejects a number preceded by "$", a digit, a dot or a comma, so no match
    /// starts partway through an existing amount.
    /// </summary>
    [GeneratedRegex(@"(?<![$\d.,])(\d[\d,]*(?:\.\d+)?)\s+(?:(million|billion|trillion)\s+)?dollars?\b", RegexOptions.IgnoreCase)]
    private static partial Regex DigitDollars();
}
