/*
 * Decides which capital letters in dictated text to lower. Tidy first lowers a fixed list of legal
 * Latin. It then marks the characters that belong to the user's saved multi-word terms or to
 * built-in official names. Next it walks the letter tokens, groups neighbouring capitalized words
 * into runs, and lowers a run's initials only when each word is in the everyday vocabulary and no
 * title, case caption, numbered reference or marked span points to a name. SavedForm applies the
 * same vocabulary to a single term being stored. The vocabulary is built once, when the type
 * initializes, from the Plain, Nouns and Verbs lists plus generated plural, past and -ing forms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CommercialDictation.Domain;

/// <summary>
/// The capital letters a model supplies to be helpful, withheld only where the word is clearly
/// an everyday word. Official titles and names keep theirs.
/// </summary>
public static partial class Capitalization
{
    /// <summary>
    /// Compared with case ignored, against a word with any possessive removed. A run whose previous
    /// token is one of these stays capitalized, and so does a two-capital run that starts with one,
    /// as in "Chief Justice".
    /// </summary>
    private static readonly HashSet<string> Titles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Mr", "Mrs", "Ms", "Dr", "Justice", "Judge", "Chief", "President", "Senator", "Governor",
        "Representative", "Congressman", "Congresswoman", "Secretary", "Professor", "Sir", "Lord",
        "Lady", "King", "Queen", "Prince", "Princess", "Pope", "Saint", "St", "Officer", "Detective",
        "Sergeant", "Captain", "Lieutenant", "Colonel", "General", "Major", "Mayor", "Sheriff",
        "Attorney", "Reverend", "Father", "Sister", "Brother", "Uncle", "Aunt", "Mother", "Doctor",
        "Mister",
    };

    /// <summary>Words a sentence begins with; they must not pull the noun after them into a name.</summary>
    private static readonly HashSet<string> Openers = new(StringComparer.Ordinal)
    {
        "The", "A", "An", "This", "That", "These", "Those", "His", "Her", "Its", "Our", "Their",
        "My", "Your", "In", "On", "At", "During", "By", "With", "From", "And", "But", "Under",
        "After", "Before", "When", "While", "If", "Because", "Although", "Since", "As", "For",
        "To", "We", "He", "She", "They", "It", "Here", "There", "Is", "Was",
    };

    /// <summary>
    /// Every word a default model writes in lower case, alone or possessive.
    /// </summary>
    private static readonly string[] Plain =
    {
        "a an the this that these those he she it we they you me him her us them my your his its "
            + "our their mine yours hers ours theirs who whom whose which what when where why how",
        "and or nor but so yet for if then than because although though while whereas unless until "
            + "since after before once as at by from in into of off on onto out over per to under up "
            + "upon via with within without about above across against along among around behind "
            + "below beneath beside between beyond down during except inside near outside past through "
            + "throughout toward towards",
        "is am are was were be been being has have had having do does did doing done can could shall "
            + "should would might must ought not no yes all any both each every few many more most much "
            + "several some such other others another same own only also just very too quite rather "
            + "almost already always never often sometimes usually again still even ever here there now "
            + "today however therefore thus moreover furthermore nevertheless instead indeed perhaps "
            + "maybe likely probably certainly clearly generally specifically particularly especially",
        "abatement anticipatory attenuation dying excited frustration literally mandate minimum "
            + "piercing prescriptive promissory sovereign able available actual additional adequate "
            + "adverse affirmative ambiguous applicable appropriate arbitrary certain civil clear common "
            + "competent complete compulsory concurrent constructive contrary criminal current direct "
            + "due early effective entire equal essential excessive exclusive express extraordinary fair "
            + "false final following foregoing former fraudulent frivolous full future general good "
            + "great harmful harmless high immediate implied important improper inadequate independent "
            + "individual initial innocent intentional interlocutory invalid irrelevant joint large last "
            + "late later lawful legal legitimate less lesser liable limited local lower main mandatory "
            + "material mere minimal minor mutual necessary negligent new next nominal normal null "
            + "numerous obvious open opposing oral ordinary original overbroad particular partial "
            + "personal plain political possible potential preliminary present previous primary prior "
            + "private procedural prompt proper proposed prospective public punitive qualified reasonable "
            + "recent regular related relevant reliable remote responsible retroactive right rigid "
            + "separate serious significant similar simple single social sole special specific standard "
            + "strict subject subsequent substantial substantive sufficient summary supplemental "
            + "temporary timely tortious true unconscionable unconstitutional unenforceable unfair "
            + "unlawful unreasonable valid various void voluntary wrong wrongful",
        "first second third fourth fifth sixth one two three four five six seven eight nine ten "
            + "eleven twelve hundred thousand million",
    };

    /// <summary>
    /// Each noun enters the everyday vocabulary together with its plural, so listing "party" also
    /// covers "parties".
    /// </summary>
    private static readonly string[] Nouns =
    {
        "abstention acceptance access account accusation action activity addendum addition address "
            + "adjudication administration admission adoption advantage adversary advice affidavit age "
            + "agency agent agreement allegation alternative amendment amount analysis answer appeal "
            + "appearance appellant appellee applicant application appointment approach approval "
            + "arbitration arbitrator area argument arrangement arrest article aspect assault assessment "
            + "asset assignment assumption attachment attempt attention authority award balance ban "
            + "bankruptcy bar basis battery beneficiary benefit bid body borrower breach brief budget "
            + "burden business buyer",
        "capacity care case cause caution certificate certification challenge chance change character "
            + "charge choice circumstance citation citizen claim claimant class clause client collateral "
            + "commission commitment community company comparison compensation competition complaint "
            + "compliance component concept concern conclusion condition conduct conference confession "
            + "confidence conflict consent consequence consideration conspiracy construction contact "
            + "contempt content context contract contrast contribution control controversy conversation "
            + "conviction copy corporation correction cost counsel counterclaim country county couple "
            + "course coverage covenant creditor crime criterion culture custody customer",
        "damage danger data date deadline deal debate debt debtor decision declaration decree deduction "
            + "deed default defect defendant defense deference definition degree delay delivery demand denial "
            + "department deposit deposition description design detail detention determination development "
            + "difference difficulty direction disclosure discovery discretion discrimination discussion "
            + "dismissal dispute distinction district doctrine document domain doubt draft duty",
        "economy education effect effort election element eligibility employee employer employment end "
            + "enforcement entity entry environment equity error estate estoppel event evidence exam "
            + "examination example exception exchange exclusion excuse execution exhibit existence expansion "
            + "expectation expense experience expert explanation exposure extent",
        "fact factor failure family fault favor fear feature fee felony fiduciary figure filing finding "
            + "fine firm focus force foreclosure form formation forum foundation framework fraud freedom "
            + "function fund",
        "gift goal government grievance ground group growth guarantee guardian guidance guideline guilt "
            + "harm hearing hearsay history holding home hour household human idea identification impact "
            + "impeachment implication importance impossibility imprisonment improvement incident income "
            + "increase indemnification indemnity indictment individual industry inference influence "
            + "information infringement inheritance initiative injunction injury inquiry inspection "
            + "instance institution instruction instrument insurance insurer intent intention interest "
            + "interference interpretation interrogation interview introduction investigation investment "
            + "involvement issue item",
        "jail joinder judge judgment jurisdiction juror jury justification key kind knowledge label "
            + "labor lack land language law lawsuit lawyer layer lease legislation legislature lender "
            + "lesson letter level liability license lien life limit limitation line link list literature "
            + "litigant litigation loan location loss magistrate majority malice malpractice manager "
            + "manner market marriage matter meaning measure mechanism media mediation mediator meeting "
            + "member memorandum memory mention merit message method minority minute misconduct "
            + "misdemeanor mistake mitigation model moment money month mortgage motion motive movement "
            + "murder",
        "name nation nature need negligence negotiation neighbor network news notice notion novation "
            + "nuisance number object objection obligation observation occasion occurrence offense offer "
            + "officer official omission operation opinion opponent opportunity option order organization "
            + "outcome overbreadth overview owner ownership",
        "paper paragraph parent part participant participation party partner partnership passage patent "
            + "patient pattern payment penalty people percent performance period permission permit person "
            + "petition petitioner phase philosophy phrase place plaintiff plan plea pleading point police "
            + "policy population portion position possession possibility power practice precedent "
            + "preclusion preference prejudice premise preparation presence presentation presumption "
            + "pressure principal principle prison prisoner privacy privilege probability probation "
            + "problem procedure proceeding process product production profession profit program progress "
            + "prohibition promise proof property proposal proposition prosecution prosecutor protection "
            + "provider provision punishment purchase purchaser purpose",
        "quality quantity question race range rate ratio reaction reader reading reality reason reasoning "
            + "receipt recognition recommendation record recovery reduction reference reform refusal "
            + "regard region registration regulation rejection relation relationship release relevance "
            + "reliance relief remand remedy removal rent repair replacement reply report reporter "
            + "representation request requirement research reservation residence resident resolution "
            + "resource respect respondent response responsibility rest restitution restraint restriction "
            + "result retention return revenue reversal review revision reward risk role rule ruling",
        "safety sale sanction scenario schedule scheme school science scope search seizure section "
            + "security segment seller semester sentence sentencing separation sequence series service "
            + "session settlement shareholder sheet shift side sign signature silence site situation size "
            + "society solution source space speaker speech spoliation staff stage stake standing state "
            + "statement status statute step stipulation stock stockholder stop strategy structure "
            + "student study style subject submission subpoena subrogation subsection subsidiary success "
            + "suit summons supervision supplement supply support suppression surety surrender "
            + "surveillance suspect suspension system",
        "table tax technique technology tenancy tenant tendency tenet term termination territory test "
            + "testimony text theft theory thing thought threat time title tone tool topic tort total "
            + "track trade tradition transaction transcript transfer treatment treaty trend trespass "
            + "trial tribunal trust trustee truth type understanding unit university usage use user "
            + "vacatur validity value variety vendor venue verdict version victim view violation vote "
            + "voter waiver warrant warranty waste way weapon weight welfare witness work worker world "
            + "writ writer writing year",
    };

    /// <summary>
    /// Each verb enters the vocabulary with its -s, -ed and -ing forms, so "argue" also adds
    /// "argues", "argued" and "arguing".
    /// </summary>
    private static readonly string[] Verbs =
    {
        "accept accuse achieve acknowledge acquire add address adjudicate adjust admit adopt advance "
            + "affect affirm agree aim allege allow alter amend analyze announce answer appeal appear "
            + "apply appoint approach approve argue arise arrest ask assert assess assign assist associate "
            + "assume attach attempt attend avoid award",
        "bar base bear become begin believe belong bind block break breach bring build burden buy call "
            + "carry cause challenge change charge check choose cite claim clarify close collect combine "
            + "come commit compare compel complain complete comply conclude concur conduct confer confirm "
            + "consider consist construe contain contend continue contract contribute control convey "
            + "convict cover create",
        "decide declare decline decrease defend defer define delay delegate deliver demand demonstrate "
            + "deny depend describe design determine develop differ direct disagree disclose discover "
            + "discuss dismiss dispute distinguish divide document draft draw drive",
        "emphasize employ enable encourage end enforce engage enjoin ensure enter establish evaluate "
            + "examine exceed exclude excuse execute exercise exist expand expect explain express extend "
            + "face fail fall favor file find finish fix focus follow forbid force form found frame",
        "gain get give go govern grow guarantee handle happen harm hear help hold identify ignore "
            + "illustrate imply impose improve include increase incur indicate infer inform initiate "
            + "insist instruct intend interpret interrupt introduce investigate invoke involve issue join "
            + "judge justify keep know lack lead learn leave lend let limit list live look lose",
        "maintain make manage matter mean meet mention merge mitigate modify move name need negotiate "
            + "note notice notify obey object obtain occur offer omit open operate oppose order overrule "
            + "overturn owe own",
        "participate pass pay perform permit persuade petition place plan plead point possess preclude "
            + "prefer prepare present preserve prevail prevent proceed produce prohibit promise propose "
            + "prosecute protect prove provide publish purchase pursue put qualify question quote raise "
            + "reach read realize reason rebut recall receive recognize recommend record recover reduce "
            + "refer reflect refuse regard regulate reject relate release rely remain remand remember "
            + "remove render repeal replace reply report represent request require rescind resolve "
            + "respond rest restrict result retain return reveal reverse review revoke rule run",
        "say see seek seem seize select sell send serve set settle share show sign solve speak specify "
            + "stand start state stay stop strike study submit succeed sue suffer suggest supervise supply "
            + "support suppose suppress survive suspend sustain take talk tell tend terminate testify think "
            + "threaten transfer treat try turn understand undertake uphold urge use vacate validate verify "
            + "violate vote waive want warn weigh win withdraw work write",
    };

    /// <summary>
    /// The form a word should be saved in. An everyday word written in title case or in capitals
    /// is saved in lower case; anything else is saved as written.
    /// </summary>
    public static string SavedForm(string term)
    {
        ArgumentNullException.ThrowIfNull(term);
        // A multi-word term is returned as written, because Tidy protects such terms by exact
        // match. A term with no capital has nothing to lower.
        if (term.Contains(' ') || !term.Any(char.IsUpper))
        {
            return term;
        }
        // A word of three or more characters whose letters are all capitals counts as shouted.
        // Non-letters are ignored, so "HEARING'S" counts, while a two-letter "AM" does not.
        bool shouted = term.Length >= 3 && term.All(c => !char.IsLetter(c) || char.IsUpper(c));
        // Examples: "Plaintiff" is in title case and is everyday, so it becomes "plaintiff". "FBI"
        // is shouted but not in the vocabulary, so it stays. "McDonald" stays because its inner
        // capital fails IsCapitalized and it is not shouted.
        return (shouted || IsCapitalized(term)) && IsEveryday(term) ? term.ToLowerInvariant() : term;
    }

    /// <summary>
    /// Lowers the capitals a model added to everyday words, keeping names, official titles and the
    /// user's saved multi-word terms.
    /// </summary>
    public static string Tidy(string text, IEnumerable<string> savedWords)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(savedWords);
        if (text.Length == 0)
        {
            return text;
        }

        // Legal Latin, lower-cased unless it opens a sentence.
        string lowered = LegalLatin().Replace(text, LowerLatin);

        // The user's saved multi-word names keep their capitals wherever they occur.
        bool[] keep = new bool[lowered.Length];
        // Only saved terms that contain a space and at least one capital are protected here. keep
        // is indexed by character position in lowered, and those positions match the output
        // builder because each later edit replaces a single character in place.
        foreach (string term in savedWords.Where(w => w.Contains(' ') && w.Any(char.IsUpper)))
        {
            // The ordinal search is case-sensitive and resumes one character after each hit, so
            // overlapping occurrences are marked as well.
            for (int at = lowered.IndexOf(term, StringComparison.Ordinal);
                 at >= 0;
                 at = lowered.IndexOf(term, at + 1, StringComparison.Ordinal))
            {
                Array.Fill(keep, true, at, term.Length);
            }
        }

        // So does every built-in official title, which holds whether or not the user saved it.
        foreach (Match official in OfficialName().Matches(lowered))
        {
            // Official names are matched case-sensitively on the Latin-lowered text. "Fourteenth
            // Amendment" is marked, while an already lower-case "supreme court" is not.
            Array.Fill(keep, true, official.Index, official.Length);
        }

        // Tokens are found in lowered, and the builder starts as a copy of it. Lowering changes
        // one character without changing the length, so token indices stay valid for output.
        var tokens = Token().Matches(lowered).ToArray();
        var output = new StringBuilder(lowered);
        // The index is advanced inside the body, either by one or past a whole run, so each pass
        // moves forward.
        for (int i = 0; i < tokens.Length;)
        {
            // Single letters such as "I" or "A" fail IsCapitalized because it needs two
            // characters. Acronyms such as "FBI" fail too. Both are passed over.
            if (!IsCapitalized(tokens[i].Value))
            {
                i++;
                continue;
            }
            // Away from a sentence start, the run is handed to LowerRun, which lowers it only if
            // MayLower agrees. Either way, i moves past the run.
            if (!IsSentenceStart(lowered, tokens[i].Index))
            {
                // Mid-sentence nouns are ordinary words the model capitalized to be helpful.
                LowerRun(lowered, tokens, ref i, keep, output);
                continue;
            }

            var opener = tokens[i].Value;
            // Openers is compared case-sensitively, which is enough because a capitalized token
            // has exactly the listed shape, such as "The".
            if (!Openers.Contains(opener))
            {
                // A capitalized run that opens a sentence on any other word is taken for a name.
                i = RunEnd(lowered, tokens, i, out _) + 1;
                continue;
            }

            // After an opening word, the capitalized words that follow may still be lowered.
            i++;
            // The character right after the opener must be a space, and the next token must be
            // capitalized. For example, "The Plaintiff's motion" becomes "The plaintiff's motion".
            // Otherwise the loop resumes on that next token and judges it by its own position.
            if (i < tokens.Length && IsCapitalized(tokens[i].Value)
                && lowered[tokens[i - 1].Index + tokens[i - 1].Length] == ' ')
            {
                LowerRun(lowered, tokens, ref i, keep, output);
            }
        }
        return output.ToString();
    }

    /// <summary>
    /// Returns the index of the last capitalized token in the run that starts at first, and counts
    /// its capitalized tokens in capitals. A lower-case "of" or "and" is bridged when a capitalized
    /// token follows it, so "Department of Justice" ends at "Justice" with capitals 2 across three
    /// tokens.
    /// </summary>
    private static int RunEnd(string text, Match[] tokens, int first, out int capitals)
    {
        int last = first;
        capitals = 1;
        for (int next = first + 1; next < tokens.Length; next++)
        {
            // The gap is the raw text between two tokens, so punctuation, a line break or a double
            // space ends the run.
            string gap = text[(tokens[next - 1].Index + tokens[next - 1].Length)..tokens[next].Index];
            if (gap != " ")
            {
                break;
            }
            if (IsCapitalized(tokens[next].Value))
            {
                last = next;
                capitals++;
            }
            else if ((tokens[next].Value is "of" or "and")
                && next + 1 < tokens.Length
                && IsCapitalized(tokens[next + 1].Value))
            {
                // The connector moves neither last nor the count. last only reaches past the
                // connector if the next iteration accepts the capitalized word, and that word's
                // own gap is checked again.
                continue;
            }
            else
            {
                break;
            }
        }
        return last;
    }

    /// <summary>
    /// index moves past the whole run even when nothing is lowered, so the run's later words are
    /// not examined again as runs of their own.
    /// </summary>
    private static void LowerRun(string text, Match[] tokens, ref int index, bool[] keep, StringBuilder output)
    {
        int first = index;
        int last = RunEnd(text, tokens, first, out int capitals);
        index = last + 1;

        if (!MayLower(text, tokens, first, last, capitals, keep))
        {
            return;
        }
        for (int i = first; i <= last; i++)
        {
            // Changing only the first character is enough, because a capitalized token has no
            // other capital letter. A hyphenated word such as "Cross-Examination" fails that test
            // and is not part of any run.
            output[tokens[i].Index] = char.ToLowerInvariant(tokens[i].Value[0]);
        }
    }

    /// <summary>
    /// One or two capitals of everyday words, or a two-word run ending in "Court", may be lowered.
    /// A run after a title, a two-word run opening on a title, a "v." name and a numbered part stay.
    /// </summary>
    private static bool MayLower(string text, Match[] tokens, int first, int last, int capitals, bool[] keep)
    {
        // More than two capitals, or a span that includes a bridged "of" or "and", reads as a
        // name. "Department of Justice" spans three tokens but has only two capitals, so it is
        // kept.
        if (capitals > 2 || last - first + 1 > capitals)
        {
            return false;
        }
        // The previous token is compared with case ignored and its possessive removed, so a
        // lower-case "judge" right before a capitalized word also keeps that word.
        if (first > 0 && Titles.Contains(BaseForm(tokens[first - 1].Value)))
        {
            return false;
        }
        // Example: "Chief Justice" in mid-sentence is a two-capital run that opens on a title, so
        // both capitals stay.
        if (capitals == 2 && Titles.Contains(BaseForm(tokens[first].Value)))
        {
            return false;
        }
        // tail is all the text after the run's last token. It is used to detect a case caption or
        // a numbered part.
        var tail = text[(tokens[last].Index + tokens[last].Length)..];
        // A run followed by " v." or " vs." is taken for a party name in a case caption and is
        // kept.
        if (tail.StartsWith(" v.", StringComparison.Ordinal) || tail.StartsWith(" vs.", StringComparison.Ordinal))
        {
            return false;
        }
        // Examples kept by this check are "Section 5", "Part II" and "Exhibit A".
        if (NumberNext().IsMatch(tail))
        {
            return false;
        }
        for (int i = first; i <= last; i++)
        {
            // A two-capital run may end in "Court" even though that word is not in the vocabulary.
            // "the District Court held" becomes "the district court held", while "Supreme Court"
            // is held by its keep marks.
            bool endsInCourt = capitals == 2 && i == last && BaseForm(tokens[i].Value) == "Court";
            // keep is tested at each token's first character, the only character LowerRun would
            // change.
            if (keep[tokens[i].Index] || (!endsInCourt && !IsEveryday(tokens[i].Value)))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Whether a capital word opens its sentence, possibly inside quotes or parentheses.</summary>
    private static bool IsSentenceStart(string text, int index)
    {
        // Scans backward from the character before index, skipping whitespace, and the first other
        // character decides. An opening quote, parenthesis or bracket, a line break, or end
        // punctuation (including a colon, bullet or ellipsis) counts as a start, and so does
        // reaching the beginning of the text. The period of "Dr." also counts, so a word after it
        // is treated as opening a sentence.
        for (int i = index - 1; i >= 0; i--)
        {
            char c = text[i];
            if (c is '"' or '\'' or '(' or '[' or '“' or '‘')
            {
                return true;
            }
            if (c is '\n' || c is '.' or '?' or '!' or ':' or '•' or '…')
            {
                return true;
            }
            if (!char.IsWhiteSpace(c))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Whether every hyphenated part of the word is an everyday word.</summary>
    public static bool IsEverydayWord(string word) => IsEveryday(word);

    /// <summary>
    /// A hyphenated word is everyday only if every part is, after any possessive is dropped; the
    /// lookup ignores case. "Third-Party" qualifies because "third" and "party" are both listed,
    /// while "Non-Party" does not.
    /// </summary>
    private static bool IsEveryday(string word)
        => BaseForm(word).Split('-', StringSplitOptions.RemoveEmptyEntries).All(Everyday.Contains);

    /// <summary>The word before any possessive, so "Plaintiff's" is "Plaintiff".</summary>
    private static string BaseForm(string word)
        => word.EndsWith("'s", StringComparison.OrdinalIgnoreCase) || word.EndsWith("’s", StringComparison.OrdinalIgnoreCase)
            ? word[..^2]
            : word;

    /// <summary>"Holding" and "Plaintiff:" alike; acronyms ("FBI") are not.</summary>
    private static bool IsCapitalized(string word)
        => word.Length > 1 && char.IsUpper(word[0]) && word.Skip(1).Where(char.IsLetter).All(char.IsLower);

    /// <summary>
    /// m comes from the original text, and m.Result("$`") is the text before the match, so
    /// IsSentenceStart looks back from the match start. Example: "Res Judicata bars" opening a
    /// sentence becomes "Res judicata bars", while "DE NOVO" in mid-sentence becomes "de novo".
    /// </summary>
    private static string LowerLatin(Match m)
    {
        var lower = m.Value.ToLowerInvariant();
        return !char.IsUpper(m.Value[0])
            || !IsSentenceStart(m.Result("$`"), m.Index)
            ? lower
            : char.ToUpperInvariant(lower[0]) + lower[1..];
    }

    /// <summary>
    /// All entries go into one case-insensitive set, so listed forms match whatever their capitals.
    /// </summary>
    private static HashSet<string> BuildEveryday()
    {
        // Plural or third-person form. A consonant plus "y" becomes "ies" ("party" to "parties").
        // An ending of s, x, ch or sh takes "es" ("tax" to "taxes"). Anything else takes "s".
        static string WithS(string word) => word.EndsWith('y') && !"aeiou".Contains(word[^2])
            ? word[..^1] + "ies"
            : word.EndsWith('s') || word.EndsWith('x') || word.EndsWith("ch", StringComparison.Ordinal)
              || word.EndsWith("sh", StringComparison.Ordinal)
                ? word + "es"
                : word + "s";

        var words = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Plain words are added only as listed, with no derived forms.
        foreach (string line in Plain)
        {
            foreach (string w in SplitWords(line))
            {
                words.Add(w);
            }
        }
        foreach (string line in Nouns)
        {
            foreach (string w in SplitWords(line))
            {
                words.Add(w);
                words.Add(WithS(w));
            }
        }
        foreach (string line in Verbs)
        {
            foreach (string w in SplitWords(line))
            {
                words.Add(w);
                words.Add(WithS(w));
                // Past form. A consonant plus "y" becomes "ied" ("deny" to "denied"). A final "e"
                // takes "d" ("argue" to "argued"). Anything else takes "ed" ("claim" to
                // "claimed").
                words.Add(w.EndsWith('y') && !"aeiou".Contains(w[^2]) ? w[..^1] + "ied"
                    : w.EndsWith('e') ? w + "d" : w + "ed");
                // The -ing form drops a single final "e" but keeps "ee": "argue" gives "arguing"
                // and "agree" gives "agreeing".
                words.Add(w.EndsWith('e') && !w.EndsWith("ee", StringComparison.Ordinal)
                    ? w[..^1] + "ing" : w + "ing");
            }
        }
        return words;
    }

    /// <summary>
    /// Static initializers run in textual order, so this field must stay below Plain, Nouns and
    /// Verbs. If it were moved above them, BuildEveryday would read null arrays and the type would
    /// fail to initialize.
    /// </summary>
    private static readonly HashSet<string> Everyday = BuildEveryday();

    /// <summary>
    /// Empty entries are dropped, so the spaces at the joins of the concatenated list strings split
    /// cleanly into words.
    /// </summary>
    internal static string[] SplitWords(string line)
        => line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Case-sensitive, word-bounded names whose capitals Tidy protects. They are fixed phrases,
    /// ordinal Amendments through Twentieth plus hyphenated "Twenty-" forms, named Clauses,
    /// numbered or named Circuits, and "Article" followed by a Roman numeral.
    /// </summary>
    [GeneratedRegex(@"\b(?:United States|United Nations|United Kingdom|New Deal|Cold War|Civil War|White House|Federal Reserve|Social Security|Electoral College|Great Depression|Bill of Rights|Wall Street|Main Street|Supreme Court|(?:First|Second|Third|Fourth|Fifth|Sixth|Seventh|Eighth|Ninth|Tenth|Eleventh|Twelfth|Thirteenth|Fourteenth|Fifteenth|Sixteenth|Seventeenth|Eighteenth|Nineteenth|Twentieth|Twenty-[A-Z][a-z]+) Amendment|(?:Commerce|Establishment|Free Exercise|Due Process|Equal Protection|Supremacy|Necessary and Proper) Clause|(?:First|Second|Third|Fourth|Fifth|Sixth|Seventh|Eighth|Ninth|Tenth|Eleventh|D\.C\.|Federal) Circuit|Article [IVX]+)\b")]
    private static partial Regex OfficialName();

    /// <summary>
    /// Latin a legal document uses in lower case as everyday English.
    /// </summary>
    [GeneratedRegex(@"\b(?:res judicata|res ipsa loquitur|voir dire|en banc|parol evidence|habeas corpus|stare decisis"
        + @"|de novo|de facto|de jure|de minimis|amicus curiae|amicus|mens rea|actus reus|prima facie|pro se"
        + @"|pro bono|pro hac vice|sua sponte|nunc pro tunc|in camera|in limine|in rem|in personam|ex parte"
        + @"|ex post facto|inter alia|ab initio|ipso facto|per curiam|per se|quid pro quo|respondeat superior"
        + @"|certiorari|mandamus|forum non conveniens|force majeure|bona fide|caveat emptor"
        + @"|subpoena duces tecum|lis pendens|nolo contendere|noscitur a sociis|ejusdem generis|expressio unius"
        + @"|cy pres|ultra vires|quantum meruit|ad hoc|ad litem|collateral estoppel)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LegalLatin();

    /// <summary>
    /// A token starts with a letter and continues through letters, straight or curly apostrophes
    /// and hyphens. "Plaintiff's" and "Third-Party" are each one token, while a digit or period
    /// ends a token.
    /// </summary>
    [GeneratedRegex(@"[\p{L}][\p{L}'’\-]*")]
    private static partial Regex Token();

    /// <summary>
    /// Anchored at the start of the text after a run. It matches a space then a digit, a Roman
    /// numeral or a lone capital, or a period then a digit. The numeral and letter branches need a
    /// word boundary, so " It" does not match but " II" does.
    /// </summary>
    [GeneratedRegex(@"^(?: (?:\d|[IVXLC]+\b|[A-Z]\b)|\.\s?\d)")]
    private static partial Regex NumberNext();
}
