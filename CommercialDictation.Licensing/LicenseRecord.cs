namespace CommercialDictation.Licensing;

/// <summary>
/// TrialStarted is the only required field; an unlicensed trial has every key field null.
/// </summary>
public sealed record LicenseRecord(
    DateTimeOffset TrialStarted,
    string? Key = null,
    string? ActivationId = null,
    DateTimeOffset? LastValidated = null,
    string? LastStatus = null,
    DateTimeOffset? ExpiresAt = null,
    string? DisplayKey = null);

/// <summary>What the app is allowed to do right now, plus the words for the settings line.</summary>
public sealed record LicenseView(
    EntitlementStatus Status,
    int TrialDaysLeft,
    bool Subscribed,
    bool NeedsOnlineCheck,
    string Summary);
