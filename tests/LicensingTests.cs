/*
 * Tests the licence rules against a fixed clock. EntitlementPolicy.Evaluate turns a stored
 * LicenseRecord into whether dictation may start, why, and the text shown, and Apply folds the
 * result of a server check into the record. The PolarLicenseClient tests feed HTTP responses
 * through an in-process handler and check which LicenseProblem and message each refusal becomes.
 */
using System.Net;
using CommercialDictation.Licensing;

namespace CommercialDictation.Tests;

public class LicensingTests
{
    /// <summary>
    /// A fixed instant, so day counts and offline windows give the same results on every run.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// A subscribed record: the trial began 100 days ago and the key was last confirmed as granted
    /// one hour before Now.
    /// </summary>
    private static readonly LicenseRecord Subscribed = new(Now.AddDays(-100), "KEY", "activation", Now.AddHours(-1), EntitlementPolicy.Granted);

    private static LicenseView Evaluate(LicenseRecord record) => EntitlementPolicy.Evaluate(record, Now);

    [Fact]
    public void TheTrialCountsDaysLeftUpToItsLastDayThenEnds()
    {
        // One day into the trial leaves 13 days.
        var started = Evaluate(new LicenseRecord(Now.AddDays(-1)));
        Assert.True(started.Status.CanStartDictation);
        Assert.Equal((13, "Free trial: 13 days left."), (started.TrialDaysLeft, started.Summary));
        // 13.7 days in still counts as the trial's last day.
        Assert.Equal("Free trial: last day.", Evaluate(new LicenseRecord(Now.AddDays(-13.7))).Summary);
        // A start date five days in the future still gives 14 days, not 19.
        Assert.Equal(14, Evaluate(new LicenseRecord(Now.AddDays(5))).TrialDaysLeft);

        // At 15 days the trial has ended and the reason is Expired.
        var ended = Evaluate(new LicenseRecord(Now.AddDays(-15)));
        Assert.False(ended.Status.CanStartDictation);
        Assert.Equal(EntitlementReason.Expired, ended.Status.Reason);
        Assert.StartsWith("Your free trial has ended.", ended.Summary);
    }

    [Fact]
    public void AKeyThatIsRemovedRevokedOrPastItsExpiryCannotStart()
    {
        var removed = Evaluate(Subscribed with { LastStatus = EntitlementPolicy.Removed });
        Assert.Equal((false, EntitlementReason.Revoked), (removed.Status.CanStartDictation, removed.Status.Reason));
        Assert.StartsWith("This computer was removed", removed.Summary);

        // The literal "Granted" does not match EntitlementPolicy.Granted, so the policy treats it
        // as a subscription that has ended.
        var revoked = Evaluate(Subscribed with { LastStatus = "Granted" });
        Assert.Equal((false, EntitlementReason.Revoked), (revoked.Status.CanStartDictation, revoked.Status.Reason));
        Assert.StartsWith("Your subscription has ended.", revoked.Summary);

        // An expiry equal to Now already counts as expired, asks for an online check and reports
        // Now as ValidUntil.
        var expired = Evaluate(Subscribed with { ExpiresAt = Now });
        Assert.Equal((false, EntitlementReason.Expired, true), (expired.Status.CanStartDictation, expired.Status.Reason, expired.NeedsOnlineCheck));
        Assert.Equal(Now, expired.Status.ValidUntil);
    }

    [Fact]
    public void AConfirmedKeyWorksOfflineForThirtyDaysWithSmallClockTolerance()
    {
        // Confirmed an hour ago, the key is Active.
        var active = Evaluate(Subscribed);
        Assert.Equal((true, EntitlementReason.Active, true), (active.Status.CanStartDictation, active.Status.Reason, active.Subscribed));

        // Two days since confirmation leaves 28 of the 30 offline days.
        var offline = Evaluate(Subscribed with { LastValidated = Now.AddDays(-2) });
        Assert.Equal((true, EntitlementReason.OfflineAllowance), (offline.Status.CanStartDictation, offline.Status.Reason));
        Assert.Equal(Now.AddDays(28), offline.Status.OfflineUntil);

        // A confirmation up to 10 minutes ahead of the clock is accepted. At 11 minutes ahead,
        // exactly 30 days old, or never confirmed, the key falls back to Expired and needs an
        // online check.
        Assert.True(Evaluate(Subscribed with { LastValidated = Now.AddMinutes(10) }).Status.CanStartDictation);
        foreach (var record in new[]
                 {
                     Subscribed with { LastValidated = Now.AddMinutes(11) },
                     Subscribed with { LastValidated = Now.AddDays(-30) },
                     Subscribed with { LastValidated = null, LastStatus = null },
                 })
        {
            var check = Evaluate(record);
            Assert.Equal((false, EntitlementReason.Expired, true, true),
                (check.Status.CanStartDictation, check.Status.Reason, check.Subscribed, check.NeedsOnlineCheck));
        }
    }

