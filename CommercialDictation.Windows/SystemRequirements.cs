namespace CommercialDictation.Windows;

/// <summary>What local dictation needs from this computer: 64-bit Windows 10 or later.</summary>
public static class SystemRequirements
{
    /// <summary>A sentence naming what is missing, or null when nothing is.</summary>
    public static string? Problem()
    {
        if (!Environment.Is64BitOperatingSystem)
        {
            return "This computer runs 32-bit Windows, and local dictation needs 64-bit Windows 10 or later.";
        }

        return OperatingSystem.IsWindowsVersionAtLeast(10)
            ? null
            : "This computer runs a Windows version older than Windows 10, and local dictation needs 64-bit Windows 10 or later.";
    }
}
