/*
 * Runs a five-step first-run introduction and hands the chosen mouse button, button mode and
 * microphone back to the caller through its properties. Each step is a scroll page, and a row of
 * dots marks the current one; Next, Back and Skip move between steps through ShowPage. The third
 * page (index 2) holds a microphone test that opens its own capture. The test is stopped when that
 * page is left, when the microphone changes and when the window closes. Finished is set only by
 * pressing Next on the last page.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using CommercialDictation.Domain;
using Shape = System.Windows.Shapes.Shape;

namespace CommercialDictation.Windows;

/// <summary>
/// Introduces the app on first run: what it does, how it charges, where a
/// dictation begins, and whether the microphone works.
/// </summary>
public partial class WelcomeWindow : Window
{
    /// <summary>
    /// Holds the selected device's id. It starts as the id passed in and follows each later
    /// selection of a device.
    /// </summary>
    public string? Microphone { get; private set; }

    /// <summary>
    /// Max turns an empty selection (index -1) into 0, the first enum value. This relies on the
    /// list items being in enum order.
    /// </summary>
    public MouseTrigger MouseButton => (MouseTrigger)Math.Max(0, MouseChoice.SelectedIndex);

    public ButtonMode ButtonMode => (ButtonMode)Math.Max(0, ModeChoice.SelectedIndex);

    /// <summary>
    /// Stays false when the window is closed by Skip or any other way.
    /// </summary>
    public bool Finished { get; private set; }

    public WelcomeWindow(Preferences options, IReadOnlyList<AudioDevice> microphones, string? microphone)
    {
        InitializeComponent();
        WindowChrome.Attach(this);
        // The order of this array is the order of the steps. The dots and the page count in the
        // announced step name both come from its length.
        _pages = [Page1, Page2, Page3, Page4, Page5];
        Title = "Welcome to Corvel Dictation";
        WelcomeHeadline.Text = "Welcome to Corvel Dictation";
        ExampleShortcut.Text = $"Click where you want to type, press {options.Shortcut}, speak, and press it again. The text appears there.";
        ShortcutDisplay.Text = options.Shortcut;
        TryItText.Text = $"Choose Start dictating, click into any app such as Word or an email, and use {options.Shortcut}. Say a sentence, and your words appear where you clicked.";

        // The enum value is used as the list index, the reverse of the mapping in MouseButton and
        // ButtonMode.
        MouseChoice.SelectedIndex = (int)options.MouseButton;
        ModeChoice.SelectedIndex = (int)options.ButtonMode;

        Microphone = microphone;
        MicrophoneChoice.ItemsSource = microphones;
        // FindIndex gives -1 when the id is null or not in the list, and the first device is then
        // selected.
        var index = microphones.ToList().FindIndex(d => d.Id == microphone);
        MicrophoneChoice.SelectedIndex = index >= 0 ? index : 0;
        if (microphones.Count == 0)
        {
            TestButton.IsEnabled = false;
            MicStatus.Text = "No microphone was found. You can connect one later and choose it in Settings.";
        }

        BuildPlan();
        // One dot per page. ShowPage casts Dots.Children[i] to a Shape, so the dots must exist
        // before the first ShowPage call.
        for (var i = 0; i < _pages.Length; i++)
        {
            Dots.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 7,
                Height = 7,
                Margin = new Thickness(4, 0, 4, 0),
            });
        }
        // _page is still -1 here, so the stop-test check in ShowPage is skipped.
        ShowPage(0);

        // Ensures a running test's capture is stopped and disposed when the window closes.
        Closed += async (_, _) => await StopTestAsync();
    }

    /// <summary>
    /// Fills the plan page from ProductInfo. The trial text and the device-limit line appear only
    /// when their values are present.
    /// </summary>
    private void BuildPlan()
    {
        PriceText.Text = ProductInfo.PriceSummary;
        // With no TrialDays, the trial text is left empty.
        TrialText.Text = ProductInfo.TrialDays is { } days
            ? $"Your {days}-day free trial starts today. No card needed; subscribe whenever you're ready."
            : "";

        var items = new List<string>
        {
            "Unlimited dictation, processed privately on this computer",
            "Regular updates, accuracy improvements and new speech models",
            "Ongoing maintenance so it keeps working with new versions of Windows",
            "Email support",
        };
        if (ProductInfo.DevicesPerSubscription is { } devices)
        {
            items.Add($"Use on up to {devices} computers");
        }

        items.Add("Works offline for up to 30 days at a time");

        foreach (var item in items)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var tick = new TextBlock
            {
                Text = "\uE73E", // Segoe check mark.
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 13,
                Margin = new Thickness(2, 3, 12, 0),
                VerticalAlignment = VerticalAlignment.Top,
            };
            // A resource reference rather than a fixed brush, so the tick follows later changes to
            // the Ink resource.
            tick.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            row.Children.Add(tick);
            row.Children.Add(new TextBlock { Text = item, TextWrapping = TextWrapping.Wrap });
            Included.Children.Add(row);
        }

        DevelopmentNote.Visibility = Visibility.Collapsed;
    }

    private readonly ScrollViewer[] _pages;
    /// <summary>
    /// -1 means no page has been shown yet.
    /// </summary>
    private int _page = -1;

    /// <summary>
    /// Leaving the test page stops the test before _page changes. Entering it checks whether the
    /// microphone is blocked, so the reason appears before Test is pressed.
    /// </summary>
    private async void ShowPage(int page)
    {
        if (_page == 2 && page != 2)
        {
            await StopTestAsync();
        }

        _page = page;
        if (page == 2)
        {
            ShowIfBlocked();
        }

        for (var i = 0; i < _pages.Length; i++)
        {
            _pages[i].Visibility = i == page ? Visibility.Visible : Visibility.Collapsed;
            ((Shape)Dots.Children[i]).SetResourceReference(
                Shape.FillProperty,
                i == page ? "Ink" : "Rule");
        }

        // Name and announce the current step: the dots alone say nothing to
        // a screen reader, and this page never gains keyboard focus itself.
        var heading = _pages[page].Content is StackPanel panel
            ? panel.Children.OfType<TextBlock>().First().Text
            : "Welcome";
        // For example, page 2 is announced as "Step 3 of 5:" followed by the first text block on
        // that page.
        AutomationProperties.SetName(Dots, $"Step {page + 1} of {_pages.Length}: {heading}");
        (UIElementAutomationPeer.FromElement(Dots)
            ?? UIElementAutomationPeer.CreatePeerForElement(Dots))?
            .RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);

        // Hidden rather than Collapsed, so the other buttons keep their places.
        BackButton.Visibility = page == 0 ? Visibility.Hidden : Visibility.Visible;
        SkipButton.Visibility = page == _pages.Length - 1 ? Visibility.Hidden : Visibility.Visible;
        NextButton.Content = page == _pages.Length - 1 ? "Start dictating" : page == 0 ? "Get started" : "Next";
        _pages[page].ScrollToTop();
    }

    private void Next(object? sender, RoutedEventArgs e)
    {
        if (_page < _pages.Length - 1)
        {
            ShowPage(_page + 1);
            return;
        }

        // Reached only on the last page, where the button reads Start dictating.
        Finished = true;
        Close();
    }

    private void Back(object? sender, RoutedEventArgs e)
    {
        if (_page > 0)
        {
            ShowPage(_page - 1);
        }
    }

    private void Skip(object? sender, RoutedEventArgs e) => Close();

    private void OpenDocument(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string file } button)
        {
            return;
        }

        // When no entry matches, the default element has a null Title and "Legal" is used.
        var title = LegalDocumentWindow.Documents.FirstOrDefault(d => d.File == file).Title ?? "Legal";
        new LegalDocumentWindow(title, file) { Owner = this }.ShowDialog();
    }

    private async void MicrophoneChanged(object sender, SelectionChangedEventArgs e)
    {
        if (MicrophoneChoice.SelectedItem is not AudioDevice device)
        {
            return;
        }

        Microphone = device.Id;
        // The test is restarted on the new device only if it was already running.
        if (_test is not null)
        {
            await StopTestAsync();
            await StartTestAsync();
        }
    }

    private async void ToggleTest(object? sender, RoutedEventArgs e)
    {
        if (_test is null)
        {
            await StartTestAsync();
        }
        else
        {
            await StopTestAsync();
        }
    }

    private void OpenMicrophoneSettings(object? sender, RoutedEventArgs e) => MicrophonePrivacy.OpenSettings();

    /// <summary>
    /// Windows can silently turn the microphone off for one or every app.
    /// Explain which switch is off and offer the Settings page for it,
    /// instead of opening a device and returning silence.
    /// </summary>
    private bool ShowIfBlocked()
    {
        // Gives a reason text, or null when capture is allowed.
        var blocked = MicrophonePrivacy.BlockedReason();
        PrivacyButton.Visibility = blocked is null ? Visibility.Collapsed : Visibility.Visible;
        if (blocked is not null)
        {
            MicStatus.Text = $"{blocked} Allow it, then press Test again.";
        }

        return blocked is not null;
    }

    // The microphone test's own capture, open only while the test runs.
    private WaveInCapture? _test;
    private CancellationTokenSource? _drain;
    private bool _heard;
    /// <summary>
    /// A peak above 0.05 counts as hearing the user. Shown through the square root, that is about
    /// 22% of the bar.
    /// </summary>
    private const double HeardThreshold = 0.05;

    private async Task StartTestAsync()
    {
        // Each start must hear speech again before the ready message appears.
        _heard = false;
        if (ShowIfBlocked())
        {
            return;
        }

        var capture = new WaveInCapture();
        try
        {
            await capture.StartAsync(Microphone, 16_000, CancellationToken.None);
        }
        catch (Exception)
        {
            // The failed capture is disposed here because it was never stored in _test.
            await capture.DisposeAsync();
            MicStatus.Text = "This microphone could not be opened. Check that it is connected, or choose another.";
            return;
        }

        // Another start that finished while this one awaited keeps the test, and this capture is
        // closed rather than left open unowned.
        if (_test is not null)
        {
            await capture.DisposeAsync();
            return;
        }

        _test = capture;
        // Level updates are passed to the Dispatcher before they touch the bar and the status
        // text.
        capture.LevelChanged += level => Dispatcher.BeginInvoke(() => ShowLevel(level));

        // A new token source is made for each run. StopTestAsync cancels it to end the reading
        // loop below.
        _drain = new CancellationTokenSource();
        var token = _drain.Token;
        // Reads until cancellation. Stopping the capture ends the read with
        // an exception, and none may leave here: nothing awaits this task.
        _ = Task.Run(async () =>
        {
            try
            {
                await foreach (var frame in capture.ReadFramesAsync(token))
                {
                    // Frames are discarded. The test uses only the level events.
                    _ = frame;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        });

        TestButton.Content = "Stop test";
        MicStatus.Text = "Listening… say a few words.";
    }

    private void ShowLevel(AudioLevel level)
    {
        // Ignores level updates still queued after the test has stopped.
        if (_test is null)
        {
            return;
        }

        // Square root so normal speech fills the bar rather than sitting at
        // its left edge, where a meter is useless.
        var track = (FrameworkElement)LevelBar.Parent;
        // For example, a peak of 0.25 gives 0.5, half the track width. The clamp limits peaks
        // above 1 to the full width.
        LevelBar.Width = Math.Clamp(Math.Sqrt(level.Peak), 0, 1) * track.ActualWidth;

        // The ready message is set only once per run.
        if (!_heard && level.Peak > HeardThreshold)
        {
            _heard = true;
            MicStatus.Text = "We can hear you. ✓  Your microphone is ready.";
        }
    }

    private async Task StopTestAsync()
    {
        var capture = _test;
        if (capture is null)
        {
            return;
        }

        // _test is cleared before any await, so a repeated stop returns early and queued level
        // updates are ignored.
        _test = null;
        _drain?.Cancel();
        try
        {
            // Stop failures are ignored so that disposal and the UI reset still run.
            await capture.StopAsync(CancellationToken.None);
        }
        catch (Exception)
        {
        }

        await capture.DisposeAsync();

        LevelBar.Width = 0;
        TestButton.Content = "Test";
        // If speech was heard, the ready message is left in place.
        if (!_heard)
        {
            MicStatus.Text = "Nothing was heard. Check that the microphone is not muted, or choose another.";
        }
    }
}
