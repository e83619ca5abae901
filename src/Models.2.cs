namespace PrireNex;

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