    [Fact]
    public void ApplyRefreshesTheConfirmationOnlyWhenGranted()
    {
        var expiry = Now.AddDays(30);
        // A refused check records its status and clears the expiry but leaves LastValidated and
        // the shown key as they were; the null! key from the check is not used.
        var refused = EntitlementPolicy.Apply(Subscribed with { DisplayKey = "KEY-****" }, new LicenseCheck("revoked", null, null!, "activation"), Now);
        Assert.Equal((Subscribed.LastValidated, "revoked", (DateTimeOffset?)null, "KEY-****"),
            (refused.LastValidated, refused.LastStatus, refused.ExpiresAt, refused.DisplayKey));

        // A granted check sets LastValidated to the check time and takes the expiry and the shown
        // key from the response.
        var granted = EntitlementPolicy.Apply(refused, new LicenseCheck(EntitlementPolicy.Granted, expiry, "KEY-1234", "activation"), Now.AddDays(1));
        Assert.Equal((Now.AddDays(1), EntitlementPolicy.Granted, expiry, "KEY-1234"),
            (granted.LastValidated, granted.LastStatus, granted.ExpiresAt, granted.DisplayKey));
    }

    /// <summary>
    /// Each row maps one response to the problem and the words its message must contain; the last
    /// row is valid JSON that still cannot be read as an activation.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, "{}", LicenseProblem.InvalidKey, "was not found")]
    [InlineData(HttpStatusCode.Forbidden, "{}", LicenseProblem.DeviceLimitReached, "2 computers")]
    [InlineData(HttpStatusCode.UnprocessableEntity, "{}", LicenseProblem.InvalidKey, "doesn't look like")]
    [InlineData(HttpStatusCode.InternalServerError, "{}", LicenseProblem.ServiceError, "had a problem")]
    [InlineData(HttpStatusCode.OK, "not json", LicenseProblem.ServiceError, "could not be read")]
    [InlineData(HttpStatusCode.OK, """{"id": "a1"}""", LicenseProblem.ServiceError, "could not be read")]
    public async Task TheLicenceClientNamesEachRefusal(HttpStatusCode status, string body, LicenseProblem problem, string words)
    {
        // Every request gets the row's status and body.
        var client = Client(_ => new HttpResponseMessage(status) { Content = new StringContent(body) });

        var error = await Assert.ThrowsAsync<LicenseException>(() => client.ActivateAsync("KEY", "PC", CancellationToken.None));

        Assert.Equal(problem, error.Problem);
        Assert.Contains(words, error.Message);
    }

    [Fact]
    public async Task AnUnreachableServiceIsOfflineAndAnAlreadyReleasedDeviceIsDone()
    {
        // An exception from the transport, rather than an HTTP status, becomes Offline.
        var unreachable = Client(_ => throw new HttpRequestException("refused"));
        var error = await Assert.ThrowsAsync<LicenseException>(() => unreachable.ValidateAsync("KEY", "a1", CancellationToken.None));
        Assert.Equal(LicenseProblem.Offline, error.Problem);

        string? path = null;
        // Records the path requested and answers 404.
        var released = Client(request =>
        {
            path = request.RequestUri!.AbsolutePath;
            return new HttpResponseMessage(HttpStatusCode.NotFound);
        });
        // Deactivating a device the service no longer knows returns without an exception.
        await released.DeactivateAsync("KEY", "a1", CancellationToken.None);
        Assert.Equal("/v1/customer-portal/license-keys/deactivate", path);
    }

    /// <summary>
    /// The handler answers in process, so the loopback base address is never connected to.
    /// </summary>
    private static PolarLicenseClient Client(Func<HttpRequestMessage, HttpResponseMessage> answer) =>
        new(new HttpClient(new Refusing(answer)) { BaseAddress = new Uri("http://127.0.0.1/") }, "organization");

    /// <summary>Answers every request with a refusal, never a grant, without any network.</summary>
    private sealed class Refusing(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(answer(request));
    }
}
