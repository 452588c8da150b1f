namespace CommercialDictation.Domain;

/// <summary>
/// Built-in vocabulary lists. The lists carry no entry type.
/// </summary>
public static class WordPacks
{
    /// <summary>
    /// Common law Latin and legal terms.
    /// </summary>
    public static readonly IReadOnlyList<string> Legal =
    [
        "ab initio", "actus reus", "ad hoc", "ad litem", "ad valorem", "adjudicatory", "affiant", "alienability", "alimony", "amici curiae",
        "amicus curiae", "antitrust", "appellee", "arguendo", "assignor", "attestation", "bailee", "bailor", "bona fide", "caveat emptor",
        "certiorari", "chattel", "codicil", "collateral estoppel", "contra proferentem", "corpus delicti", "cy pres", "de facto", "de jure", "de minimis",
        "de novo", "decedent", "demurrer", "deponent", "devisee", "dicta", "dictum", "duces tecum", "easement", "en banc",
        "escheat", "estoppel", "ex parte", "ex post facto", "ex rel", "expungement", "feoffment", "fiduciary", "force majeure", "forum non conveniens",
        "garnishee", "guardian ad litem", "habeas corpus", "hearsay", "ibid", "in camera", "in forma pauperis", "in limine", "in loco parentis", "in personam",
        "in re", "in rem", "indemnitee", "indemnitor", "infra", "inter alia", "inter vivos", "interlocutory", "interpleader", "intestacy",
        "ipso facto", "joinder", "laches", "lex loci", "lis pendens", "locus standi", "magistrate", "malfeasance", "mandamus", "mens rea",
        "misfeasance", "mutatis mutandis", "ne exeat", "ne plus ultra", "nisi prius", "nolle prosequi", "nolo contendere", "non compos mentis", "non obstante veredicto", "nonfeasance",
        "novation", "nunc pro tunc", "obiter dictum", "pari passu", "parol evidence", "pendente lite", "per curiam", "per se", "per stirpes", "per capita",
        "praecipe", "prima facie", "pro bono", "pro forma", "pro hac vice", "pro rata", "pro se", "pro tanto", "probate", "promissory estoppel",
        "publici juris", "qui tam", "quantum meruit", "quasi in rem", "quid pro quo", "quo warranto", "ratio decidendi", "remittitur", "replevin", "res gestae",
        "res ipsa loquitur", "res judicata", "respondeat superior", "scienter", "scintilla", "seisin", "sine die", "sine qua non", "situs", "stare decisis",
        "sua sponte", "sub judice", "sub nom", "subpoena", "subpoena duces tecum", "subrogation", "subrogee", "supersedeas", "supra", "testator",
        "testatrix", "tortfeasor", "tortious", "trier of fact", "ultra vires", "unconscionable", "usufruct", "usury", "venire", "vicarious liability",
        "vis major", "voir dire", "writ of mandamus",
    ];
}
