/*
 * Holds one stage label as an immutable record value.
 */
namespace CommercialDictation.Domain;

public sealed record EngineLoadProgress(string Stage);
