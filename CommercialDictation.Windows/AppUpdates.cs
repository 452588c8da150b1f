using Velopack;

namespace CommercialDictation.Windows;

/// <summary>
/// Automatic updates through the update feed. The check never replaces a running copy: a new
/// version is downloaded in the background, and restarting to update is what applies it. A copy
/// running outside an installation simply has no update status.
/// </summary>
public static class AppUpdates
{
    private static UpdateManager? _manager;
    /// <summary>
    /// Holds the downloaded release until restart, so later checks report it without downloading
    /// again.
    /// </summary>
    private static VelopackAsset? _ready;

    /// <summary>Whether this build was set up for automatic updates at all.</summary>
    public static bool Configured => ProductInfo.UpdateFeedUrl is not null;

    /// <summary>Whether this running copy was installed rather than launched from a build folder.</summary>
    public static bool Installed
    {
        get
        {
            try
            {
                // Any failure while asking is treated as not installed.
                return Manager()?.IsInstalled == true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>The installed version, for showing in the menu.</summary>
    public static string CurrentVersion => typeof(AppUpdates).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Checks for a newer version and downloads it. The message describes what happened for the menu.
    /// </summary>
    /// <param name="progress">Download progress, 0 to 100.</param>
    public static async Task<(string Message, bool Ready)> CheckAndDownloadAsync(Action<int>? progress = null)
    {
        if (!Configured)
        {
            return ("Automatic updates are not set up in this development build.", false);
        }
        if (!Installed)
        {
            return ("Updates work in the installed app, not in a development run.", false);
        }
        // A download already finished in this session is reported without contacting the feed
        // again.
        if (_ready is not null)
        {
            return ($"Version {_ready.Version} is ready. Restart to finish updating.", true);
        }
        try
        {
            // Not null here, because Configured already confirmed a feed exists.
            var manager = Manager()!;
            // Continuations resume on the caller's context, so the caller can update its interface
            // directly.
            var update = await manager.CheckForUpdatesAsync().ConfigureAwait(true);
            if (update is null)
            {
                return ("You have the latest version (" + CurrentVersion + ").", false);
            }
            await manager.DownloadUpdatesAsync(update, progress).ConfigureAwait(true);
            // This is set only after the download completes, so a failed attempt leaves nothing
            // ready and the next check retries.
            _ready = update.TargetFullRelease;
            return ($"Version {_ready.Version} is ready. Restart to finish updating.", true);
        }
        catch (Exception exception)
        {
            ErrorLog.Write(exception, "update");
            return ("Could not check for updates. Check your internet connection and try again later.", false);
        }
    }

    /// <summary>Applies a downloaded update and restarts into it. Does nothing when nothing is ready.</summary>
    public static void RestartToUpdate()
    {
        if (_ready is null)
        {
            return;
        }
        Manager()?.ApplyUpdatesAndRestart(_ready);
    }

    private static UpdateManager? Manager()
    {
        var feed = ProductInfo.UpdateFeedUrl;
        // One manager is created on first use and reused. Without a feed there is none.
        return feed is null ? null : _manager ??= new UpdateManager(feed);
    }
}
