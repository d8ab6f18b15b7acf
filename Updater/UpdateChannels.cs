/*
 * Defines the two update channel names, with Current equal to win10, and the stages an update
 * reports, ending in Completed or Failed.
 */
namespace SyneRex.Updates;

internal static class UpdateChannels
{
    internal const string Win7 = "win7";
    internal const string Win10 = "win10";
    internal const string Current = "win10";
}

internal enum UpdateStage
{
    CheckingManifest,
    Downloading,
    Verifying,
    ClosingHost,
    BackingUp,
    Installing,
    ConfirmingStartup,
    RollingBack,
    Completed,
    Failed,
}
