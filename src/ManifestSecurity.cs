/*
 * Checks that update URLs are absolute HTTPS links to an allowlisted host, and verifies RSA-PSS
 * SHA-256 signatures over three kinds of manifest. Each Verify method rebuilds a canonical UTF-8,
 * newline-separated text payload from the manifest's fields, then checks the manifest's base64
 * signature against it with the embedded public key. Every failure throws InvalidDataException
 * rather than returning false. Normalization (trimming, lowercasing hashes, turning backslashes
 * into slashes in paths) must match what the signer did byte for byte, or valid signatures will
 * fail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PrireNex;

internal static class ManifestSecurity
{
    /// <summary>
    /// The only accepted algorithm tag, compared ordinally, so any difference in case or spacing is
    /// rejected; it is also written into the updater release payload.
    /// </summary>
    public const string SignatureAlgorithm = "RSA-PSS-SHA256-v1";
    /// <summary>
    /// Host names are compared case-insensitively but must match exactly, so unlisted subdomains
    /// fail; Uri.Host excludes the port, so a listed host passes on any port.
    /// </summary>
    private static readonly HashSet<string> TrustedHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "patchserver.example",
        "www.patchserver.example",
        "patch.patchserver.example"
    };

    /// <summary>
    /// The raw string literal strips the common indentation, so ImportFromPem receives well-formed
    /// PEM lines.
    /// </summary>
    private const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEAxtZPu3wroH6pv7EOPa5r
        k9NMGexuMCQZhT+PvAHfdNH5vg8qfdgGbHWmBzqjAAvXNNKXmfTnnOmW7CcZ7dZN
        pnF4t8sPwmGFw5bJXYDb+M/ppTGTj3LoY3B+gHq0BmXb0dWhTbRMzP+Z3Aad7ksa
        giyzkZKa8b2O4P69OmOaGF+ObLifK8Z76z9Xz9jtCvc2d7+A0pkWYNDF7biuJfen
        CUtXBKAkeynoH7NPYlBtIFzV3LrlcFNdoQbj35AE+HWkcSFwueMzbMM2Kng8znnh
        mHVB+Z2WB3FvKAelnLriGv2o+g/lMCZo4R9ITOo3ySS0T8ZRPDucB1UL9YvtlgZO
        OOBkXWjWYN6STqLThrxrXVj4rnkTkL+e5Y5ENa3v4HdJPo/zBHMjfhRB/r6MahRR
        B1oAljQ7AO9Hb2DiJmIgplb5VMUULMIBGTg/Mxv5f77m7Hl0tA7ib3hXEogrd1jf
        KfA9yLKzz8L3wWFfq3OTbyeMIq4RS5heBOIaXnuc4BHlAgMBAAE=
        -----END PUBLIC KEY-----
        """;

    public static void RequireTrustedManifestUri(Uri uri)
    {
        RequireTrustedHttpsUri(uri, "manifest");
    }

    public static void RequireTrustedDownloadUri(Uri uri)
    {
        RequireTrustedHttpsUri(uri, "patch file");
    }

    /// <summary>
    /// The IsAbsoluteUri test short-circuits first because reading Scheme on a relative Uri throws
    /// InvalidOperationException instead of reaching the intended message.
    /// </summary>
    private static void RequireTrustedHttpsUri(Uri uri, string label)
    {
        if (!uri.IsAbsoluteUri || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"Untrusted {label} URL. Production updater requires HTTPS.");
        }

        if (!TrustedHosts.Contains(uri.Host))
        {
            throw new InvalidDataException($"Untrusted {label} host: {uri.Host}");
        }
    }

    /// <summary>
    /// The payload is rebuilt from the manifest's current field values, so any edit made after
    /// signing makes verification throw.
    /// </summary>
    public static void VerifyPatchManifestSignature(PatchManifest manifest)
    {
        VerifySignature(manifest.SignatureAlgorithm, manifest.Signature, BuildPatchManifestPayload(manifest), "Manifest signature is missing or invalid.");
    }

    public static void VerifyBundleManifestSignature(BundleManifest manifest)
    {
        VerifySignature(manifest.SignatureAlgorithm, manifest.Signature, BuildBundleManifestPayload(manifest), "Bundle manifest signature is missing or invalid.");
    }

    public static void VerifyUpdaterReleaseManifestSignature(UpdaterReleaseManifest manifest)
    {
        // This null check must come before RejectCrLf, which reads manifest.Signature.
        if (manifest == null)
        {
            throw new InvalidDataException("Updater release manifest is missing.");
        }

        // Convert.FromBase64String skips embedded whitespace, so this rejects signatures with line
        // breaks that decoding alone would accept.
        RejectCrLf(manifest.Signature, "signature");
        VerifySignature(manifest.SignatureAlgorithm, manifest.Signature, BuildUpdaterReleaseManifestPayload(manifest), "Updater release manifest signature is missing or invalid.");
    }

    public static byte[] BuildPatchManifestPayload(PatchManifest manifest)
    {
        var builder = new StringBuilder();
        // One line per entry, in manifest order, so reordering entries changes the bytes and
        // breaks the signature. For example, path "\bin\app.dll", size 1024 and hash " AB12… "
        // produce "file:bin/app.dll\t1024\tab12…\n".
        AppendHeader(builder, "files", manifest.Version, manifest.BaseUrl);
        foreach (var file in manifest.Files)
        {
            builder.Append("file:")
                .Append(NormalizeManifestPathForSigning(file.Path))
                .Append('\t')
                .Append(file.Size)
                .Append('\t')
                .Append(NormalizeSha256ForSigning(file.Sha256))
                .Append('\n');
        }

        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    public static byte[] BuildBundleManifestPayload(BundleManifest manifest)
    {
        var builder = new StringBuilder();
        // The "bundles" type line and "bundle:" prefix keep a file-manifest signature from
        // validating as a bundle manifest even when the entries match.
        AppendHeader(builder, "bundles", manifest.Version, manifest.BaseUrl);
        foreach (var bundle in manifest.Bundles)
        {
            builder.Append("bundle:")
                .Append(NormalizeManifestPathForSigning(bundle.Path))
                .Append('\t')
                .Append(bundle.Size)
                .Append('\t')
                .Append(NormalizeSha256ForSigning(bundle.Sha256))
                .Append('\n');
        }

        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    public static byte[] BuildUpdaterReleaseManifestPayload(UpdaterReleaseManifest manifest)
    {
        if (manifest == null)
        {
            throw new InvalidDataException("Updater release manifest is missing.");
        }

        // Only schema 1 is understood, and the field list and order below are that schema.
        if (manifest.SchemaVersion != 1)
        {
            throw new InvalidDataException($"Unsupported updater release schema version: {manifest.SchemaVersion}");
        }

        // Each value must be present and on one line, then is trimmed. An embedded newline could
        // otherwise add extra "key:value" lines to the signed text.
        var product = RequireSingleLineValue(manifest.Product, "product");
        var version = RequireSingleLineValue(manifest.Version, "version");
        var downloadUrl = RequireSingleLineValue(manifest.DownloadUrl, "downloadUrl");
        var fallbackUrl = RequireSingleLineValue(manifest.FallbackUrl, "fallbackUrl");
        var signatureAlgorithm = RequireSingleLineValue(manifest.SignatureAlgorithm, "signatureAlgorithm");
        var normalizedSha256 = NormalizeUpdaterSha256ForSigning(manifest.Sha256);

        if (manifest.BuildNumber <= 0)
        {
            throw new InvalidDataException("Updater release buildNumber must be greater than zero.");
        }

        if (manifest.Size <= 0)
        {
            throw new InvalidDataException("Updater release size must be greater than zero.");
        }

        // The algorithm is checked here as well because it is part of the signed payload, not only
        // the verification input.
        if (!string.Equals(signatureAlgorithm, SignatureAlgorithm, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Updater release manifest signature algorithm is invalid.");
        }

        // Both URLs must pass the allowlist before any bytes are produced, so a release pointing
        // elsewhere never reaches signature checking.
        RequireTrustedDownloadUri(ParseUpdaterUri(downloadUrl, "downloadUrl"));
        RequireTrustedDownloadUri(ParseUpdaterUri(fallbackUrl, "fallbackUrl"));

        var builder = new StringBuilder();
        // The field order is fixed, and integers use the invariant culture so the machine's locale
        // cannot change the payload bytes; Mandatory is written as lowercase true or false.
        builder.Append("brivolor-updater-release-signature-v1\n")
            .Append("schemaVersion:").Append(manifest.SchemaVersion.ToString(CultureInfo.InvariantCulture)).Append('\n')
            .Append("product:").Append(product).Append('\n')
            .Append("buildNumber:").Append(manifest.BuildNumber.ToString(CultureInfo.InvariantCulture)).Append('\n')
            .Append("version:").Append(version).Append('\n')
            .Append("downloadUrl:").Append(downloadUrl).Append('\n')
            .Append("size:").Append(manifest.Size.ToString(CultureInfo.InvariantCulture)).Append('\n')
            .Append("sha256:").Append(normalizedSha256).Append('\n')
            .Append("fallbackUrl:").Append(fallbackUrl).Append('\n')
            .Append("mandatory:").Append(manifest.Mandatory ? "true" : "false").Append('\n')
            .Append("signatureAlgorithm:").Append(signatureAlgorithm).Append('\n');

        return Encoding.UTF8.GetBytes(builder.ToString());
    }

    /// <summary>
    /// The checks run in this order: algorithm tag, non-blank signature, base64 decode, then RSA
    /// verification. Every step throws the caller's single message, and a decode failure keeps the
    /// FormatException as its inner exception.
    /// </summary>
    private static void VerifySignature(string algorithm, string signatureBase64, byte[] payload, string errorMessage)
    {
        if (!string.Equals(algorithm, SignatureAlgorithm, StringComparison.Ordinal))
        {
            throw new InvalidDataException(errorMessage);
        }

        if (string.IsNullOrWhiteSpace(signatureBase64))
        {
            throw new InvalidDataException(errorMessage);
        }

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(signatureBase64);
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException(errorMessage, ex);
        }

        // A fresh key object is created and disposed on each call, so no RSA state is shared
        // between verifications.
        using var rsa = RSA.Create();
        rsa.ImportFromPem(PublicKeyPem);
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
        {
            throw new InvalidDataException(errorMessage);
        }
    }

    /// <summary>
    /// A null version or baseUrl becomes an empty line instead of throwing, unlike the strict
    /// updater release fields.
    /// </summary>
    private static void AppendHeader(StringBuilder builder, string type, string version, string baseUrl)
    {
        builder.Append("brivolor-manifest-signature-v1\n")
            .Append("type:").Append(type).Append('\n')
            .Append("version:").Append((version ?? string.Empty).Trim()).Append('\n')
            .Append("baseUrl:").Append((baseUrl ?? string.Empty).Trim()).Append('\n');
    }

    /// <summary>
    /// Example: "\data//maps\a.pak " becomes "/data//maps/a.pak", is trimmed, loses the leading
    /// slash, and splitting drops the empty segment, giving "data/maps/a.pak". Only a segment that
    /// is exactly ".." is rejected; "." segments and names such as "a..b" pass through.
    /// </summary>
    internal static string NormalizeManifestPathForSigning(string path)
    {
        var normalized = (path ?? string.Empty)
            .Replace('\\', '/')
            .Trim()
            .TrimStart('/');

        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw new InvalidDataException("Manifest contains an empty path.");
        }

        var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(part => part == ".."))
        {
            throw new InvalidDataException("Manifest path may not contain '..': " + path);
        }

        return string.Join("/", parts);
    }

    /// <summary>
    /// Manifest hashes are not checked for format here; a null hash becomes an empty field.
    /// </summary>
    private static string NormalizeSha256ForSigning(string sha256)
    {
        return (sha256 ?? string.Empty).Trim().ToLowerInvariant();
    }

    private static string NormalizeUpdaterSha256ForSigning(string sha256)
    {
        var normalized = RequireSingleLineValue(sha256, "sha256").ToLowerInvariant();
        // Uri.IsHexDigit accepts either case, so after lowercasing this only enforces the length
        // and the character set; for example, a 63-character value throws.
        if (normalized.Length != 64 || normalized.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidDataException("Updater release sha256 must contain exactly 64 hexadecimal characters.");
        }

        return normalized;
    }

    private static string RequireSingleLineValue(string value, string fieldName)
    {
        // CR and LF are tested on the raw value before trimming, so a trailing newline is rejected
        // rather than silently trimmed away.
        RejectCrLf(value, fieldName);
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw new InvalidDataException($"Updater release {fieldName} is missing.");
        }

        return normalized;
    }

    private static void RejectCrLf(string value, string fieldName)
    {
        if ((value ?? string.Empty).IndexOfAny(['\r', '\n']) >= 0)
        {
            throw new InvalidDataException($"Updater release {fieldName} may not contain CR or LF characters.");
        }
    }

    /// <summary>
    /// A null or relative value fails TryCreate and throws here; the scheme and host are checked
    /// afterwards by the caller.
    /// </summary>
    private static Uri ParseUpdaterUri(string value, string fieldName)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            throw new InvalidDataException($"Updater release {fieldName} is not a valid absolute URL.");
        }

        return uri;
    }
}
