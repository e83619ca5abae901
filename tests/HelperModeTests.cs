/*
 * Tests the launcher's helper entry points. PatchFinder compares a local folder against a files
 * manifest and a bundles manifest, and PatchFinder.Run writes its error output when the patch
 * server cannot be reached. ReleaseBuilder.Run signs the running executable with a key named by an
 * environment variable. Each test removes the temp folder, key file, release file and variable it
 * touches.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PrireNex.Tests;

public class HelperModeTests
{
    [Fact]
    public void FindReportsMissingAndOutdatedFilesOfBothManifests()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // "game data" is 9 bytes. current.pak matches it, shorter.pak has 8 bytes so its size
            // differs, and changed.pak keeps 9 bytes but gets a different hash.
            var content = Encoding.UTF8.GetBytes("game data");
            var hash = Convert.ToHexString(SHA256.HashData(content));
            Directory.CreateDirectory(Path.Combine(folder, "data"));
            File.WriteAllBytes(Path.Combine(folder, "data", "current.pak"), content);
            File.WriteAllBytes(Path.Combine(folder, "data", "shorter.pak"), content[1..]);
            File.WriteAllBytes(Path.Combine(folder, "data", "changed.pak"), Encoding.UTF8.GetBytes("game DATA"));
            var files = new PatchManifest("7", "https://patch.patchserver.example/game/files/",
                [new("\\data\\current.pak", content.Length, hash), new("data/shorter.pak", content.Length, hash)], "", "");
            var bundles = new BundleManifest("7", "https://patch.patchserver.example/game/bundles/",
                [new("data/changed.pak", content.Length, hash), new("bundles/missing.bundle", 1, hash)], "", "");

            var (filesToPatch, total) = PatchFinder.FindFilesToPatch(folder, files, bundles);

            // The total counts all four entries across both manifests. The list holds only the
            // three that need work, in manifest order with files before bundles, and each carries
            // its own manifest's base URL.
            Assert.Equal(4, total);
            Assert.Equal(
                [
                    ("data/shorter.pak", "https://patch.patchserver.example/game/files/", PatchFileState.Outdated),
                    ("data/changed.pak", "https://patch.patchserver.example/game/bundles/", PatchFileState.Outdated),
                    ("bundles/missing.bundle", "https://patch.patchserver.example/game/bundles/", PatchFileState.Missing)
                ],
                filesToPatch.Select(file => (file.Entry.Path, file.BaseUrl, file.State)));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void FindWritesTheReasonToStandardErrorWhenTheServerIsUnreachable()
    {
        var error = new StringWriter();
        var standardError = Console.Error;
        Console.SetError(error);
        try
        {
            // Relies on no patch server answering during the test run. The failure is written to
            // standard error rather than thrown.
            PatchFinder.Run();
        }
        finally
        {
            Console.SetError(standardError);
        }

        Assert.StartsWith("Patch check failed: ", error.ToString());
    }

    [Fact]
    public void BuildReleaseSignsTheRunningExecutableWithTheNamedKey()
    {
        var releasePath = Path.Combine(AppContext.BaseDirectory, "release.json");
        var keyPath = Path.GetTempFileName();
        using var key = RSA.Create(3072);
        File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
        try
        {
            Environment.SetEnvironmentVariable("PRIRENEX_SIGNING_KEY", null);
            ReleaseBuilder.Run();
            // Without the variable, Run writes no release file.
            Assert.False(File.Exists(releasePath));

            Environment.SetEnvironmentVariable("PRIRENEX_SIGNING_KEY", keyPath);
            ReleaseBuilder.Run();

            var release = JsonSerializer.Deserialize<UpdaterReleaseManifest>(
                File.ReadAllText(releasePath), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            var executable = File.ReadAllBytes(Environment.ProcessPath!);
            Assert.Equal(executable.Length, release.Size);
            // The release records the hash as lowercase hex.
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(executable)), release.Sha256);
            Assert.Equal((UpdaterBuildInfo.Product, UpdaterBuildInfo.BuildNumber), (release.Product, release.BuildNumber));
            Assert.True(key.VerifyData(
                ManifestSecurity.BuildUpdaterReleaseManifestPayload(release),
                Convert.FromBase64String(release.Signature),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pss));
            // A signature from a freshly generated key must still fail verification, so the check
            // does not accept just any well-formed signature.
            Assert.Throws<InvalidDataException>(() => ManifestSecurity.VerifyUpdaterReleaseManifestSignature(release));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PRIRENEX_SIGNING_KEY", null);
            File.Delete(keyPath);
            File.Delete(releasePath);
        }
    }
}
