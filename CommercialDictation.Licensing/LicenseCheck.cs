/*
 * Immutable license check result with a status, an optional expiry, a display key and an
 * activation id.
 */
namespace CommercialDictation.Licensing;

public sealed record LicenseCheck(string Status, DateTimeOffset? ExpiresAt, string DisplayKey, string ActivationId);
