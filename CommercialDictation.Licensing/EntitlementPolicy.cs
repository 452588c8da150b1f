namespace CommercialDictation.Licensing;

/// <summary>What the app should do with this device right now, a trial and whatever the
/// licensing service last confirmed.</summary>
public static class EntitlementPolicy
{
    /// <summary>How long the free trial runs from starting to use the app.</summary>
    public static readonly TimeSpan Trial = TimeSpan.FromDays(14);

    /// <summary>How long a confirmed license keeps working without reaching anything.</summary>
    public static readonly TimeSpan Offline = TimeSpan.FromDays(30);

    /// <summary>The status the service reports for every valid, paid seat.</summary>
    public const string Granted = "granted";

    /// <summary>The status the service reports once a seat has been freed.</summary>
    public const string Removed = "removed";

    /// <summary>Decide what to do from what has been stored. It never guesses that a paying
    /// customer has to buy again.</summary>
    public static LicenseView Evaluate(LicenseRecord record, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(record);

        // Checked before the general non-granted case below, so a removed seat gets its own
        // message rather than the "subscription ended" one.
        if (record.Key is not null && record.LastStatus == Removed)
        {
            return View(canStart: false, null, null, EntitlementReason.Revoked,
                        trialDays: 0, subscribed: false, needsCheck: false,
                        "This computer was removed from your license. Choose Enter license key to use it here again.");
        }

        // Any status other than granted blocks start here, and so does one that differs only in
        // letter case, since the comparison is ordinal. A null status means no answer has been
        // stored yet, so it falls through.
        if (record.Key is not null && record.LastStatus is not null && record.LastStatus != Granted)
        {
            return View(canStart: false, null, null, EntitlementReason.Revoked,
                        trialDays: 0, subscribed: false, needsCheck: false,
                        "Your subscription has ended. Subscribe again to keep dictating. Your text and vocabulary are still here.");
        }

        // The service says when this subscription needs renewing. Past that, the app owes a
        // fresh check rather than an assumption.
        if (record.Key is not null && record.ExpiresAt is { } expiry && now >= expiry)
        {
            // This runs before the offline window, so a recent confirmation can never carry a
            // subscription past the expiry the service reported.
            return View(canStart: false, validUntil: expiry, null, EntitlementReason.Expired,
                        trialDays: 0, subscribed: false, needsCheck: true,
                        "Your subscription period has ended. Connect to the internet so Marks Dictation can check for a renewal.");
        }

        // A confirmation time up to 10 minutes ahead of now still counts, which tolerates small
        // clock differences. Anything further ahead skips the window and requires a check.
        if (record.Key is not null && record.LastValidated is { } last && now >= last.AddMinutes(-10))
        {
            // For example, confirmed on the 1st means the app may start until the 31st without
            // reaching the service.
            var offlineUntil = last + Offline;
            if (now < offlineUntil)
            {
                var age = now - last;
                // After more than one day without a confirmation, the reason becomes the offline
                // allowance, though starting is still allowed.
                return View(canStart: true, record.ExpiresAt, offlineUntil,
                            age > TimeSpan.FromDays(1) ? EntitlementReason.OfflineAllowance : EntitlementReason.Active,
                            trialDays: 0, subscribed: true, needsCheck: false,
                            "Subscribed. Thank you!");
            }
        }

        // A key is stored, but its offline window has lapsed or it has never been confirmed.
        if (record.Key is not null)
        {
            return View(canStart: false, record.ExpiresAt, null, EntitlementReason.Expired,
                        trialDays: 0, subscribed: true, needsCheck: true,
                        "Marks Dictation needs to check your subscription. Connect to the internet and it will check automatically.");
        }

        var elapsed = now - record.TrialStarted;
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero; // the clock went backwards; give the benefit of the doubt
        }

        var remaining = Trial - elapsed;
        if (remaining > TimeSpan.Zero)
        {
            // Days are rounded up, so 0.3 days left shows as 1, which is "last day", and 13.2 days
            // shows as 14.
            var days = Math.Max(1, (int)Math.Ceiling(remaining.TotalDays));
            return View(canStart: true, record.TrialStarted + Trial, null,
                        EntitlementReason.Unconfigured,
                        trialDays: days, subscribed: false, needsCheck: false,
                        days == 1 ? "Free trial: last day." : $"Free trial: {days} days left.");
        }

        return View(canStart: false, record.TrialStarted + Trial, null, EntitlementReason.Expired,
                    trialDays: 0, subscribed: false, needsCheck: false,
                    "Your free trial has ended. Subscribe to keep dictating. Your text and vocabulary are still here.");
    }

    /// <summary>Fold a new check result into what is stored. Only a granted answer refreshes the
    /// confirmation time; any other answer resets the record to what the service said, so a device
    /// that keeps failing stops claiming it was validated "just now".</summary>
    public static LicenseRecord Apply(LicenseRecord record, LicenseCheck check, DateTimeOffset now)
    {
        // ExpiresAt is always replaced, even by null. DisplayKey keeps the stored value when the
        // check omits one.
        return record with
        {
            LastValidated = check.Status == Granted ? now : record.LastValidated,
            LastStatus = check.Status,
            ExpiresAt = check.ExpiresAt,
            DisplayKey = check.DisplayKey ?? record.DisplayKey,
        };
    }

    private static LicenseView View(bool canStart, DateTimeOffset? validUntil, DateTimeOffset? offlineUntil,
                                    EntitlementReason reason, int trialDays, bool subscribed,
                                    bool needsCheck, string summary)
    {
        return new LicenseView(new EntitlementStatus(canStart, validUntil, offlineUntil, null, reason),
                               trialDays, subscribed, needsCheck, summary);
    }
}
