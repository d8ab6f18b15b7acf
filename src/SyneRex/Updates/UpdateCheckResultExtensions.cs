/*
 * Lets an update check result be reissued with a different message while keeping its other values.
 */
namespace SyneRex.Updates;

internal static class UpdateCheckResultExtensions
{
    internal static UpdateCheckResult WithMessage(this UpdateCheckResult source, string? message)
    {
        // Builds a new object rather than changing source, so the caller's result keeps its old
        // Message. The other listed properties are taken from source, a null message is accepted,
        // and a null source throws on the first property read.
        return new UpdateCheckResult
        {
            CanContinue = source.CanContinue,
            UpdateAvailable = source.UpdateAvailable,
            UpdateRequired = source.UpdateRequired,
            IsOnline = source.IsOnline,
            Message = message,
            CurrentVersion = source.CurrentVersion,
            LatestVersion = source.LatestVersion,
            Manifest = source.Manifest,
            SetupPackage = source.SetupPackage,
        };
    }
}
