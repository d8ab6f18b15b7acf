/*
 * Byte constants for the axis indices X through B (0 to 8), and for motion direction, where
 * positive is 1 and negative is 0.
 */
namespace SyneRex;

public static class Motor
{
    public const byte AxisX = 0;
    public const byte AxisY = 1;
    public const byte AxisZ = 2;
    public const byte AxisR = 3;
    public const byte AxisU = 4;
    public const byte AxisV = 5;
    public const byte AxisW = 6;
    public const byte AxisA = 7;
    public const byte AxisB = 8;
    public const byte DirPositive = 1;
    public const byte DirNegtive = 0;
}
