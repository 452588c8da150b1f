/*
 * Declares the codes for license problems and entitlement reasons, and the asynchronous contract
 * that validates an entitlement request.
 */
namespace CommercialDictation.Licensing;

public enum LicenseProblem
{
    None,
    InvalidKey,
    DeviceLimitReached,
    Offline,
    ServiceError
}

public interface IEntitlementProvider
{
    Task<EntitlementStatus> ValidateAsync(EntitlementRequest request, CancellationToken cancellationToken);
}

public enum EntitlementReason
{
    /// <summary>
    /// EntitlementPolicy.Evaluate reports this reason while a keyless free trial still has time
    /// left.
    /// </summary>
    Unconfigured,
    Active,
    OfflineAllowance,
    GracePeriod,
    Expired,
    Revoked,
    InvalidSignature
}
