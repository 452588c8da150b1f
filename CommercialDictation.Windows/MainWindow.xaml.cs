using System.Windows;
using CommercialDictation.Domain;
using CommercialDictation.Licensing;

namespace CommercialDictation.Windows;

/// <summary>
/// The program's window: one button to dictate, the text to review and edit, the licence, and
/// updates. It welcomes a first run and keeps the saved profile.
/// </summary>
public partial class MainWindow : Window
{
    private readonly LocalProfileStore _profiles;
    private readonly DictationHost _host;
    private readonly LicenseService _license;
    private long _shownRevision = -1;
    // Set while the text box is filled from the session, so only the person's typing counts as an edit.
    private bool _showing;

    public MainWindow(LocalProfileStore profiles, DictationHost host, LicenseService license)
    {
        InitializeComponent();
        WindowChrome.Attach(this);
        _profiles = profiles;
        _host = host;
        _license = license;
        // Without a saved profile the host keeps its defaults.
        if (profiles.Load() is { } saved)
        {
            host.Profile = saved;
        }

        VersionItem.Header = "Version " + AppUpdates.CurrentVersion;
        // Snapshots come from any thread; the interface follows them on its own.
        host.Session.Changed += snapshot => Dispatcher.BeginInvoke(() => ShowSnapshot(snapshot));
        license.Changed += ShowLicense;
        ShowLicense();
        Loaded += Opened;
    }

    public bool ShouldStartMinimized => _host.Profile.Preferences.StartMinimized;

    /// <summary>Brings the window forward when the program is launched a second time.</summary>
    public void ShowFromLaunch()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
    }

    private async void Opened(object sender, RoutedEventArgs e)
    {
        if (!_host.Profile.Preferences.OnboardingCompleted)
        {
            Welcome();
        }

        await RunLicenseAsync(async () =>
        {
            await _license.RefreshAsync();
            return "";
        });
        await _host.PrepareAsync();
    }

    private void Welcome()
    {
        var welcome = new WelcomeWindow(_host.Profile.Preferences, _host.Microphones, _host.Profile.Microphone) { Owner = this };
        welcome.ShowDialog();
        // Skipping leaves the profile as it was, so the welcome comes again next time.
        if (!welcome.Finished)
        {
            return;
        }

        var preferences = _host.Profile.Preferences with
        {
            MouseButton = welcome.MouseButton,
            ButtonMode = welcome.ButtonMode,
            OnboardingCompleted = true,
        };
        _host.Profile = _host.Profile with { Preferences = preferences, Microphone = welcome.Microphone };
        _profiles.Save(_host.Profile);
    }

    private async void ToggleRecording(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_host.Session.Snapshot.State == DictationState.Recording)
            {
                await _host.Session.StopAsync();
            }
            else
            {
                await _host.StartAsync();
            }
        }
        catch (ArgumentException error)
        {
            StatusText.Text = error.Message;
        }
    }

    private void ShowSnapshot(DictationSnapshot snapshot)
    {
        // A snapshot that arrives after a newer one is already out of date.
        if (snapshot.Revision <= _shownRevision)
        {
            return;
        }

        _shownRevision = snapshot.Revision;
        var recording = snapshot.State == DictationState.Recording;
        StatusText.Text = Describe(snapshot);
        RecordButton.Content = recording ? "Stop" : "Start";
        RecordButton.IsEnabled = snapshot.State is DictationState.Ready or DictationState.Recording
            or DictationState.Review or DictationState.Faulted;
        Transcript.IsReadOnly = recording;
        if (recording)
        {
            Meter.Push(snapshot.Level.Peak);
        }
        else
        {
            Meter.Clear();
        }

        _showing = true;
        Transcript.Text = recording ? snapshot.PartialText : _host.Review.Text;
        _showing = false;
        if (snapshot.Fault == SessionFault.ReviewChanged && _host.Session.PendingTranscript is not null)
        {
            AskAboutPending();
        }
    }

    private string Describe(DictationSnapshot snapshot) => snapshot.Fault switch
    {
        SessionFault.Unavailable => "The speech model is not installed. Put it in the models folder beside the program.",
        SessionFault.AccessDenied => _license.View.Summary,
        SessionFault.CaptureFailed => "The microphone could not be used. Check that it is connected, or choose another.",
        SessionFault.RecognitionFailed => "The speech could not be turned into text. Try again.",
        SessionFault.ReviewChanged => "A recording finished after you edited the text.",
        SessionFault.Cancelled => "Cancelled.",
        _ => snapshot.State switch
        {
            DictationState.Loading => "Loading the speech model…",
            DictationState.Ready => "Ready. Press Start and speak.",
            DictationState.Starting => "Starting the microphone…",
            DictationState.Recording => "Listening… press Stop when you are done.",
            DictationState.Stopping or DictationState.Processing => "Writing down what you said…",
            DictationState.Review => "Done. Edit the text here if you like.",
            DictationState.Faulted => "Something went wrong. Try again.",
            _ => "Dictation is off.",
        },
    };

    private void AskAboutPending()
    {
        var answer = MessageBox.Show(this,
            "A recording finished after you edited the text. Add it to the end of your text?",
            "Marks Dictation", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Yes)
        {
            _host.Session.ApplyPending(append: true);
        }
        else
        {
            _host.Session.DiscardPending();
        }
    }

    private void TranscriptEdited(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!_showing && !Transcript.IsReadOnly)
        {
            _host.Review.Edit(Transcript.Text);
        }
    }

    private void ShowLicense() => LicenseSummary.Text = _license.View.Summary;

    private async void EnterKey(object sender, RoutedEventArgs e) =>
        await RunLicenseAsync(() => _license.ActivateAsync(KeyBox.Text));

    private async void RemoveComputer(object sender, RoutedEventArgs e) =>
        await RunLicenseAsync(() => _license.RemoveFromThisComputerAsync());

    private async Task RunLicenseAsync(Func<Task<string>> action)
    {
        try
        {
            LicenseMessage.Text = await action();
        }
        catch (LicenseException error)
        {
            LicenseMessage.Text = error.Message;
        }
    }

    private async void CheckForUpdates(object sender, RoutedEventArgs e)
    {
        var (message, ready) = await AppUpdates.CheckAndDownloadAsync();
        RestartItem.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;
        MessageBox.Show(this, message, "Marks Dictation");
    }

    private void RestartToUpdate(object sender, RoutedEventArgs e) => AppUpdates.RestartToUpdate();
}
