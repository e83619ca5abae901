/*
 * Keeps the launcher executable current and supplies the size- and hash-checked download also used
 * for game files. UpdateIfNeeded fetches the release manifest and checks its signature. When the
 * manifest names this product with a higher build number, it downloads the new executable into a
 * .update side file, first from the main URL and then from the fallback. Each attempt is logged to
 * a per-user JSON-lines file, and a hidden PowerShell process swaps the file in after this process
 * exits. A manifest that cannot be fetched or verified lets the launcher continue; only a
 * mandatory release that fails to download blocks it.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace PrireNex;

internal static class SelfUpdater
{
    private static readonly Uri ReleaseManifestUri = new("https://patch.patchserver.example/updater/release.json");
    /// <summary>
    /// One client shared by every manifest and file request.
    /// </summary>
    private static readonly HttpClient HttpClient = new();
    /// <summary>
    /// Web defaults write camelCase property names into the release log.
    /// </summary>
    private static readonly JsonSerializerOptions RecordJsonOptions = new(JsonSerializerDefaults.Web);

    public static SelfUpdateCheckOutcome UpdateIfNeeded()
    {
        // OnStartup runs on the UI thread, whose SynchronizationContext would deadlock a blocking
        // wait on async work started there.
        return Task.Run(UpdateIfNeededAsync).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Manifests travel as camelCase JSON, which GetFromJsonAsync reads by default.
    /// </summary>
    public static async Task<T> FetchManifestAsync<T>(Uri uri)
    {
        ManifestSecurity.RequireTrustedManifestUri(uri);
        // A JSON null body becomes an exception rather than a null result.
        return await HttpClient.GetFromJsonAsync<T>(uri)
            ?? throw new InvalidDataException("Manifest is empty: " + uri);
    }

    /// <summary>
    /// Downloads to the given side file and keeps it only when its size and SHA-256 match.
    /// </summary>
    public static async Task DownloadVerifiedFileAsync(
        Uri uri,
        string path,
        long size,
        string sha256,
        CancellationToken cancellationToken)
    {
        ManifestSecurity.RequireTrustedDownloadUri(uri);
        // Any failure, including cancellation or a size or hash mismatch, deletes the side file
        // and rethrows, so no partial or mismatched file is left behind.
        try
        {
            // Both streams are disposed before the check, so the file is closed and complete when
            // it is read back.
            await using (var source = await HttpClient.GetStreamAsync(uri, cancellationToken))
            await using (var target = File.Create(path))
            {
                await source.CopyToAsync(target, cancellationToken);
            }

            if (PatchFinder.GetFileState(path, size, sha256) != PatchFileState.Current)
            {
                throw new InvalidDataException("Downloaded file does not match its manifest: " + uri);
            }
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }

    private static async Task<SelfUpdateCheckOutcome> UpdateIfNeededAsync()
    {
        UpdaterReleaseManifest release;
        try
        {
            release = await FetchManifestAsync<UpdaterReleaseManifest>(ReleaseManifestUri);
            ManifestSecurity.VerifyUpdaterReleaseManifestSignature(release);
        }
        catch (Exception)
        {
            // An unreachable server or a release that fails the checks never blocks the game.
            return SelfUpdateCheckOutcome.Continue;
        }

        // Equal build numbers count as current: running build 5 against a manifest build of 5
        // continues without downloading.
        if (release.Product != UpdaterBuildInfo.Product || release.BuildNumber <= UpdaterBuildInfo.BuildNumber)
        {
            return SelfUpdateCheckOutcome.Continue;
        }

        var executablePath = Environment.ProcessPath!;
        var updatePath = executablePath + ".update";
        var reason = string.Empty;
        // Both URLs write to the same side path, which File.Create truncates. Only the last
        // failure's message is kept in the reason.
        foreach (var url in new[] { release.DownloadUrl, release.FallbackUrl })
        {
            try
            {
                await DownloadVerifiedFileAsync(new Uri(url), updatePath, release.Size, release.Sha256, CancellationToken.None);
                AppendReleaseRecord(new AcceptedUpdaterRelease(
                    release.BuildNumber, release.Version, release.Sha256, DateTimeOffset.UtcNow));
                // StartHandoff runs inside the try, so a handoff that cannot start also moves on
                // to the fallback URL.
                StartHandoff(updatePath, executablePath);
                return SelfUpdateCheckOutcome.HandoffStarted;
            }
            catch (Exception exception)
            {
                reason = exception.Message;
            }
        }

        AppendReleaseRecord(new FailedUpdaterRelease(
            release.BuildNumber,
            release.Version,
            release.Sha256,
            release.Mandatory,
            release.FallbackUrl,
            reason,
            DateTimeOffset.UtcNow));
        // A non-mandatory release that fails to download is logged and then ignored.
        return release.Mandatory ? SelfUpdateCheckOutcome.MandatoryUpdateBlocked : SelfUpdateCheckOutcome.Continue;
    }

    /// <summary>
    /// A hidden PowerShell waits for this process to exit, since the instance lock would refuse
    /// the new copy until then, moves the verified file over the executable and starts it.
    /// </summary>
    private static void StartHandoff(string updatePath, string executablePath)
    {
        // PowerShell single-quoted strings escape a quote by doubling it, so C:\a'b becomes
        // 'C:\a''b'.
        static string Quote(string value) => "'" + value.Replace("'", "''") + "'";
        var script = $"Wait-Process -Id {Environment.ProcessId} -ErrorAction SilentlyContinue; " +
            $"Move-Item -LiteralPath {Quote(updatePath)} -Destination {Quote(executablePath)} -Force; " +
            $"Start-Process -FilePath {Quote(executablePath)}";
        var startInfo = new ProcessStartInfo("powershell.exe")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "-NoProfile", "-ExecutionPolicy", "Bypass", "-WindowStyle", "Hidden", "-Command", script }
        };
        // Disposing releases only this process handle; the script keeps running on its own.
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("The updater handoff could not be started.");
    }

    private static void AppendReleaseRecord(object record)
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraraVan");
        Directory.CreateDirectory(folder);
        // Appends one JSON object per line, so earlier records are kept. Serializing with the
        // runtime type writes all of the record's own properties.
        File.AppendAllText(
            Path.Combine(folder, "updater-releases.jsonl"),
            JsonSerializer.Serialize(record, record.GetType(), RecordJsonOptions) + "\n");
    }
}
