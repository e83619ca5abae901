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
