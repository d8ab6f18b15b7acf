using System.IO.Hashing;
using System.Reflection;
using SyneRex.McuStand;
using SyneRex.Stubs;
using SyneRex.Updates;

namespace SyneRex.Tests;

/// <summary>The MCU firmware update (McuFirmwareUpdateForm, McuFirmwareUpdater) against the MCU
/// stand-in's bootloader, and the rules a firmware image must pass first.</summary>
public sealed class McuFirmwareUpgradeTests
{
    // In a host process of its own: the form's awaits continue on the process's first UI thread.
    [Fact]
    public void SignedFirmwareIsDownloadedFlashedAfterAFailedVerifyAndItsVersionRuns() => OwnHostProcess.Run(
        typeof(McuFirmwareUpgradeTests), nameof(SignedFirmwareIsDownloadedFlashedAfterAFailedVerifyAndItsVersionRuns), () =>
    {
        using var standIn = new McuStandIn(new McuDevice.Options { FirmwareVersion = "1.0", CorruptImages = 1 });
        var (host, mcu) = (standIn.Host, standIn.Mcu);
        string release = TestFolders.Create();
        string name = $"app_24Y_V4.20_{Guid.NewGuid():N}.bin";
        try
        {
            byte[] image = ApplicationImage(1001);
            File.WriteAllBytes(Path.Combine(release, name), image);
            using var server = new UpdateServerStandIn(release);
            Directory.CreateDirectory(AppPaths.UpdatesDirectory); // as the host's start does
            var package = new FirmwareUpdatePackage
            {
                Url = $"https://127.0.0.1:{server.Port}/stable/{name}", SizeBytes = image.Length, Version = "4.20",
                Sha256 = BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(image)).Replace("-", ""),
                Crc32 = Crc32.HashToUInt32(image).ToString("X8"), HardwareVariant = "24Y",
            };
            var check = new UpdateCheckResult { IsOnline = true, Manifest = new UpdateManifest { McuFirmware = package } };
            Assert.Equal("1.0", Task.Run(() => McuFirmwareUpdater.QueryApplicationVersionAsync(host, CancellationToken.None)).Result);

            // The stand-in stores the first image with a flipped byte: FINISH is refused, the
            // record is aborted and the image is sent again from its start.
            using var form = new McuFirmwareUpdateForm(host, check, package);
            string outcome = RunToTheEnd(form);
            Assert.True(form.UpgradeSucceeded, outcome);
            Assert.Equal((true, "4.20"), (form.SessionReadyAfterUpgrade, form.RunningVersion));
            Assert.False(host.IsBootloaderMode);
            Assert.Equal(mcu.UidHex, host.McuUniqueId);
        }
        finally
        {
            File.Delete(AppPaths.GetUpdatePath(name));
            TestFolders.Delete(release);
        }
    }, watchdogSeconds: 120);

    // A progress report (the download's last) is still queued when the check after it fails (the
    // CRC): the window keeps the error.
    [Fact]
    public void AFailedUpdateShowsItsErrorNotAProgressReportQueuedBeforeIt() => OwnHostProcess.Run(
        typeof(McuFirmwareUpgradeTests), nameof(AFailedUpdateShowsItsErrorNotAProgressReportQueuedBeforeIt), () =>
    {
        Func<IProgress<McuFirmwareProgress>, Task<McuFirmwareUpgradeResult>> upgrade = progress =>
        {
            progress.Report(new McuFirmwareProgress { Percent = 100, Message = "正在下载 MCU 固件 V1.4：100%" });
            return Task.FromException<McuFirmwareUpgradeResult>(new InvalidDataException("MCU 固件 CRC32 与签名清单不一致。"));
        };
        using var form = (McuFirmwareUpdateForm)Activator.CreateInstance(typeof(McuFirmwareUpdateForm),
            BindingFlags.Instance | BindingFlags.NonPublic, null, [upgrade], null)!;

        Assert.Equal("MCU 固件升级失败：MCU 固件 CRC32 与签名清单不一致。", RunToTheEnd(form));
        Assert.False(form.UpgradeSucceeded);
    });

    [Fact]
    public void FirmwareFileNamesNameTheirVariantOnlyByWholeTokensAndCarryTheirVersion()
    {
        Assert.Equal(MCU_HARDWARE_VARIANT.Legacy24Y, MainForm.DetectFirmwareHardwareVariant(null, "app_24Y_V4.20.bin"));
        Assert.Equal(MCU_HARDWARE_VARIANT.Dalbezo32Y, MainForm.DetectFirmwareHardwareVariant("", "/fw/app-Dalbezo-4.20.bin"));
        // Only the URL's path counts; a token glued to others, a lone leading Dalbezo, or both
        // markers at once name no variant.
        Assert.Equal(MCU_HARDWARE_VARIANT.Unknown, MainForm.DetectFirmwareHardwareVariant(null, "https://h/fw/app.bin?model=24Y"));
        Assert.Equal(MCU_HARDWARE_VARIANT.Unknown, MainForm.DetectFirmwareHardwareVariant(null, "app24Yv4.bin"));
        Assert.Equal(MCU_HARDWARE_VARIANT.Unknown, MainForm.DetectFirmwareHardwareVariant(null, "Dalbezo_app.bin"));
        Assert.Equal(MCU_HARDWARE_VARIANT.Unknown, MainForm.DetectFirmwareHardwareVariant(null, "app_24Y_32Y.bin"));
        // A declared variant wins over an unmarked name and conflicts with a marked one.
        Assert.Equal(MCU_HARDWARE_VARIANT.Dalbezo32Y, MainForm.DetectFirmwareHardwareVariant("32Y", "app.bin"));
        Assert.Equal(MCU_HARDWARE_VARIANT.Unknown, MainForm.DetectFirmwareHardwareVariant("32Y", "app_24Y.bin"));

        Assert.Equal("4.20", MainForm.FirmwareFileNameVersion.Match("app_24Y_V4.20").Groups["version"].Value);
        Assert.Equal("1.2.3.4", MainForm.FirmwareFileNameVersion.Match("1.2.3.4-app").Groups["version"].Value);
        Assert.DoesNotMatch(MainForm.FirmwareFileNameVersion, "app_24Y_build4");
        Assert.DoesNotMatch(MainForm.FirmwareFileNameVersion, "appV4.20");
    }

    [Fact]
    public async Task OnlyAnApplicationImageOfTheRightSizeAndCrcIsWritten()
    {
        string folder = TestFolders.Create();
        try
        {
            string Write(string file, byte[] bytes)
            {
                string path = Path.Combine(folder, file);
                File.WriteAllBytes(path, bytes);
                return path;
            }

            byte[] image = ApplicationImage(2050);
            string application = Write("app.bin", image);
            FirmwareUpdatePackage package = await McuFirmwareUpdater.InspectLocalApplicationAsync(application, " v4.20", CancellationToken.None);
            Assert.Equal(("4.20", 2050L, Crc32.HashToUInt32(image).ToString("X8")), (package.Version, package.SizeBytes, package.Crc32));

            await Assert.ThrowsAsync<InvalidDataException>(() =>
                McuFirmwareUpdater.InspectLocalApplicationAsync(application, "4", CancellationToken.None));
            await Assert.ThrowsAsync<InvalidDataException>(() => McuFirmwareUpdater.InspectLocalApplicationAsync(
                Write("big.bin", ApplicationImage(294_913)), "4.20", CancellationToken.None));
            // A bootloader image starts at 0x08000000: its reset vector lies before the application.
            byte[] bootloader = ApplicationImage(2050);
            BitConverter.GetBytes(0x08000101u).CopyTo(bootloader, 4);
            await Assert.ThrowsAsync<InvalidDataException>(() => McuFirmwareUpdater.InspectLocalApplicationAsync(
                Write("boot.bin", bootloader), "4.20", CancellationToken.None));

            // A file that changed after it was checked is refused before anything is sent.
            image[100] ^= 1;
            File.WriteAllBytes(application, image);
            await Assert.ThrowsAsync<InvalidDataException>(() => McuFirmwareUpdater.UpgradeAsync(
                new SerialPortManager(), application, package, null, CancellationToken.None, McuFirmwareRunningVersionPolicy.ReportMismatch));
        }
        finally
        {
            TestFolders.Delete(folder);
        }
    }

    /// <summary>Shows the update window until its close button comes on (the update ended), then the
    /// messages queued by then run too; the outcome line it shows.</summary>
    private static string RunToTheEnd(McuFirmwareUpdateForm form)
    {
        form.Show();
        Button close = form.Controls.OfType<Button>().Single();
        for (var until = DateTime.UtcNow.AddSeconds(60); !close.Enabled && DateTime.UtcNow < until;)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        WindowDriver.Pump(0.3);
        return form.Controls.OfType<Label>().Single().Text;
    }

    /// <summary>An application image for 0x08008000: stack pointer in SRAM, a Thumb reset vector inside it.</summary>
    internal static byte[] ApplicationImage(int length)
    {
        var image = new byte[length];
        new Random(7).NextBytes(image);
        BitConverter.GetBytes(0x20008000u).CopyTo(image, 0);
        BitConverter.GetBytes(0x08008101u).CopyTo(image, 4);
        return image;
    }
}
