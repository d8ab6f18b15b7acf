using System.Collections.Concurrent;
using SyneRex.McuStand;
using SyneRex.Updates;

namespace SyneRex.Tests;

/// <summary>The MCU firmware upgrade through the bootloader, against the MCU stand-in.</summary>
public sealed class McuFirmwareUpgradeTests
{
    [Fact]
    public async Task FirmwareIsFlashedThroughTheBootloaderAndTheNewVersionRuns()
    {
        var toHost = new BlockingCollection<byte[]>();
        using var mcu = new McuDevice(new McuDevice.Options { FirmwareVersion = "1.0" }, toHost.Add);
        var host = new SerialPortManager(0, "stand-in", "TCP stand-in", () => true, mcu.Receive);
        var feeder = new Thread(() =>
        {
            foreach (byte[] bytes in toHost.GetConsumingEnumerable())
                host.FeedExternalData(bytes);
        }) { IsBackground = true };
        feeder.Start();
        mcu.LinkUp(McuWireLayout.HostSerialUartPort, announceIdentity: false);
        string folder = Path.Combine(Path.GetTempPath(), "mcu-upgrade-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // An application image for 0x08008000: stack pointer in SRAM, a Thumb reset vector inside it.
            var image = new byte[1001];
            new Random(7).NextBytes(image);
            BitConverter.GetBytes(0x20008000u).CopyTo(image, 0);
            BitConverter.GetBytes(0x08008101u).CopyTo(image, 4);
            string file = Path.Combine(folder, "app.bin");
            File.WriteAllBytes(file, image);
            Assert.Equal("1.0", await McuFirmwareUpdater.QueryApplicationVersionAsync(host, CancellationToken.None));

            var package = await McuFirmwareUpdater.InspectLocalApplicationAsync(file, "v2.1", CancellationToken.None);
            var result = await McuFirmwareUpdater.UpgradeAsync(host, file, package, null, CancellationToken.None,
                McuFirmwareRunningVersionPolicy.RequireMatch);

            Assert.Equal((true, "2.1", true), (result.SessionReadyAfterUpgrade, result.RunningVersion, result.RunningVersionMatchesTarget));
            Assert.False(host.IsBootloaderMode);
            Assert.Equal(mcu.UidHex, host.McuUniqueId);
        }
        finally
        {
            toHost.CompleteAdding();
            Directory.Delete(folder, true);
        }
    }
}
