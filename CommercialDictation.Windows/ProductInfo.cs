using CommercialDictation.Licensing;

namespace CommercialDictation.Windows;

/// <summary>
/// What this build says about the product. The licence service and update feed are not set up in
/// this development build, so both are null and the code that uses them says so.
/// </summary>
public static class ProductInfo
{
    public static string PriceSummary => "Subscription pricing is not set up in this development build.";

    public static int? TrialDays => (int)EntitlementPolicy.Trial.TotalDays;

    /// <summary>How many computers one subscription activates, as the licence service enforces.</summary>
    public static int? DevicesPerSubscription => 2;

    public static string? PolarOrganizationId => null;

    public static string? UpdateFeedUrl => null;
}
