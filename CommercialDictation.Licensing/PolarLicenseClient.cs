/*
 * Sends license-key requests as JSON POSTs to the license service and turns the replies into
 * LicenseCheck values or LicenseException failures. Each public method builds an anonymous body
 * and passes it to SendAsync, which turns transport failures and timeouts into Offline problems.
 * It then hands the response to Read, which maps HTTP status codes to problems and deserializes
 * the JSON body. Activation returns the activation id that validation and release take as input
 * later.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CommercialDictation.Licensing;

/// <summary>
/// The customer-portal license-key endpoints: activate a purchased key against this device,
/// validate a device's activation, and release it when the device is removed.
/// The endpoints are public — no credentials ship in the app. Validation and release
/// carry the device's activation id.
/// </summary>
public sealed class PolarLicenseClient
{
    public static readonly Uri Production = new("https://api.polar.sh/");
    public static readonly Uri Sandbox = new("https://sandbox-api.polar.sh/");

    /// <summary>
    /// Web defaults use camelCase names and match names case-insensitively, so the snake_case reply
    /// fields need the JsonPropertyName attributes on the records below.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _organizationId;
    private readonly bool _sandbox;

    public PolarLicenseClient(HttpClient http, string organizationId, bool sandbox = false)
    {
        _http = http;
        _organizationId = organizationId;
        _sandbox = sandbox;
    }

    /// <summary>
    /// A BaseAddress set on the injected HttpClient takes precedence over the sandbox flag;
    /// otherwise the flag chooses between the two fixed hosts.
    /// </summary>
    private Uri Base => _http.BaseAddress ?? (_sandbox ? Sandbox : Production);

    public async Task<LicenseCheck> ActivateAsync(string key,
        string label,
        CancellationToken cancellationToken)
    {
        // The key is trimmed so that whitespace picked up when it is pasted is not sent.
        using var response = await SendAsync("v1/customer-portal/license-keys/activate", new
        {
            key = key.Trim(),
            organization_id = _organizationId,
            label,
        }, cancellationToken).ConfigureAwait(false);
        var reply = await Read<ActivationResponse>(response,
            cancellationToken).ConfigureAwait(false);
        // A successful reply without a license_key object is reported as an unreadable reply, not
        // as an invalid key.
        var license = reply.LicenseKey ?? throw new LicenseException(
            LicenseProblem.ServiceError, "Polar's reply could not be read.");
        // A missing status becomes "unknown"; the activation id comes from the reply's top-level
        // id.
        return new(license.Status ?? "unknown", license.ExpiresAt, license.DisplayKey, reply.Id);
    }

    public async Task<LicenseCheck> ValidateAsync(string key,
        string activationId,
        CancellationToken cancellationToken)
    {
        using var response = await SendAsync("v1/customer-portal/license-keys/validate", new
        {
            key,
            organization_id = _organizationId,
            activation_id = activationId,
        }, cancellationToken).ConfigureAwait(false);
        var license = await Read<LicenseKeyResponse>(response,
            cancellationToken).ConfigureAwait(false);
        // When the reply has no activation object, the id passed in is returned instead, so the
        // result always carries an id.
        return new(license.Status ?? "unknown", license.ExpiresAt, license.DisplayKey,
            license.Activation?.Id ?? activationId);
    }

    public async Task DeactivateAsync(string key,
        string activationId,
        CancellationToken cancellationToken)
    {
        using var response = await SendAsync("v1/customer-portal/license-keys/deactivate", new
        {
            key,
            organization_id = _organizationId,
            activation_id = activationId,
        }, cancellationToken).ConfigureAwait(false);
        // A 204 means the activation was released. A 404 also returns quietly, so an activation
        // the service cannot find does not raise InvalidKey here.
        if (response.StatusCode == HttpStatusCode.NoContent
            || response.StatusCode == HttpStatusCode.NotFound)
            return;
        // Any other status goes through Read only for its error mapping; the parsed body is
        // discarded.
        await Read<JsonElement>(response, cancellationToken).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendAsync(string path,
        object body,
        CancellationToken cancellationToken)
    {
        // HttpRequestException, for example when there is no connection, becomes Offline. A
        // TaskCanceledException becomes Offline only while the caller's token is not cancelled,
        // which covers the client timeout. A cancellation the caller requested propagates
        // unchanged.
        try
        {
            return await _http.PostAsJsonAsync(new Uri(Base, path), body, Json, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            throw new LicenseException(LicenseProblem.Offline,
                "Marks Dictation could not reach the license service. Check your internet connection.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new LicenseException(LicenseProblem.Offline,
                "The license service did not answer in time. Try again in a moment.");
        }
    }

    private static async Task<T> Read<T>(HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        using (response)
        {
            // 404, 403 and 422 are checked before the generic success test and get specific
            // problems. Any other non-success status, such as 500, becomes ServiceError.
            switch (response.StatusCode)
            {
                case HttpStatusCode.NotFound:
                    throw new LicenseException(LicenseProblem.InvalidKey,
                        "That license key was not found. Copy it in full from your Polar purchase page (Access purchase in your receipt email).");
                case HttpStatusCode.Forbidden:
                    throw new LicenseException(LicenseProblem.DeviceLimitReached,
                        "This license is already used on 2 computers. Remove one in your Polar account, or choose Remove this computer on the other PC.");
                case HttpStatusCode.UnprocessableEntity:
                    throw new LicenseException(LicenseProblem.InvalidKey,
                        "That doesn't look like a license key. Check that it was copied in full.");
            }
            if (!response.IsSuccessStatusCode)
                throw new LicenseException(LicenseProblem.ServiceError,
                    "The license service had a problem. Try again later.");
            try
            {
                // A JSON null body deserializes to null and is rethrown as JsonException, so it
                // ends in the same ServiceError as malformed JSON.
                return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
                           .ConfigureAwait(false)
                       ?? throw new JsonException();
            }
            catch (JsonException)
            {
                throw new LicenseException(LicenseProblem.ServiceError,
                    "Polar's reply could not be read.");
            }
        }
    }

    /// <summary>
    /// Only fields the methods above read are declared; System.Text.Json skips any other properties
    /// in the reply.
    /// </summary>
    private sealed record ActivationResponse(
        string Id,
        [property: JsonPropertyName("license_key")] LicenseKeyResponse? LicenseKey);

    private sealed record LicenseKeyResponse(
        string? Status,
        [property: JsonPropertyName("expires_at")]
        DateTimeOffset? ExpiresAt,
        [property: JsonPropertyName("display_key")]
        string? DisplayKey,
        ActivationInfo? Activation);

    private sealed record ActivationInfo(string Id);
}
