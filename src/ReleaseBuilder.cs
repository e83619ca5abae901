using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace PrireNex;

/// <summary>
/// The publisher runs a new updater build with --build-release to make the signed release manifest
/// that SelfUpdater reads.
/// </summary>
internal static class ReleaseBuilder
{
    private const string SigningKeyVariable = "PRIRENEX_SIGNING_KEY";

    /// <summary>
    /// Never throws, because the app shuts down right after it.
    /// </summary>
    public static void Run()
    {
        try
        {
            var keyPath = Environment.GetEnvironmentVariable(SigningKeyVariable);
            if (string.IsNullOrWhiteSpace(keyPath))
            {
                throw new InvalidOperationException(
                    $"{SigningKeyVariable} must name the PEM file of the publisher's private key.");
            }

            using var rsa = RSA.Create();
            rsa.ImportFromPem(File.ReadAllText(keyPath));

            var executable = File.ReadAllBytes(Environment.ProcessPath!);
            var downloadPath = $"/updater/{UpdaterBuildInfo.BuildNumber}/PrireNex.exe";
            var manifest = new UpdaterReleaseManifest(
                1,
                UpdaterBuildInfo.Product,
                UpdaterBuildInfo.BuildNumber,
                UpdaterBuildInfo.Version,
                "https://patch.patchserver.example" + downloadPath,
                executable.Length,
                Convert.ToHexString(SHA256.HashData(executable)).ToLowerInvariant(),
                "https://patchserver.example" + downloadPath,
                Environment.GetCommandLineArgs().Contains("--mandatory"),
                ManifestSecurity.SignatureAlgorithm,
                string.Empty);
            // RSA-PSS with SHA-256, the scheme that ManifestSecurity verifies.
            var signature = rsa.SignData(
                ManifestSecurity.BuildUpdaterReleaseManifestPayload(manifest),
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pss);

            // Beside the executable: the folder the updater runs from.
            var releasePath = Path.Combine(AppContext.BaseDirectory, "release.json");
            File.WriteAllText(releasePath, JsonSerializer.Serialize(
                manifest with { Signature = Convert.ToBase64String(signature) },
                new JsonSerializerOptions(JsonSerializerDefaults.Web)));
            Console.WriteLine(releasePath);
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("Release build failed: " + exception.Message);
        }
    }
}
