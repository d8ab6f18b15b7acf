/*
 * Carries one update stage with optional byte counts and detail text.
 */
namespace SyneRex.Updates;

internal sealed record UpdateProgress(
    UpdateStage Stage,
    long DownloadedBytes = 0,
    long TotalBytes = 0,
    string? Detail = null)
{
    /// <summary>
    /// Only downloads with a positive total get a value, truncated and clamped: 1,536 of 4,096
    /// bytes gives 37.
    /// </summary>
    internal int? Percentage => Stage == UpdateStage.Downloading && TotalBytes > 0
        ? (int)Math.Clamp(DownloadedBytes / (double)TotalBytes * 100.0, 0, 100)
        : null;
}
