namespace PrireNex;

/// <summary>One immutable identity for the updater executable build.</summary>
internal static class UpdaterBuildInfo
{
    /// <summary>
    /// The instance mutex name repeats this text as its own literal.
    /// </summary>
    public const string Product = "PrireNex";
    public const string Version = "1.1.3";
    public const long BuildNumber = 2026072401;
}
