/*
 * Gates application startup. It first takes a lock tied to this executable's path, then runs a
 * command-line tool mode or a self-update check, and only then opens the main window.
 */
using System.Windows;

namespace PrireNex;

public partial class App
{
    // Held until exit, so no second copy starts while the main window is open either.
    private UpdaterInstanceLock? _instanceLock;

    protected override void OnStartup(StartupEventArgs e)
    {
        _instanceLock = UpdaterInstanceLock.TryAcquire();
        // Another process for this executable already holds the lock, so this one exits before
        // doing any work.
        if (_instanceLock is null)
        {
            Shutdown();
            return;
        }

        base.OnStartup(e);

        // Tool switches are checked before the self-update, so they never update the app or show a
        // window.
        if (e.Args.Contains("--find"))
        {
            PatchFinder.Run();
            Shutdown();
            return;
        }

        if (e.Args.Contains("--build-release"))
        {
            ReleaseBuilder.Run();
            Shutdown();
            return;
        }

        var selfUpdateOutcome = SelfUpdater.UpdateIfNeeded();
        if (selfUpdateOutcome == SelfUpdateCheckOutcome.HandoffStarted)
        {
            Shutdown();
            return;
        }

        if (selfUpdateOutcome == SelfUpdateCheckOutcome.MandatoryUpdateBlocked)
        {
            // Exit code -1 distinguishes a blocked mandatory update from a normal exit.
            Shutdown(-1);
            return;
        }

        new MainWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // This is null when the lock was never acquired.
        _instanceLock?.Dispose();
        base.OnExit(e);
    }
}
