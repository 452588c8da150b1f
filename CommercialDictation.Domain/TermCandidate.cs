/*
 * Holds a term, its kind, a count and a suggested flag immutably.
 */
namespace CommercialDictation.Domain;

public sealed record TermCandidate(string Term, TermKind Kind, int Count, bool Suggested);
