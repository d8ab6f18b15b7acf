namespace SyneRex;

/// <summary>
/// Limits of the MCU acceleration table: 4096 entries, one per pulse, from the start rate up. A
/// constant acceleration a from the start rate v0 reaches after n pulses the rate
/// sqrt(v0² + 2·a·n), so the table caps the top speed at a given acceleration and, for a given top
/// speed, the lowest acceleration that still reaches it within the table.
/// </summary>
internal static class AccelerationTableLimits
{
    public const int TableEntries = 4096;

    internal readonly record struct Result(bool Adjusted, uint MaxSpeedPulsesPerSecond, uint MinAccelerationPulsesPerSecond2);

    public static Result Calculate(uint startRateHz, uint maxRateHz, uint accelerationPulsesPerSecond2)
    {
        double start = startRateHz;
        double maxSpeed = Math.Sqrt(start * start + 2.0 * accelerationPulsesPerSecond2 * TableEntries);
        double target = Math.Max(maxRateHz, startRateHz);
        double minAcceleration = (target * target - start * start) / (2.0 * TableEntries);
        uint maxSpeedPulses = (uint)Math.Min(uint.MaxValue, Math.Floor(maxSpeed));
        uint minAccelerationPulses = (uint)Math.Min(uint.MaxValue, Math.Ceiling(minAcceleration));
        return new Result(maxRateHz > maxSpeedPulses, maxSpeedPulses, minAccelerationPulses);
    }
}
