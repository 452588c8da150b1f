using System.Diagnostics;
using Microsoft.Win32;

namespace CommercialDictation.Windows;

/// <summary>
/// Windows' microphone privacy switches, read from the consent store: one for all apps and one for
/// desktop apps.
/// </summary>
public static class MicrophonePrivacy
{
    private const string ConsentStore = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";

    /// <summary>A sentence naming the switch that turns the microphone off, or null.</summary>
    public static string? BlockedReason()
    {
        if (Denied(ConsentStore))
        {
            return "Windows privacy settings turn the microphone off for all apps.";
        }

        return Denied(ConsentStore + @"\NonPackaged")
            ? "Windows privacy settings turn the microphone off for desktop apps."
            : null;
    }

    public static void OpenSettings() =>
        Process.Start(new ProcessStartInfo("ms-settings:privacy-microphone") { UseShellExecute = true });

    private static bool Denied(string path)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(path);
            return string.Equals(key?.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // A store that can't be read blocks nothing that we can name.
            return false;
        }
    }
}
