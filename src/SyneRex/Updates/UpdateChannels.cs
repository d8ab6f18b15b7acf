/*
 * Update channel names, with Current set to the win10 channel.
 */
namespace SyneRex.Updates;

internal static class UpdateChannels
{
    internal const string Win7 = "win7";
    internal const string Win10 = "win10";
    internal const string Current = Win10;
}
