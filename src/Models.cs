using System;

namespace PrireNex;

/// <summary>
/// Byte counts default to zero, so a report may carry only status text.
/// </summary>
internal sealed record SelfUpdateProgress(
    string? Status,
    string? Detail,
    long BytesDone = 0,
    long BytesTotal = 0);

// Records an updater release that failed, with the reason and the time of failure.
internal sealed record FailedUpdaterRelease(
    long BuildNumber,
    string? Version,
    string? Sha256,
    bool Mandatory,
    string? FallbackUrl,
    string? Reason,
    DateTimeOffset FailedAtUtc);

/// <summary>
/// Records an accepted updater release, without a reason or fallback link.
/// </summary>
internal sealed record AcceptedUpdaterRelease(
    long BuildNumber,
    string? Version,
    string? Sha256,
    DateTimeOffset AcceptedAtUtc);

internal enum PatchFileState
{
    Current,
    Missing,
    Outdated
}

/// <summary>
/// Only Continue lets startup go on to the main window.
/// </summary>
internal enum SelfUpdateCheckOutcome
{
    Continue,
    HandoffStarted,
    MandatoryUpdateBlocked
}

/// <summary>
/// One file of a patch manifest or one bundle of a bundle manifest.
/// </summary>
internal sealed record ManifestEntry(string Path, long Size, string Sha256);

internal sealed record PatchManifest(
    string Version,
    string BaseUrl,
    ManifestEntry[] Files,
    string SignatureAlgorithm,
    string Signature);

internal sealed record BundleManifest(
    string Version,
    string BaseUrl,
    ManifestEntry[] Bundles,
    string SignatureAlgorithm,
    string Signature);

internal sealed record UpdaterReleaseManifest(
    int SchemaVersion,
    string Product,
    long BuildNumber,
    string Version,
    string DownloadUrl,
    long Size,
    string Sha256,
    string FallbackUrl,
    bool Mandatory,
    string SignatureAlgorithm,
    string Signature);
