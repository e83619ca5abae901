using System.IO;
using System.Security.Cryptography;

namespace PrireNex;

internal static class PatchFinder
{
    private static readonly Uri FilesManifestUri = new("https://patch.patchserver.example/game/files.json");
    private static readonly Uri BundlesManifestUri = new("https://patch.patchserver.example/game/bundles.json");

    /// <summary>
    /// Reports the game files that need patching and changes nothing. It never throws, because the
    /// app shuts down right after it.
    /// </summary>
    public static void Run()
    {
        try
        {
            var (filesToPatch, total) = Task.Run(() => FindFilesToPatchAsync(AppContext.BaseDirectory))
                .GetAwaiter()
                .GetResult();
            foreach (var file in filesToPatch)
            {
                Console.WriteLine($"{file.State}\t{file.Entry.Path}");
            }

            Console.WriteLine($"{filesToPatch.Count} of {total} files need patching.");
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Patch check failed: " + exception.Message);
        }
    }

    public static async Task<(List<PatchFile> FilesToPatch, int Total)> FindFilesToPatchAsync(string gameFolder)
    {
        var files = await SelfUpdater.FetchManifestAsync<PatchManifest>(FilesManifestUri);
        ManifestSecurity.VerifyPatchManifestSignature(files);
        var bundles = await SelfUpdater.FetchManifestAsync<BundleManifest>(BundlesManifestUri);
        ManifestSecurity.VerifyBundleManifestSignature(bundles);
        return FindFilesToPatch(gameFolder, files, bundles);
    }

    /// <summary>
    /// Each entry's path is taken in the form that was signed, so the file checked is the one the
    /// signature covers.
    /// </summary>
    public static (List<PatchFile> FilesToPatch, int Total) FindFilesToPatch(
        string gameFolder,
        PatchManifest files,
        BundleManifest bundles)
    {
        var entries = files.Files.Select(entry => (entry, files.BaseUrl))
            .Concat(bundles.Bundles.Select(entry => (entry, bundles.BaseUrl)))
            .ToList();
        var filesToPatch = new List<PatchFile>();
        foreach (var (entry, baseUrl) in entries)
        {
            var path = ManifestSecurity.NormalizeManifestPathForSigning(entry.Path);
            var state = GetFileState(Path.Combine(gameFolder, path), entry.Size, entry.Sha256);
            if (state != PatchFileState.Current)
            {
                filesToPatch.Add(new PatchFile(entry with { Path = path }, baseUrl, state));
            }
        }

        return (filesToPatch, entries.Count);
    }

    public static PatchFileState GetFileState(string path, long size, string sha256)
    {
        var file = new FileInfo(path);
        if (!file.Exists)
        {
            return PatchFileState.Missing;
        }

        if (file.Length != size)
        {
            return PatchFileState.Outdated;
        }

        using var stream = file.OpenRead();
        var hash = Convert.ToHexString(SHA256.HashData(stream));
        return string.Equals(hash, (sha256 ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
            ? PatchFileState.Current
            : PatchFileState.Outdated;
    }
}

/// <summary>
/// A file to patch: its entry with the path as signed, and the BaseUrl of its manifest.
/// </summary>
internal sealed record PatchFile(ManifestEntry Entry, string BaseUrl, PatchFileState State);
