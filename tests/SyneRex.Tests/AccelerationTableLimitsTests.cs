/*
 * Checks that AccelerationTableLimits.Calculate flags a top speed the table cannot reach,
 * reporting the reachable speed and the acceleration needed, and leaves a reachable speed
 * unadjusted.
 */
namespace SyneRex.Tests;

public sealed class AccelerationTableLimitsTests
{
    [Fact]
    public void RateBeyondTheTableIsFlaggedWithBothLimits()
    {
        // 4096 one-pulse entries from 1000 pulse/s at 32000 pulse/s² end at sqrt(1000² + 2·32000·4096).
        var beyond = AccelerationTableLimits.Calculate(1000, 20000, 32000);
        var within = AccelerationTableLimits.Calculate(1000, 16000, 32000);

        Assert.True(beyond.Adjusted);
        Assert.Equal(16221u, beyond.MaxSpeedPulsesPerSecond);
        // Reaching 20000 within 4096 pulses needs (20000² − 1000²) / (2·4096) = 48706.05, which is
        // reported rounded up.
        Assert.Equal(48707u, beyond.MinAccelerationPulsesPerSecond2);
        Assert.False(within.Adjusted);
    }
}
