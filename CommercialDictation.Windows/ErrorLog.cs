namespace CommercialDictation.Windows;

/// <summary>
/// Appends faults to a log file in the app's own folder, so problems seen by people using the app
/// can be read back. Writing the log never throws.
/// </summary>
public static class ErrorLog
{
    private static readonly object Gate = new();

    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CommercialDictation.Product", "errors.log");

    public static void Write(Exception error, string area)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath,
                    $"{DateTimeOffset.Now:O} [{area}] {error.GetType().FullName}: {error.Message}{Environment.NewLine}{error.StackTrace}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        catch (Exception)
        {
            // A log that cannot be written is given up; the fault itself is already handled.
        }
    }
}
