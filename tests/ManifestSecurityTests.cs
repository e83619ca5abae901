/*
 * Pins the exact text that ManifestSecurity signs for patch, bundle and updater release manifests.
 * Malformed fields and signatures that do not verify must be refused with InvalidDataException.
 */
using System.Text;

namespace PrireNex.Tests;

public class ManifestSecurityTests
{
    private const string Sha256 = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    /// <summary>
    /// The hash is given in uppercase, while the expected payload carries it in lowercase.
    /// </summary>
    private static readonly UpdaterReleaseManifest Release = new(
        1,
        "PrireNex",
        2026080101,
        "1.2.0",
        "https://patch.patchserver.example/updater/2026080101/PrireNex.exe",
        1234,
        Sha256.ToUpperInvariant(),
        "https://patchserver.example/updater/2026080101/PrireNex.exe",
        true,
        ManifestSecurity.SignatureAlgorithm,
        string.Empty);

    [Fact]
    public void PatchAndBundleManifestsSignTheNormalizedTextOfTheirOwnKind()
    {
        // Backslashes, a doubled separator, a leading separator and a trailing space all normalize
        // to data/maps/a.pak. The version " 7 " is trimmed to 7.
        ManifestEntry[] entries = [new("\\data\\\\maps/a.pak ", 12, "ABCDEF")];
        var patch = new PatchManifest(" 7 ", "https://patch.patchserver.example/game/", entries, ManifestSecurity.SignatureAlgorithm, "");
        var bundle = new BundleManifest(" 7 ", "https://patch.patchserver.example/game/", entries, ManifestSecurity.SignatureAlgorithm, "");

        // Both payloads share these header lines and differ only in the type and the per-entry
        // prefix.
        const string header = "brivolor-manifest-signature-v1\ntype:{0}\nversion:7\nbaseUrl:https://patch.patchserver.example/game/\n";
        Assert.Equal(
            string.Format(header, "files") + "file:data/maps/a.pak\t12\tabcdef\n",
            Encoding.UTF8.GetString(ManifestSecurity.BuildPatchManifestPayload(patch)));
        Assert.Equal(
            string.Format(header, "bundles") + "bundle:data/maps/a.pak\t12\tabcdef\n",
            Encoding.UTF8.GetString(ManifestSecurity.BuildBundleManifestPayload(bundle)));

        // A path that climbs out of the folder through .. stops the payload from being built.
        var escaping = patch with { Files = [new("data/../../evil.dll", 1, Sha256)] };
        Assert.Throws<InvalidDataException>(() => ManifestSecurity.BuildPatchManifestPayload(escaping));
    }

    [Fact]
    public void UpdaterReleasePayloadListsEveryFieldInSignedOrder()
    {
        // Every field appears once, in a fixed order, each line ending in \n, with the boolean in
        // lowercase.
        Assert.Equal(
            "brivolor-updater-release-signature-v1\nschemaVersion:1\nproduct:PrireNex\nbuildNumber:2026080101\n" +
            "version:1.2.0\ndownloadUrl:https://patch.patchserver.example/updater/2026080101/PrireNex.exe\n" +
            $"size:1234\nsha256:{Sha256}\nfallbackUrl:https://patchserver.example/updater/2026080101/PrireNex.exe\n" +
            "mandatory:true\nsignatureAlgorithm:RSA-PSS-SHA256-v1\n",
            Encoding.UTF8.GetString(ManifestSecurity.BuildUpdaterReleaseManifestPayload(Release)));
    }

    [Fact]
    public void UpdaterReleasePayloadRefusesUnsafeFields()
    {
        // The cases cover a newline that would add a line, a carriage return, another download
        // host, plain http, a 63-character hash, a non-hex character, a schema other than 1 and a
        // zero build number.
        UpdaterReleaseManifest[] refused =
        [
            Release with { Version = "1.2.0\nmandatory:false" },
            Release with { Product = "PrireNex\r" },
            Release with { DownloadUrl = "https://cdn.elsewhere.example/PrireNex.exe" },
            Release with { FallbackUrl = "http://patchserver.example/updater/PrireNex.exe" },
            Release with { Sha256 = Sha256[1..] },
            Release with { Sha256 = Sha256[1..] + "g" },
            Release with { SchemaVersion = 2 },
            Release with { BuildNumber = 0 }
        ];

        foreach (var manifest in refused)
        {
            Assert.Throws<InvalidDataException>(() => ManifestSecurity.BuildUpdaterReleaseManifestPayload(manifest));
        }
    }

    [Fact]
    public void SignatureIsRefusedForWrongAlgorithmBadBase64AndBytesThatDoNotMatch()
    {
        var signed = new PatchManifest("7", "https://patch.patchserver.example/game/", [], ManifestSecurity.SignatureAlgorithm, "");
        PatchManifest[] refused =
        [
            signed with { SignatureAlgorithm = "RSA-PSS-SHA256-v2", Signature = Convert.ToBase64String(new byte[384]) },
            signed with { Signature = "not*base64" },
            signed with { Signature = Convert.ToBase64String(new byte[384]) }
        ];

        foreach (var manifest in refused)
        {
            Assert.Throws<InvalidDataException>(() => ManifestSecurity.VerifyPatchManifestSignature(manifest));
        }
    }
}
