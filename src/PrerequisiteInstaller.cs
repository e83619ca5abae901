/*
 * Makes sure the 32-bit Visual C++ runtime DLL is present and can report what it found while
 * checking. GetVisualCppX86RuntimeProbe looks for the DLL at fixed system paths.
 * EnsureVisualCppX86RuntimeAsync relies on that check, then picks an installer: a bundled copy
 * first, then a cached copy, then a fresh download. It validates the installer's Authenticode
 * signature and publisher through WinVerifyTrust, runs it elevated, and polls for the DLL, falling
 * back to a repair run if the DLL has not appeared. The shared state is a static HttpClient and
 * the cache file under local application data, which is written through a temporary ".download"
 * file and replaced only after validation.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace PrireNex;

internal static class PrerequisiteInstaller
{
    private const string VcRedistX86FileName = "VC_redist.x86.exe";
    private const string VcRedistX86Url = "https://aka.ms/vc14/vc_redist.x86.exe";
    private const string MicrosoftPublisherName = "Microsoft Corporation";
    /// <summary>
    /// Win32 error code raised by Process.Start when the user declines the elevation prompt;
    /// RunInstallerAsync turns it into a readable InvalidOperationException.
    /// </summary>
    private const int UserCancelledElevationError = 1223;

    /// <summary>
    /// One client is kept for the process lifetime and is used only for the installer download.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    /// <summary>
    /// Action identifier passed by reference to WinVerifyTrust for both the verify call and the
    /// closing call.
    /// </summary>
    private static readonly Guid WintrustActionGenericVerifyV2 = new("00aac56b-cd44-11d0-8cc2-00c04fc295ee");

    /// <summary>
    /// A return value of 0 means the signature verified; VerifyAuthenticodeSignature treats every
    /// other value as failure.
    /// </summary>
    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint WinVerifyTrust(nint windowHandle, ref Guid actionId, ref WintrustData data);

    public static bool IsVisualCppX86RuntimeInstalled()
    {
        return GetVisualCppX86RuntimeProbe().RequiredRuntimeExists;
    }

    /// <summary>
    /// On 64-bit Windows, 32-bit DLLs live in SysWOW64, so the required path points there; on
    /// 32-bit Windows, System32 holds them. For example, with a Windows folder of C:\Windows on a
    /// 64-bit system, the required path is C:\Windows\SysWOW64\VCRUNTIME140_1.dll.
    /// </summary>
    public static VisualCppX86RuntimeProbe GetVisualCppX86RuntimeProbe()
    {
        var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var x86SystemDir = Environment.Is64BitOperatingSystem
            ? Path.Combine(windowsDir, "SysWOW64")
            : Path.Combine(windowsDir, "System32");
        // If the Windows folder cannot be resolved, the path stays empty, File.Exists returns
        // false, and the runtime counts as missing.
        var requiredRuntime = string.IsNullOrWhiteSpace(windowsDir)
            ? string.Empty
            : Path.Combine(x86SystemDir, "VCRUNTIME140_1.dll");
        // The native-architecture copy is only reported for diagnostics; the install decision
        // reads RequiredRuntimeExists alone.
        var nativeRuntime = string.IsNullOrWhiteSpace(windowsDir)
            ? string.Empty
            : Path.Combine(windowsDir, "System32", "VCRUNTIME140_1.dll");
        var installerPath = GetCachedInstallerPath();

        return new VisualCppX86RuntimeProbe(
            Environment.Is64BitOperatingSystem,
            RuntimeInformation.ProcessArchitecture.ToString(),
            RuntimeInformation.OSArchitecture.ToString(),
            windowsDir,
            requiredRuntime,
            File.Exists(requiredRuntime),
            nativeRuntime,
            File.Exists(nativeRuntime),
            installerPath,
            File.Exists(installerPath),
            GetBundledInstallerCandidates());
    }

    /// <summary>
    /// Returns InstalledNow = false and changes nothing when the DLL is already present. Otherwise
    /// it installs, and throws if an exit code is rejected or if the DLL is still missing after the
    /// install and repair attempts. Download and signature exceptions from
    /// ResolveVisualCppInstallerAsync propagate unchanged.
    /// </summary>
    public static async Task<PrerequisiteInstallResult> EnsureVisualCppX86RuntimeAsync(
        IProgress<PrerequisiteInstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (IsVisualCppX86RuntimeInstalled())
        {
            return new PrerequisiteInstallResult(false, "The required Microsoft component is already installed.");
        }

        var installerPath = await ResolveVisualCppInstallerAsync(progress, cancellationToken);
        progress?.Report(new PrerequisiteInstallProgress(
            "Installing a required component",
            "Windows may ask for permission to install a required Microsoft component."));

        var exitCode = await RunInstallerAsync(installerPath, "/install /quiet /norestart", cancellationToken);
        // 3010 counts as success that asks for a restart; any other nonzero code aborts, so an
        // exit code of 1 throws here.
        if (exitCode is not 0 and not 3010)
        {
            throw new InvalidOperationException($"Microsoft Visual C++ Runtime installer exited with code {exitCode}.");
        }

        var needsRestart = exitCode == 3010;
        // Polls for about five seconds; if the DLL still has not appeared, the same installer is
        // run again in repair mode.
        if (!await WaitForVisualCppX86RuntimeAsync(cancellationToken))
        {
            progress?.Report(new PrerequisiteInstallProgress(
                "Repairing a required component",
                "Repairing the Microsoft component needed to start the game."));

            var repairExitCode = await RunInstallerAsync(installerPath, "/repair /quiet /norestart", cancellationToken);
            if (repairExitCode is not 0 and not 3010)
            {
                throw new InvalidOperationException($"Microsoft Visual C++ Runtime repair exited with code {repairExitCode}.");
            }

            needsRestart |= repairExitCode == 3010;
            // The result is not used, because the final existence check below decides success.
            await WaitForVisualCppX86RuntimeAsync(cancellationToken);
        }

        if (!IsVisualCppX86RuntimeInstalled())
        {
            var probe = GetVisualCppX86RuntimeProbe();
            throw new InvalidOperationException(
                "Microsoft Visual C++ Runtime install/repair finished, but VCRUNTIME140_1.dll is still missing. " +
                $"Required x86 runtime path checked: {probe.RequiredRuntimePath}.");
        }

        return new PrerequisiteInstallResult(
            true,
            needsRestart
                ? "The required Microsoft component was installed. Windows may need a restart later."
                : "The required Microsoft component was installed and is ready.");
    }

    /// <summary>
    /// Order of preference is bundled, then cached, then downloaded; each returned path has passed
    /// ValidateMicrosoftSignedFile.
    /// </summary>
    private static async Task<string> ResolveVisualCppInstallerAsync(
        IProgress<PrerequisiteInstallProgress>? progress,
        CancellationToken cancellationToken)
    {
        foreach (var bundledPath in GetBundledInstallerCandidates())
        {
            if (!File.Exists(bundledPath))
            {
                continue;
            }

            progress?.Report(new PrerequisiteInstallProgress(
                "Checking required components",
                "Using the included installer for a required Microsoft component."));
            // A bundled file that fails validation throws here and does not fall through to the
            // cache or download path.
            ValidateMicrosoftSignedFile(bundledPath);
            return bundledPath;
        }

        var cachePath = GetCachedInstallerPath();
        if (File.Exists(cachePath))
        {
            try
            {
                ValidateMicrosoftSignedFile(cachePath);
                return cachePath;
            }
            catch
            {
                // A cached copy that fails validation is removed so that a fresh download replaces
                // it.
                TryDeleteFile(cachePath);
            }
        }

        progress?.Report(new PrerequisiteInstallProgress(
            "Downloading a required component",
            "Downloading a required game component directly from Microsoft."));

        Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
        // Downloading to a side file keeps a partial or unvalidated file from ever sitting at the
        // cache path.
        var tempPath = cachePath + ".download";
        TryDeleteFile(tempPath);

        await using (var source = await HttpClient.GetStreamAsync(new Uri(VcRedistX86Url), cancellationToken))
        await using (var target = File.Create(tempPath))
        {
            await source.CopyToAsync(target, cancellationToken);
        }

        // Files under 1 MiB (1,048,576 bytes) are rejected before the signature check.
        if (new FileInfo(tempPath).Length < 1024 * 1024)
        {
            TryDeleteFile(tempPath);
            throw new InvalidDataException("Downloaded Microsoft Visual C++ Runtime installer is too small.");
        }

        ValidateMicrosoftSignedFile(tempPath);
        // Overwrite is enabled so that any stale cache file is replaced by the validated download.
        File.Move(tempPath, cachePath, true);
        return cachePath;
    }

    /// <summary>
    /// Order matters: the Prerequisites subfolder is tried before the application folder itself.
    /// </summary>
    private static string[] GetBundledInstallerCandidates()
    {
        var appDir = AppContext.BaseDirectory;
        return
        [
            Path.Combine(appDir, "Prerequisites", VcRedistX86FileName),
            Path.Combine(appDir, VcRedistX86FileName)
        ];
    }

    private static string GetCachedInstallerPath()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "DraraVan", "Prerequisites", VcRedistX86FileName);
    }

    private static async Task<int> RunInstallerAsync(
        string installerPath,
        string arguments,
        CancellationToken cancellationToken)
    {
        // UseShellExecute must be true for the "runas" verb to request elevation through the
        // Windows permission prompt.
        var startInfo = new ProcessStartInfo
        {
            FileName = installerPath,
            Arguments = arguments,
            UseShellExecute = true,
            Verb = "runas"
        };

        try
        {
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Microsoft Visual C++ Runtime installer could not be started.");
            // Cancelling stops only this wait with an OperationCanceledException; the started
            // installer process keeps running.
            await process.WaitForExitAsync(cancellationToken);
            return process.ExitCode;
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == UserCancelledElevationError)
        {
            throw new InvalidOperationException(
                "Microsoft Visual C++ Runtime install was cancelled by Windows permission prompt.",
                exception);
        }
    }

    /// <summary>
    /// Checks ten times, 500 ms apart, plus one final check, which gives a window of about five
    /// seconds. Cancellation surfaces as an exception from Task.Delay.
    /// </summary>
    private static async Task<bool> WaitForVisualCppX86RuntimeAsync(CancellationToken cancellationToken)
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (IsVisualCppX86RuntimeInstalled())
            {
                return true;
            }

            await Task.Delay(500, cancellationToken);
        }

        return IsVisualCppX86RuntimeInstalled();
    }

    /// <summary>
    /// Two gates: WinVerifyTrust must accept the file, and then the signing certificate's subject
    /// must contain the publisher name, compared without regard to case.
    /// </summary>
    private static void ValidateMicrosoftSignedFile(string path)
    {
        if (!VerifyAuthenticodeSignature(path))
        {
            throw new InvalidDataException("Microsoft Visual C++ Runtime installer signature is not trusted.");
        }

        using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
        if (!cert.Subject.Contains(MicrosoftPublisherName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Microsoft Visual C++ Runtime installer is not signed by Microsoft.");
        }
    }

    private static bool VerifyAuthenticodeSignature(string path)
    {
        var actionId = WintrustActionGenericVerifyV2;
        var fileInfo = new WintrustFileInfo(path);
        // WintrustData holds only a pointer, so the file info is marshalled into unmanaged memory
        // that the finally block releases.
        var fileInfoPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WintrustFileInfo>());
        Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);

        var trustData = new WintrustData(fileInfoPointer);
        try
        {
            return WinVerifyTrust(nint.Zero, ref actionId, ref trustData) == 0;
        }
        finally
        {
            // The second call with Close releases state that WinVerifyTrust kept from the Verify
            // call; it runs even when the first call throws.
            trustData.StateAction = WintrustDataStateAction.Close;
            WinVerifyTrust(nint.Zero, ref actionId, ref trustData);
            // DestroyStructure frees the marshalled FilePath string before the block holding it is
            // freed.
            Marshal.DestroyStructure<WintrustFileInfo>(fileInfoPointer);
            Marshal.FreeCoTaskMem(fileInfoPointer);
        }
    }

    /// <summary>
    /// Best effort: IO and permission errors are swallowed so that the caller continues, and the
    /// file may remain.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Sequential layout and field order must match the native WINTRUST_FILE_INFO; StructSize is
    /// taken from the marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class WintrustFileInfo(string filePath)
    {
        public uint StructSize = (uint)Marshal.SizeOf<WintrustFileInfo>();
        public string FilePath = filePath;
        public nint File = nint.Zero;
        public nint KnownSubject = nint.Zero;
    }

    /// <summary>
    /// Mirrors the native WINTRUST_DATA layout, so fields must not be reordered or removed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustData
    {
        public uint StructSize;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public WintrustDataUiChoice UiChoice;
        public WintrustDataRevocationChecks RevocationChecks;
        public WintrustDataChoice UnionChoice;
        public nint FileInfo;
        public WintrustDataStateAction StateAction;
        public nint StateData;
        public nint UrlReference;
        public WintrustDataProvFlags ProvFlags;
        public uint UiContext;
        public nint SignatureSettings;

        /// <summary>
        /// Prepares a file verification with no UI, no revocation checks and the Safer provider
        /// flag; StateAction starts as Verify and is switched to Close afterwards.
        /// </summary>
        public WintrustData(nint fileInfo)
        {
            StructSize = (uint)Marshal.SizeOf<WintrustData>();
            PolicyCallbackData = nint.Zero;
            SipClientData = nint.Zero;
            UiChoice = WintrustDataUiChoice.None;
            RevocationChecks = WintrustDataRevocationChecks.None;
            UnionChoice = WintrustDataChoice.File;
            FileInfo = fileInfo;
            StateAction = WintrustDataStateAction.Verify;
            StateData = nint.Zero;
            UrlReference = nint.Zero;
            ProvFlags = WintrustDataProvFlags.Safer;
            UiContext = 0;
            SignatureSettings = nint.Zero;
        }
    }

    /// <summary>
    /// The values follow the WinVerifyTrust header constants, and only the members this code uses
    /// are defined.
    /// </summary>
    private enum WintrustDataUiChoice : uint
    {
        None = 2
    }

    private enum WintrustDataRevocationChecks : uint
    {
        None = 0
    }

    private enum WintrustDataChoice : uint
    {
        File = 1
    }

    private enum WintrustDataStateAction : uint
    {
        Ignore = 0,
        Verify = 1,
        Close = 2
    }

    [Flags]
    private enum WintrustDataProvFlags : uint
    {
        Safer = 0x00000100
    }
}

internal sealed record PrerequisiteInstallProgress(string Status, string Detail);

internal sealed record PrerequisiteInstallResult(bool InstalledNow, string Message);

/// <summary>
/// A snapshot built by GetVisualCppX86RuntimeProbe; the existence flags reflect the moment of
/// probing.
/// </summary>
internal sealed record VisualCppX86RuntimeProbe(
    bool Is64BitOperatingSystem,
    string ProcessArchitecture,
    string OsArchitecture,
    string WindowsDirectory,
    string RequiredRuntimePath,
    bool RequiredRuntimeExists,
    string NativeRuntimePath,
    bool NativeRuntimeExists,
    string CachedInstallerPath,
    bool CachedInstallerExists,
    string[] BundledInstallerPaths)
{
    /// <summary>
    /// The bundled installer paths are checked for existence again when the lines are produced,
    /// unlike the other flags, which were captured at probe time.
    /// </summary>
    public IEnumerable<string> ToReportLines()
    {
        yield return $"Is64BitOperatingSystem: {Is64BitOperatingSystem}";
        yield return $"ProcessArchitecture: {ProcessArchitecture}";
        yield return $"OsArchitecture: {OsArchitecture}";
        yield return $"WindowsDirectory: {WindowsDirectory}";
        yield return $"RequiredX86RuntimePath: {RequiredRuntimePath}";
        yield return $"RequiredX86RuntimeExists: {RequiredRuntimeExists}";
        yield return $"NativeRuntimePath: {NativeRuntimePath}";
        yield return $"NativeRuntimeExists: {NativeRuntimeExists}";
        yield return $"CachedInstallerPath: {CachedInstallerPath}";
        yield return $"CachedInstallerExists: {CachedInstallerExists}";
        foreach (var bundledPath in BundledInstallerPaths)
        {
            yield return $"BundledInstallerPath: {bundledPath} exists={File.Exists(bundledPath)}";
        }
    }
}
