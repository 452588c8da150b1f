/*
 * Keeps one license record that is encrypted on disk, and derives the current entitlement from it
 * and the injected clock. The constructor loads the record, or creates one whose trial start comes
 * from the per-user registry marker, so a lost or corrupt file doesn't restart the trial.
 * Activation, refresh and removal each go through the license client when one is configured. Each
 * of them replaces the record through Save and then raises Changed. Save updates the marker before
 * writing the file and returns the record even if the write fails, so the in-memory state still
 * moves forward.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using CommercialDictation.Licensing;

namespace CommercialDictation.Windows;

/// <summary>Holds the connected subscription license: the Trial start date plus an optional Polar key.</summary>
public sealed class LicenseService
{
    private static readonly JsonSerializerOptions s_json = new(JsonSerializerDefaults.Web);
    private readonly string _path;
    private readonly Func<DateTimeOffset> _clock;
    private readonly PolarLicenseClient? _polar;
    private LicenseRecord _record;
    private readonly bool _useTrialMarker;

    public event Action? Changed;

    public LicenseService(string path, PolarLicenseClient? polar = null,
                          Func<DateTimeOffset>? clock = null, bool useTrialMarker = true)
    {
        _path = path;
        _useTrialMarker = useTrialMarker;
        _polar = polar;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        // A file that is missing or unreadable reads as null, so a fresh record is created and
        // saved at once. With the marker enabled, its trial start is the earlier of the stored
        // marker date and now.
        _record = Load() ?? Save(new LicenseRecord(
            useTrialMarker ? TrialMarker.Earliest(_clock()) : _clock(),
            null, null, null, null, null, null));
    }

    public static LicenseService CreateDefault()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                     "CommercialDictation.Product");
        // The client exists only when an organization id is configured. Without one, Connected is
        // false and every server call below is skipped or refused.
        PolarLicenseClient? polar = ProductInfo.PolarOrganizationId is { } org
            ? new PolarLicenseClient(new HttpClient { Timeout = TimeSpan.FromSeconds(20) }, org, false) : null;
        return new LicenseService(Path.Combine(folder, "license.dat"), polar);
    }

    public bool Connected => _polar is not null;

    public LicenseRecord Record => _record;
    /// <summary>
    /// This is re-evaluated on every access against the clock, so a trial or grant can expire
    /// without the record changing.
    /// </summary>
    public LicenseView View => EntitlementPolicy.Evaluate(_record, _clock());
    public bool CanStartDictation => View.Status.CanStartDictation;

    /// <summary>Activates the license key on this computer.</summary>
    public async Task<string> ActivateAsync(string key, CancellationToken cancellationToken = default)
    {
        if (_polar is null)
            throw new LicenseException(LicenseProblem.Offline,
                "Subscriptions are not connected in this development build yet.");
        if (string.IsNullOrWhiteSpace(key))
            throw new LicenseException(LicenseProblem.InvalidKey,
                "Paste your license key from your Polar purchase page (Access purchase in your receipt email).");

        // The key is trimmed both here and when stored. If the client throws, the exception
        // propagates and nothing is saved.
        LicenseCheck check = await _polar.ActivateAsync(key.Trim(), DeviceLabel(), cancellationToken).ConfigureAwait(true);
        // The key and activation id are stored first, and the check result is applied on top,
        // stamped with the current time.
        _record = Save(EntitlementPolicy.Apply(_record with { Key = key.Trim(), ActivationId = check.ActivationId },
                                               check, _clock()));
        Changed?.Invoke();
        // A record is saved even for a status other than "granted"; only the returned message
        // differs.
        return check.Status == "granted"
            ? "License activated on this computer. Thank you for subscribing!"
            : "This license is not active. Check your subscription in your Polar account.";
    }

    /// <summary>Re-checks against the Polar API when the last check is a day old.</summary>
    public async Task RefreshAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        if (_polar is null || _record.Key is null) return;
        // The network is skipped only for a recent grant. Validated 10 hours ago as "granted"
        // means return now; 30 hours ago, or any other status, means check again.
        if (!force && _record.LastValidated is { } last && _clock() - last < TimeSpan.FromHours(24)
            && _record.LastStatus == "granted")
            return;
        // Offline and service errors return without saving or raising Changed, so the last saved
        // state stands. Any other license problem propagates to the caller.
        try
        {
            LicenseCheck check = await _polar.ValidateAsync(_record.Key, _record.ActivationId, cancellationToken)
                                              .ConfigureAwait(true);
            _record = Save(EntitlementPolicy.Apply(_record, check, _clock()));
        }
        catch (LicenseException ex) when (ex.Problem is LicenseProblem.Offline or LicenseProblem.ServiceError)
        {
            // Keeps the saved grant; retry next launch.
            return;
        }
        catch (LicenseException ex) when (ex.Problem == LicenseProblem.InvalidKey)
        {
            // The key was removed from Polar server-side.
            _record = Save(_record with { LastStatus = "removed", ActivationId = null });
        }
        Changed?.Invoke();
    }

    /// <summary>Releases this computer's activation and forgets the key.</summary>
    public async Task<string> RemoveFromThisComputerAsync(CancellationToken cancellationToken = default)
    {
        string message = "This computer no longer uses your license.";
        // The server is asked to release the activation only when there is a client, a key and an
        // activation id. A failure there changes only the message.
        if (_polar is not null && _record.Key is { } key && _record.ActivationId is { } id)
        {
            try { await _polar.DeactivateAsync(key, id, cancellationToken).ConfigureAwait(true); }
            catch (LicenseException) { message = "Removed here. Marks Dictation could not reach Polar, so also remove this computer in your Polar account."; }
        }
        // Only the trial start is kept, so removing a key never grants a new trial.
        _record = Save(new LicenseRecord(_record.TrialStarted, null, null, null, null, null, null));
        Changed?.Invoke();
        return message;
    }

    private static string DeviceLabel() => Environment.MachineName + " (Windows)";

    private LicenseRecord? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            byte[] bytes = UserDataProtection.Unprotect(File.ReadAllBytes(_path));
            // Deserializing the JSON literal null also yields null, which the constructor treats
            // like a missing file.
            return JsonSerializer.Deserialize<LicenseRecord>(bytes, s_json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                                      or CryptographicException or ArgumentException)
        {
            ErrorLog.Write(ex, "license");
            return null;
        }
    }

    private LicenseRecord Save(LicenseRecord record)
    {
        // The marker is written before the file, so the trial start survives even when the file
        // write fails.
        if (_useTrialMarker)
            TrialMarker.Remember(record.TrialStarted);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            byte[] plain = JsonSerializer.SerializeToUtf8Bytes(record, s_json);
            // Writing to a temporary file and then moving it over the target means a crash
            // mid-write leaves the old file whole.
            var temp = _path + ".tmp";
            File.WriteAllBytes(temp, UserDataProtection.Protect(plain));
            File.Move(temp, _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Write failures are only logged. The caller still gets the record and keeps it in
            // memory.
            ErrorLog.Write(ex, "license");
        }
        return record;
    }
}

/// <summary>A small per-user marker so reinstalling can't quietly restart the Trial.</summary>
internal static class TrialMarker
{
    private const string KeyPath = @"Software\Marks\Licensing";
    private const string ValueName = "TrialStarted";

    /// <summary>
    /// Returns the stored start only when it parses and is strictly earlier than now. A missing,
    /// malformed or future value, or a registry access error, yields now.
    /// </summary>
    public static DateTimeOffset Earliest(DateTimeOffset now)
    {
        try
        {
            using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath);
            if (key?.GetValue(ValueName) is string text
                && DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset started)
                && started < now)
                return started;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        return now;
    }

    public static void Remember(DateTimeOffset started)
    {
        try
        {
            using Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath);
            // Keeps an existing earlier or equal date, so the marker only ever moves backwards in
            // time.
            if (key.GetValue(ValueName) is string text
                && DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                       System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset earlier)
                && earlier <= started)
                return; // never overwrite with a later date
            // The round-trip "O" format keeps the offset and full precision, so the parse above
            // reads back the same instant.
            key.SetValue(ValueName, started.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
    }
}
