/*
 * Holds two compiled regular expressions: one finds a fixed list of legal phrases as whole words
 * in any case, the other finds words.
 */
using System.Text.RegularExpressions;

namespace CommercialDictation.Domain;

public static class DictationSkillClassifier
{
    /// <summary>
    /// Alternatives are tried in order at each position, so "amicus curiae" must stay before
    /// "amicus" or only "amicus" would match.
    /// </summary>
    internal static readonly Regex LegalPhraseMatcher = new(
        @"\b(?:res judicata|res ipsa loquitur|voir dire|en banc|parol evidence|habeas corpus|stare decisis|de novo|de facto|de jure|de minimis|amicus curiae|amicus|mens rea|actus reus|prima facie|pro se|pro bono|pro hac vice|sua sponte|nunc pro tunc|in camera|in limine|in rem|in personam|ex parte|ex post facto|inter alia|ab initio|ipso facto|per curiam|per se|quid pro quo|respondeat superior|certiorari|mandamus|forum non conveniens|force majeure|bona fide|caveat emptor|subpoena duces tecum|lis pendens|nolo contendere|noscitur a sociis|ejusdem generis|expressio unius|cy pres|ultra vires|quantum meruit|ad hoc|ad litem|collateral estoppel)\b",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A match must start with a letter, so "don’t-stop" is one match while a leading hyphen or
    /// apostrophe is skipped.
    /// </summary>
    internal static readonly Regex WordMatcher = new(@"\p{L}[\p{L}’'\-]*", RegexOptions.Compiled);
}
