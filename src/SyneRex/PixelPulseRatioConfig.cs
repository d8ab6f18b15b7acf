/*
 * Holds a pixel base and a pulse base; the defaults pair 480 pixels with 1600 pulses.
 */
#nullable enable

namespace SyneRex;

public class PixelPulseRatioConfig
{
    public double PixelBase { get; set; }
    public double PulseBase { get; set; }

    public static PixelPulseRatioConfig CreateDefault()
    {
        return new PixelPulseRatioConfig
        {
            PixelBase = 480.0,
            PulseBase = 1600.0
        };
    }
}
