/*
 * Pairs recognized text with a boolean IsFinal flag in an immutable record.
 */
namespace CommercialDictation.Domain;

public sealed record RecognitionUpdate(string Text, bool IsFinal);
