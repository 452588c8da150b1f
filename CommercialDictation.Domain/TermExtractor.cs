using System.Linq;
using System.Text.RegularExpressions;

namespace CommercialDictation.Domain;

/// <summary>
/// Finds the specialist words in someone's own dictations, so the user can
/// add the useful ones to their vocabulary in one go — the "automatic" part
/// of automatic dictionary building.
///
/// It does NOT guess what a word means. The model already sees the person's
/// own vocabulary as spelling guidance on every recording, so it usually
/// gets these right; these are words worth <i>keeping</i> as personal
/// vocabulary (a term of art, a colleague's name, a model code).
///
/// Pure logic, no Windows references.
/// </summary>
public static partial class TermExtractor
{
    /// <summary>How many candidates are worth showing at once.</summary>
    public const int MaxCandidates = 500;

    /// <summary>Longest useful term (a sentence pasted in one line, say).</summary>
    private const int MaxTermLength = 60;

    /// <summary>
    /// Ordinary vocabulary that is never a dictionary term however often it
    /// appears — so the review list isn't mostly "the", "and", "please".
    /// </summary>
    private static readonly HashSet<string> Common = new(StringComparer.OrdinalIgnoreCase)
    {
        "a","about","above","after","again","against","all","also","although","always","am","an","and","another","any","anyone","anything","are","as","at",
        "back","be","because","been","before","being","below","best","better","between","both","but","by",
        "can","could","dear","did","do","does","doing","done","down","during","each","either","even","ever","every","everyone","everything",
        "few","finally","first","for","from","further","generally","get","given","good","great",
        "had","has","have","having","he","hello","her","here","hers","herself","hi","him","himself","his","how","however",
        "i","if","in","indeed","into","is","it","its","itself","just","last","later","let","like","many","may","maybe","me","meanwhile","might","more","moreover","most","much","must","my","myself",
        "need","never","new","next","no","nor","not","now",
        "of","off","often","ok","okay","on","once","one","only","or","other","others","otherwise","our","ours","ourselves","out","over","own",
        "perhaps","please","rather","regards","same","second","see","she","should","since","sincerely","so","some","someone","something","sometimes","still","such",
        "than","thank","thanks","that","the","their","theirs","them","themselves","then","there","therefore","these","they","third","this","those","though","through","thus","to","today","tomorrow","too",
        "under","unless","until","up","upon","us","very","was","we","well","were","what","whatever","when","whenever","where","whereas","whether","which","while","who","whom","whose","why","will","with","within","without","would",
        "yes","yesterday","yet","you","your","yours","yourself","yourselves",
        "note","notes","re","subject","attached","following","section","page","chapter","table","figure","item","part","step","summary","introduction","conclusion",
        "monday","tuesday","wednesday","thursday","friday","saturday","sunday","january","february","march","april","june","july","august","september","october","november","december",
        "mr","mrs","ms","dr","sir","madam","mister","miss",
        // Observed being reported as a potential term: ordinary English.
        "professor","english","american","internet","email","tv",
        "something","everybody","nobody","somebody","anybody","important","information",
        "everything","different","available","including","especially","following","community","government","business","companies",
        "necessary","otherwise","something","sometimes","understand","themselves","experience","throughout","beginning","particular",
        "certainly","difference","situation","therefore","questions","everybody","interested","probably","completely",
        "agreement","statement","attention","condition","continued","customers","department","developed","education","equipment","important","increased","knowledge",
        "following","generally","completed","community","individual","operations","personal","possible","president","production","providing",
        "recommend","regarding","responsible","technology","additional","appropriate","immediately","opportunity","organization","particularly","professional",
        "relationship","requirements","significant","specifically","understanding","administration","communication","responsibility",
    };

    /// <summary>Words that can join the pieces of a multi-word term.</summary>
    private static readonly HashSet<string> Connectors = new(StringComparer.Ordinal)
    {
        "of", "de", "la", "le", "van", "von", "der", "den", "du", "del", "da", "di", "and", "&", "for", "the",
    };

    /// <summary>Candidates worth offering, most useful first.</summary>
    /// <param name="text">Some text the person dictated or typed.</param>
    /// <param name="existing">Their current dictionary entries.</param>
    public static IReadOnlyList<TermCandidate> Extract(string text, IEnumerable<string> existing)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(existing);

        // Entries are trimmed and compared ignoring case, so " SAP" in the dictionary suppresses
        // "sap" or "Sap" found in the text.
        var known = new HashSet<string>(existing.Select(e => e.Trim()), StringComparer.OrdinalIgnoreCase);
        // Keyed ignoring case: the first spelling seen is kept as the shown form, and later
        // spellings only raise the count and may lower the kind.
        var found = new Dictionary<string, (string First, TermKind Kind, int Count)>(StringComparer.OrdinalIgnoreCase);

