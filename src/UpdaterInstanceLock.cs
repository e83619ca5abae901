/*
 * Provides one named mutex per executable path, so copies of the app in different folders don't
 * block each other.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PrireNex;

internal sealed class UpdaterInstanceLock : IDisposable
{
    private readonly Mutex _mutex;
    private bool _ownsMutex;

    private UpdaterInstanceLock(Mutex mutex)
    {
        _mutex = mutex;
        _ownsMutex = true;
    }

    public static UpdaterInstanceLock? TryAcquire()
    {
        // Paths that differ only by letter case or a trailing separator map to the same mutex.
        var appPath = Path.GetFullPath(Environment.ProcessPath ?? AppContext.BaseDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .ToUpperInvariant();
        // The first 24 hex characters of the SHA-256 hash give a short name with no path
        // separators.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(appPath)))[..24];
        var mutex = new Mutex(false, "Local\\PrireNex-" + hash);
        try
        {
            // A zero timeout returns at once if another process owns the mutex.
            if (!mutex.WaitOne(0))
            {
                mutex.Dispose();
                return null;
            }

            return new UpdaterInstanceLock(mutex);
        }
        catch (AbandonedMutexException)
        {
            return new UpdaterInstanceLock(mutex);
        }
    }

    public void Dispose()
    {
        if (_ownsMutex)
        {
            try
            {
                // This throws ApplicationException when the calling thread doesn't own the mutex,
                // and that is ignored here.
                _mutex.ReleaseMutex();
            }
            catch (ApplicationException)
            {
            }

            _ownsMutex = false;
        }

        _mutex.Dispose();
    }
}
