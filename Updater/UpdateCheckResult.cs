/*
 * Init-only result of an update check, carrying continue, availability and requirement flags,
 * online state, both versions, a message and the selected manifest and setup package.
 */
namespace SyneRex.Updates;

internal sealed class UpdateCheckResult
{
    internal bool CanContinue { get; init; }
    internal bool UpdateAvailable { get; init; }
    internal bool UpdateRequired { get; init; }
    internal bool IsOnline { get; init; }
    internal string Message { get; init; } = string.Empty;
    internal string CurrentVersion { get; init; } = string.Empty;
    internal string LatestVersion { get; init; } = string.Empty;
    internal UpdateManifest? Manifest { get; init; }
    internal UpdatePackage? SetupPackage { get; init; }
}
