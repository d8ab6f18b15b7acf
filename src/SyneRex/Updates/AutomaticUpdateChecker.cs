namespace SyneRex.Updates;

/// <summary>
/// Which results of the background update check MainForm acts on.
/// </summary>
internal static class AutomaticUpdateChecker
{
    /// <summary>
    /// A Host update the updater can install now: found online (only a manifest verified online
    /// can be handed to the updater) and with a Setup package.
    /// </summary>
    internal static bool IsEligibleHostUpdate(UpdateCheckResult? result) =>
        result is { UpdateAvailable: true, IsOnline: true, SetupPackage: not null };

    /// <summary>
    /// A required update (below the minimum version, or mandatory) opens the update dialog at once
    /// instead of only showing the badge.
    /// </summary>
    internal static bool ShouldQuicklyUpdateHost(UpdateCheckResult? result) =>
        IsEligibleHostUpdate(result) && result!.UpdateRequired;
}
