using System.Windows;

namespace PrireNex;

public partial class App
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Taken first, so helper modes and self-update never start while another copy from this
        // folder holds it.
        using var instanceLock = UpdaterInstanceLock.TryAcquire();
        if (instanceLock is null)
        {
            Shutdown();
            return;
        }

        base.OnStartup(e);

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
            // Exit code -1 tells a blocked mandatory update apart from normal shutdowns.
            Shutdown(-1);
            return;
        }

        MainWindow window = new();
        window.Show();
    }
}