        // Line endings are normalised first so list detection sees one item per line whether the
        // text used CRLF, CR or LF.
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n')
                             .Split('\n')
                             .Select(l => ListMarker().Replace(l, "").Trim())
                             .Where(l => l.Length > 0)
                             .ToArray();

        // A list is read as entries split on commas, semicolons and tabs; prose goes through the
        // capitalisation and shape heuristics instead.
        if (LooksLikeList(lines))
        {
            // Dictated vocabularies ARE the dictionary, so trust every term
            // as entered.
            foreach (string term in lines.SelectMany(l => l.Split(new[] { ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries)))
                Add(term, TermKind.Listed);
        }
        else
        {
            // The raw text is scanned, not the cleaned lines, so list markers such as "1." stay in
            // place and still act as sentence breaks.
            ScanProse(text, Add);
        }

        void Add(string term, TermKind kind)
        {
            // Quotes, brackets, trailing full stops and colons are stripped before any check, so
            // "(SAP)." and "SAP" count as one term.
            term = Clean(term);

            // A term whose capitalisation is already saved is taken only
            // from a list, and then in its saved form.
            string saved = Capitalization.SavedForm(term);
            // For prose, a term whose saved capitalisation differs is dropped; only a list entry
            // is taken, and then replaced by the saved form.
            if (saved != term && kind != TermKind.Listed) return;
            term = saved;

            // Length is checked after cleaning, so a term that is only punctuation falls below two
            // characters here.
            if (term.Length is < 2 or > MaxTermLength) return;
            if (!term.Any(char.IsLetter)) return;      // "900" or "&" alone
            if (known.Contains(term)) return;
            if (Common.Contains(term)) return;
            // The lower enum value wins on a repeat, so a word seen as both Name and Uncommon
            // keeps whichever kind sorts earlier.
            found[term] = found.TryGetValue(term, out var f)
                ? (f.First, (TermKind)Math.Min((int)f.Kind, (int)kind), f.Count + 1)
                : (term, kind, 1);
        }

        // Pre-selection leaves out Uncommon words and acronyms over five characters. Order is by
        // kind, then by count descending, then alphabetically, and the result is capped at
        // MaxCandidates.
        return found.Values
            .Select(f => new TermCandidate(f.First, f.Kind, f.Count, f.Kind != TermKind.Uncommon && !(f.Kind == TermKind.Acronym && f.First.Length > 5)))
            .OrderBy(c => c.Kind).ThenByDescending(c => c.Count).ThenBy(c => c.Term, StringComparer.OrdinalIgnoreCase)
            .Take(MaxCandidates).ToArray();
    }

    /// <summary>A line list: ticking boxes or pasting a vocabulary, not speech.</summary>
    private static bool LooksLikeList(string[] lines) =>
        lines.Length >= 3
        && lines.Count(l => WordCount(l) <= 5 && !l.TrimEnd().EndsWith('.') || l.Count(c => c == ',') >= 3)
            >= lines.Length * 0.7;

    /// <summary>
    /// Strips one leading bullet or a number of up to three digits followed by "." or ")", so "12)
    /// Foo" becomes "Foo".
    /// </summary>
    [GeneratedRegex(@"^\s*(?:[•\-\*–·▪◦]|\d{1,3}[.)])\s*")]
    private static partial Regex ListMarker();

    /// <summary>
    /// A full stop after a listed title or abbreviation such as "Dr" or "Inc" does not end a
    /// sentence, so "Dr. Smith" stays in one sentence.
    /// </summary>
    [GeneratedRegex(@"(?<!\b(?:Mr|Mrs|Ms|Dr|St|Jr|Sr|vs|No|Inc|Ltd|Co|Corp|Mt|Prof|Hon|Esq))[.?!]+[""”’)]*\s+|\n+")]
    private static partial Regex SentenceBreak();

    /// <summary>
    /// A token starts and ends with a letter or digit; apostrophes, hyphens and ampersands are kept
    /// only inside it, as in "O'Neil" or "AT&amp;T".
    /// </summary>
    [GeneratedRegex(@"[\p{L}\p{N}][\p{L}\p{N}'’\-&]*[\p{L}\p{N}]|[\p{L}\p{N}]")]
    private static partial Regex WordToken();

