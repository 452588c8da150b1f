/*
 * Declares a source-generated regular expression matching fixed, capitalized legal and civic
 * names, such as amendments, clauses, circuits and article numbers, as whole words.
 */
using System.Text.RegularExpressions;

namespace CommercialDictation.Domain.Text;

internal static partial class CourtCaseCitationFormatter
{
    /// <summary>
    /// Matching is case-sensitive. "Twenty-[A-Z][a-z]+" takes any capitalized word after the
    /// hyphen, so "Twenty-First Amendment" matches. "Article [IVX]+" takes any run of I, V and X,
    /// such as "Article III".
    /// </summary>
    [GeneratedRegex("\\b(?:United States|United Nations|United Kingdom|New Deal|Cold War|Civil War|White House|Federal Reserve|Social Security|Electoral College|Great Depression|Bill of Rights|Wall Street|Main Street|Supreme Court|(?:First|Second|Third|Fourth|Fifth|Sixth|Seventh|Eighth|Ninth|Tenth|Eleventh|Twelfth|Thirteenth|Fourteenth|Fifteenth|Sixteenth|Seventeenth|Eighteenth|Nineteenth|Twentieth|Twenty-[A-Z][a-z]+) Amendment|(?:Commerce|Establishment|Free Exercise|Due Process|Equal Protection|Supremacy|Necessary and Proper) Clause|(?:First|Second|Third|Fourth|Fifth|Sixth|Seventh|Eighth|Ninth|Tenth|Eleventh|D\\.C\\.|Federal) Circuit|Article [IVX]+)\\b")]
    private static partial Regex LegalCitationRegex();
}
