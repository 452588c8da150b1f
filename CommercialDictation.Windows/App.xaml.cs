using System.Runtime;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using CommercialDictation.Speech;
using Velopack;

namespace CommercialDictation.Windows;

/// <summary>
/// Application entry point. Owns startup, single-instance protection, and background lifecycle.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Maximum time to wait for native resources to release during exit.
    /// </summary>
    private static readonly TimeSpan GracefulStopLimit = TimeSpan.FromSeconds(10);
    private Mutex? _instance;
    private bool _ownsInstance;
    private DictationHost? _dictation;
    private EventWaitHandle? _showRequests;
    private const string ShowEventName = "Local\\CommercialDictation.Product.Show";

    protected override void OnStartup(StartupEventArgs e)
    {
        // An installed copy is started by the updater with its own arguments first; this answers
        // them, and exits when that is all the start was for.
        VelopackApp.Build().Run();
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            ErrorLog.Write(args.Exception, "interface");
            // Marking the exception handled keeps the application running after an interface
            // fault, so the warning appears instead of the process ending.
            args.Handled = true;
            MessageBox.Show(
                "Something went wrong, but your text has been kept. If this keeps happening, please contact support.",
                "Marks Dictation",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        };
        // Faults on other threads can only be logged here; the process still terminates
        // afterwards.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception)
            {
                ErrorLog.Write(exception, "background");
            }
        };
        // An async fault that is never awaited (here, a failed background task) is logged
        // rather than vanishing, so problems found by people using the app can be seen.
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            ErrorLog.Write(args.Exception, "task");
            args.SetObserved();
        };
        // The Local prefix scopes the mutex to this sign-in session. It is created unowned, and
        // WaitOne(0) tries to take it without blocking.
        _instance = new Mutex(false, @"Local\CommercialDictation.Product.Instance");
        try
        {
            _ownsInstance = _instance.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // A previous owner exited without releasing; ownership is transferred to us.
            _ownsInstance = true;
        }
        if (!_ownsInstance)
        {
            try
            {
                // The first copy listens on this event and brings its window forward, so the
                // second copy only signals it and exits.
                using var existing = EventWaitHandle.OpenExisting(ShowEventName);
                existing.Set();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                // The event does not exist yet when the first copy has taken the mutex but not yet
                // reached its own event setup.
                MessageBox.Show("Marks Dictation is already running.", "Marks Dictation");
            }
            Shutdown();
            return;
        }
        // AutoReset means each signal wakes the registered wait once, so one second launch gives
        // one show request.
        _showRequests = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        var systemProblem = SystemRequirements.Problem();
        // Any system problem is reported for information only; startup carries on regardless.
        if (systemProblem is not null)
        {
            MessageBox.Show(
                systemProblem,
                "Marks Dictation",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        var profilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CommercialDictation.Product",
            "profile.dat");
        var license = LicenseService.CreateDefault();
        // The lambda reads the licence each time it is called, so dictation follows the current
        // licence state rather than the state at startup.
        _dictation = new DictationHost(
            SpeechModelStore.Locate(),
            () => license.CanStartDictation);
        var window = new MainWindow(
            new LocalProfileStore(profilePath),
            _dictation,
            license);
        MainWindow = window;
        // Watch for a second launch on a thread of our own, then hand the actual work to the
        // user interface thread.
        ThreadPool.RegisterWaitForSingleObject(
            _showRequests,
            (_, _) => Dispatcher.BeginInvoke(window.ShowFromLaunch),
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);
        if (e.Args.Contains("--minimized") || window.ShouldStartMinimized)
        {
            // This creates the native window without showing it, so a later show request has a
            // window ready.
            new WindowInteropHelper(window).EnsureHandle();
        }
        else
        {
            window.Show();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // The wait is capped, so exit carries on even if disposal hangs. A disposal fault
            // surfaces as AggregateException from Wait.
            _dictation?.DisposeAsync().AsTask().Wait(GracefulStopLimit);
        }
        catch (AggregateException)
        {
            // Shutdown must never fail on the way out.
        }
        // Only the owner may release; releasing an unowned mutex throws.
        if (_ownsInstance)
        {
            _instance?.ReleaseMutex();
        }
        _instance?.Dispose();
        _showRequests?.Dispose();
        base.OnExit(e);
    }
}