    /// <summary>
    /// Runs of capitalised words, model codes (<c>F150</c>), acronyms
    /// (<c>SAP</c>), and a few rare words that are still ordinary English
    /// (<c>homicide</c>) — so a specialist vocabulary is caught whether the
    /// person writes it as paragraphs or as bare names.
    /// </summary>
    private static void ScanProse(string text, Action<string, TermKind> add)
    {
        // Per sentence: capitalisation at a sentence start or after a
        // newline ("Can", "Please", "Actually") isn't a name signal.
        string[] sentences = SentenceBreak().Split(text.Replace("\r", ""));
        // Collects capitalised words seen anywhere other than first in a sentence. A lone word at
        // the start is then kept only if it also appears capitalised elsewhere.
        var subsequent = new HashSet<string>(StringComparer.Ordinal);
        string[][] sentenceWords = sentences.Select(s => WordToken().Matches(s).Select(m => m.Value).ToArray()).ToArray();
        foreach (string[] words in sentenceWords)
            for (int i = 1; i < words.Length; i++) if (IsCapitalized(words[i])) subsequent.Add(Possessive(words[i]));

        foreach (string[] words in sentenceWords)
        {
            int i = 0;
            while (i < words.Length)
            {
                string word = words[i];
                // Acronyms are added on their own and never start or join a capitalised run.
                if (IsAcronym(word)) { add(word, TermKind.Acronym); i++; continue; }
                if (IsCapitalized(word))
                {
                    var run = new List<string> { Possessive(word) };
                    int j = i + 1;
                    while (j < words.Length)
                    {
                        if (IsCapitalized(words[j]) && !IsAcronym(words[j])) { run.Add(Possessive(words[j])); j++; continue; }
                        // A connector joins a run only when a capitalised word follows it, so
                        // "Bank of England" is one term but "Bank of" never ends a run.
                        if (Connectors.Contains(words[j]) && j + 1 < words.Length && IsCapitalized(words[j + 1])) { run.Add(words[j]); j++; continue; }
                        break;
                    }
                    // The word up front may be capitalised only because it
                    // begins the sentence, and a lone capitalised word is
                    // rarely a name at all ("Uncle", "Serious", "Yes").
                    if (i == 0) while (run.Count > 0 && (Common.Contains(run[0]) || Connectors.Contains(run[0]))) run.RemoveAt(0);
                    // A lone sentence-initial word survives only if it shows up capitalised
                    // mid-sentence elsewhere, or if its shape (inner capital or digit) marks it.
                    if (i == 0 && run.Count == 1 && !subsequent.Contains(run[0]) && !HasInnerCapitalOrDigit(run[0])) run.Clear();
                    // A single-word run containing a digit, such as "Boeing737", is a Term;
                    // anything else, including multi-word runs, is a Name.
                    if (run.Count > 0) add(string.Join(' ', run), run.Count == 1 && run[0].Any(char.IsDigit) ? TermKind.Term : TermKind.Name);
                    // Jumping to j skips the whole run, including words that were dropped from its
                    // front.
                    i = j;
                    continue;
                }
                // Inner capitals or digits make a term; a long lowercase
                // word is merely uncommon: low priority.
                if (HasInnerCapitalOrDigit(word))
                {
                    add(word, TermKind.Term);
                }
                else if (word.Length >= 9 && word.All(char.IsLower) && !Common.Contains(word))
                {
                    add(word, TermKind.Uncommon);
                }
                i++;
            }
        }
    }

    /// <summary>A trailing possessive is the same name.</summary>
    private static string Possessive(string word) =>
        word.EndsWith("'s") || word.EndsWith("’s") ? word[..^2] : word;

    private static string Clean(string term) =>
        Regex.Replace(term.Trim(), @"\s+", " ").Trim('"', '\'', '“', '”', '‘', '’', '(', ')', '[', ']', '.', ':', '*');

    private static int WordCount(string line) => line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>
    /// Needs at least one lowercase letter after the first character, so "A" and "USA" are not
    /// treated as capitalised.
    /// </summary>
    private static bool IsCapitalized(string word) => word.Length > 1 && char.IsUpper(word[0]) && word.Skip(1).Any(char.IsLower);

    /// <summary>
    /// At least two capitals are required, so "A1" is not an acronym but "F150" is not one either,
    /// having only one capital.
    /// </summary>
    private static bool IsAcronym(string word) => word.Length is >= 2 and <= 8
        && word.All(c => char.IsUpper(c) || char.IsDigit(c)) && word.Count(char.IsUpper) >= 2;

    /// <summary>
    /// Digits alone qualify, but only if there is also a letter, so "900" never becomes a Term.
    /// </summary>
    private static bool HasInnerCapitalOrDigit(string word) =>
        word.Any(char.IsLetter) && (word.Skip(1).Any(char.IsUpper) && word.Any(char.IsLower) || word.Any(char.IsDigit));
}
