/*
 * Immutable records for an entitlement request, a signed entitlement made of payload, signature
 * and key id, and an entitlement status.
 */
namespace CommercialDictation.Licensing;

public sealed record EntitlementRequest(string ProductVersion, string InstallationId);

public sealed record SignedEntitlement(string Payload, string Signature, string KeyId);

/// <summary>
/// Nothing here checks the three nullable times against each other or against CanStartDictation.
/// </summary>
public sealed record EntitlementStatus(
    bool CanStartDictation,
    DateTimeOffset? ValidUntil,
    DateTimeOffset? OfflineUntil,
    DateTimeOffset? GraceUntil,
    EntitlementReason Reason);
