/*
 * Checks startup behaviour: the single-instance lock, the self-update's fallback to Continue when
 * the release server cannot be reached, and the Visual C++ runtime probe's report.
 */
namespace PrireNex.Tests;

public class StartupTests
{
    [Fact]
    public void InstanceLockRefusesASecondHolderUntilDisposed()
    {
        static UpdaterInstanceLock? AcquireOnAnotherThread()
        {
            UpdaterInstanceLock? acquired = null;
            // Tries to acquire from a separate thread, so each attempt comes from a thread other
            // than the test's own.
            var thread = new Thread(() => acquired = UpdaterInstanceLock.TryAcquire());
            thread.Start();
            thread.Join();
            return acquired;
        }

        var holder = UpdaterInstanceLock.TryAcquire();
        Assert.NotNull(holder);
        Assert.Null(AcquireOnAnotherThread());

        holder.Dispose();
        using var next = AcquireOnAnotherThread();
        Assert.NotNull(next);
    }

    [Fact]
    public void SelfUpdateContinuesWhenTheServerIsUnreachable()
    {
        Assert.Equal(SelfUpdateCheckOutcome.Continue, SelfUpdater.UpdateIfNeeded());
    }

    [Fact]
    public void RuntimeProbeReportsItMissingAndRechecksBundledInstallers()
    {
        var probe = PrerequisiteInstaller.GetVisualCppX86RuntimeProbe();
        // Expects the runtime to be absent on the test machine.
        Assert.False(probe.RequiredRuntimeExists);

        var bundled = Path.Combine(AppContext.BaseDirectory, "VC_redist.x86.exe");
        File.WriteAllText(bundled, "");
        try
        {
            // The probe was taken before the file existed yet reports exists=True, so
            // ToReportLines checks the bundled path again each time it is called.
            Assert.Contains($"BundledInstallerPath: {bundled} exists=True", probe.ToReportLines());
        }
        finally
        {
            File.Delete(bundled);
        }
    }
}
