/*
 * Three kinds of entry: a word, a correction or a phrase.
 */
namespace CommercialDictation.Domain;

public enum EntryKind
{
    Word,
    Correction,
    Phrase
}
