/*
 * Writes an MCU user-program image into flash over a serial or BLE link by driving a Bootloader
 * command protocol, and reads back the running application version. InspectLocalApplicationAsync
 * checks a BIN file up front. UpgradeAsync checks it again against the package CRC, turns off
 * auto-reconnect and hands off to UpgradeCore. UpgradeCore enters the Bootloader, sends BEGIN,
 * streams DATA frames from the device-reported resume offset, confirms with FINISH, then sends RUN
 * and re-handshakes. Every step shares the SerialPortManager's last-result state (LastSyncError,
 * LastResultReceived, the payload snapshot), so each response must be read right after its
 * SendCommandSync call.
 */
#nullable enable
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace SyneRex.Updates;

/// <summary>
/// Filled in at the end of UpgradeCore to report whether the HOST session came back and which
/// version the MCU is actually running.
/// </summary>
internal sealed class McuFirmwareUpgradeResult
{
    /// <summary>
    /// True only when the application handshake succeeded and a version string was also read back.
    /// </summary>
    internal bool SessionReadyAfterUpgrade { get; init; }

    internal string? RunningVersion { get; init; }

    /// <summary>
    /// True only for the Matched outcome of EvaluateRunningVersionValidation; a mismatch allowed by
    /// policy leaves it false.
    /// </summary>
    internal bool RunningVersionMatchesTarget { get; init; }
}

/// <summary>
/// Progress record passed to IProgress; Percent is held at or below 99 until the final success
/// report sets 100.
/// </summary>
internal sealed class McuFirmwareProgress
{
    internal int Percent { get; init; }

    internal string Message { get; init; } = string.Empty;
}

/// <summary>
/// Parsed view of the BootInfo reply built by TryQueryBootloader: bytes 1–3 are flags, 4–15 are
/// three big-endian uint32 values, and 16–31 hold a NUL-terminated ASCII version.
/// </summary>
internal sealed class McuBootloaderInfo
{
    internal byte State { get; init; }

    internal bool ApplicationValid { get; init; }

    internal bool BootloaderWriteProtected { get; init; }

    internal uint ImageSize { get; init; }

    internal uint ImageCrc32 { get; init; }

    /// <summary>
    /// Byte offset at which the Bootloader expects the next DATA frame; always validated as even
    /// and no larger than the image.
    /// </summary>
    internal uint ResumeOffset { get; init; }

    internal string Version { get; init; } = string.Empty;
}

/// <summary>
/// 通过串口或 BLE 通道使用 Bootloader 协议，将 MCU 用户程序映像写入
/// 用户 Flash。Bootloader 本体受硬件写保护，不能被此升级器修改。
/// </summary>
internal static class McuFirmwareUpdater
{
    /// <summary>
    /// Command identifiers sent as the first argument of SendCommandSync; 45 and 46 are handled by
    /// the running application, and 112–117 by the Bootloader.
    /// </summary>
    private const byte FirmwareInfoCommand = 45;
    private const byte EnterBootloaderCommand = 46;
    private const byte BootInfoCommand = 112;
    private const byte BootBeginCommand = 113;
    private const byte BootDataCommand = 114;
    private const byte BootFinishCommand = 115;
    private const byte BootAbortCommand = 116;
    private const byte BootRunCommand = 117;
    /// <summary>
    /// DATA chunks never cross a multiple of this size, so each frame writes into a single flash
    /// page.
    /// </summary>
    private const int FlashPageBytes = 2048;
    /// <summary>
    /// Largest firmware slice per DATA frame; BLE falls back to 64 bytes when the negotiated GATT
    /// payload cannot carry 176 plus the 11-byte frame overhead.
    /// </summary>
    private const int DataBytesMaximum = 176;
    private const int BluetoothFallbackDataBytesMaximum = 64;
    private const int BootDataFrameBytesWithoutFirmwareData = 11;
    private const int BluetoothDataAttemptMaximum = 3;
    private const int BluetoothDataRetryDelayMs = 250;
    /// <summary>
    /// Largest accepted image, 294,912 bytes (288 KiB).
    /// </summary>
    private const int ApplicationBytesMaximum = 294_912;
    /// <summary>
    /// The image must be linked to run from this address, 32 KiB above the usual 0x0800_0000 flash
    /// start, which leaves the region below it for the Bootloader.
    /// </summary>
    private const uint ApplicationBaseAddress = 0x0800_8000;
    /// <summary>
    /// Inclusive range the initial stack pointer must fall in for InspectLocalApplicationAsync to
    /// accept the image.
    /// </summary>
    private const uint SramBaseAddress = 0x2000_0000;
    private const uint SramEndAddress = 0x2001_0000;
    /// <summary>
    /// One normal pass plus one full re-send after ABORT when FINISH is explicitly NAKed.
    /// </summary>
    private const int FullImageAttemptMaximum = 2;
    private const int BootInfoTimeoutMs = 2500;

    /// <summary>
    /// Upper bound for waiting on a broken BLE link in TryRecoverBootloaderAfterTransferFailure,
    /// taken from the BLE service.
    /// </summary>
    internal static TimeSpan BluetoothTransferRecoveryTimeout => BluetoothCentralService.MaximumRecoveryDuration;

    /// <summary>
    /// 复核已选择的 BIN 文件，供对话框在“打开文件”时提前拒绝；实际传输仍由
    /// UpgradeAsync 再次校验。
    /// </summary>
    internal static async System.Threading.Tasks.Task<FirmwareUpdatePackage> InspectLocalApplicationAsync(
        string firmwarePath,
        string version,
        System.Threading.CancellationToken cancellationToken)
    {
        // The minimum of 8 bytes is needed because the first two little-endian words of a Cortex-M
        // vector table are read next.
        byte[] image = await File.ReadAllBytesAsync(firmwarePath, cancellationToken);
        if (image.Length < 8 || image.Length > ApplicationBytesMaximum)
        {
            throw new InvalidDataException("所选文件大小不符合 MCU 用户程序映像要求。");
        }

        // Word 0 is the initial stack pointer and word 1 is the reset handler address, whose low
        // bit must be set to mark Thumb code.
        uint stackPointer = BitConverter.ToUInt32(image, 0);
        uint rawResetVector = BitConverter.ToUInt32(image, 4);
        uint resetVector = rawResetVector & ~1U;
        // Example: a 4096-byte image ends at 0x0800_9000, so a reset vector of 0x0800_8101 (masked
        // to 0x0800_8100) passes, while an even value, or one at or beyond the end, is rejected.
        uint applicationEndAddress = (uint)(ApplicationBaseAddress + image.Length);
        if (stackPointer < SramBaseAddress || stackPointer > SramEndAddress ||
            (rawResetVector & 1U) == 0U ||
            resetVector < ApplicationBaseAddress ||
            resetVector >= applicationEndAddress)
        {
            throw new InvalidDataException("所选 BIN 不是从 0x08008000 开始的 MCU 用户程序，已拒绝升级。请勿选择 Bootloader 文件。");
        }

        // Example: " v4.20 " becomes "4.20"; the pattern allows two to four dot-separated numeric
        // parts, and the result must fit the 16-byte version field that BEGIN sends.
        string normalizedVersion = version.Trim().TrimStart('v', 'V');
        byte[] versionBytes = System.Text.Encoding.ASCII.GetBytes(normalizedVersion);
        if (versionBytes.Length == 0 || versionBytes.Length > 16 ||
            !Regex.IsMatch(normalizedVersion, "^[0-9]+(?:\\.[0-9]+){1,3}$"))
        {
            throw new InvalidDataException("MCU 固件版本号格式无效，例如应为 4.20。");
        }

        // The CRC is stored as 8 uppercase hex digits, which UpgradeAsync parses back with
        // NumberStyles.HexNumber.
        return new FirmwareUpdatePackage
        {
            Version = normalizedVersion,
            SizeBytes = image.Length,
            Sha256 = Convert.ToHexString(SHA256.HashData(image)).ToLowerInvariant(),
            Crc32 = ComputeCrc32(image).ToString("X8", CultureInfo.InvariantCulture),
        };
    }

    /// <summary>
    /// Asks the running application for its version and throws on a failed send or a malformed
    /// reply; TryQueryApplicationVersion is the retrying variant that returns null instead.
    /// </summary>
    internal static async System.Threading.Tasks.Task<string> QueryApplicationVersionAsync(
        SerialPortManager serial,
        System.Threading.CancellationToken cancellationToken)
    {
        return await System.Threading.Tasks.Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!serial.SendCommandSync(FirmwareInfoCommand, Array.Empty<byte>(), BootInfoTimeoutMs))
            {
                throw new IOException($"读取 MCU 固件版本失败：{serial.LastSyncError}");
            }

            byte[] payload = serial.GetLastResultPayloadSnapshot();
            // Expected layout: status byte 1, length byte 1–16, then exactly that many ASCII
            // bytes; for example "4.20" arrives as 01 04 followed by four characters, six bytes in
            // total.
            if (payload.Length < 3 || payload[0] != 1 || payload[1] == 0 || payload[1] > 16 ||
                payload.Length != 2 + payload[1])
            {
                throw new InvalidDataException("MCU 固件版本响应无效。");
            }

            return System.Text.Encoding.ASCII.GetString(payload, 2, payload[1]);
        }, cancellationToken);
    }

    /// <summary>
    /// Finds a local BIN that matches the interrupted image the Bootloader is still recording, so
    /// an upgrade can be resumed; returns null when there is nothing to match.
    /// </summary>
    internal static async System.Threading.Tasks.Task<string?> FindRecoveryApplicationAsync(
        SerialPortManager serial,
        System.Collections.Generic.IEnumerable<string> directories,
        System.Threading.CancellationToken cancellationToken)
    {
        McuBootloaderInfo? info = await System.Threading.Tasks.Task.Run(() => TryQueryBootloader(serial, BootInfoTimeoutMs), cancellationToken)
            .ConfigureAwait(false);
        // No reply, the Idle state or a zero recorded size means there is no partial image to
        // match against.
        if (info is null || info.State == (byte)FirmwareUpdateSessionState.Idle || info.ImageSize == 0)
        {
            return null;
        }

        return await System.Threading.Tasks.Task.Run(async () =>
        {
            // Directories are de-duplicated ignoring case, and inside each one the newest files
            // are tried first, so the most recently written match wins.
            foreach (string directory in directories.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!Directory.Exists(directory))
                {
                    continue;
                }

                foreach (string candidate in Directory.EnumerateFiles(directory, "*.bin")
                             .OrderByDescending(File.GetLastWriteTimeUtc))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        var fileInfo = new FileInfo(candidate);
                        // The cheap length check against the recorded size comes before reading
                        // the whole file and computing its CRC.
                        if (fileInfo.Length != info.ImageSize)
                        {
                            continue;
                        }

                        byte[] image = await File.ReadAllBytesAsync(candidate, cancellationToken).ConfigureAwait(false);
                        if (image.Length == info.ImageSize && ComputeCrc32(image) == info.ImageCrc32)
                        {
                            return candidate;
                        }
                    }
                    catch (IOException)
                    {
                        // 跳过无法读取的文件，继续查找 CRC 匹配项。
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // 同上，继续扫描其余候选文件。
                    }
                }
            }

            return null;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>清除 Bootloader 中的升级记录，并确认升级状态和续传偏移已归零。</summary>
    internal static async System.Threading.Tasks.Task ClearUpgradeRecordAsync(
        SerialPortManager serial,
        System.Threading.CancellationToken cancellationToken)
    {
        await System.Threading.Tasks.Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // 不能基于 UI 中的陈旧标志直接发送 ABORT；先重新确认目标确实是
            // Bootloader，否则任意已打开的工具栏串口都可能收到清除用户确认信息的命令。
            if (!serial.IsBootloaderMode && !serial.TryDetectBootloader(BootInfoTimeoutMs))
            {
                throw new InvalidOperationException("MCU 当前不在 Bootloader 模式，不能清除升级记录。");
            }

            if (!serial.SendCommandSync(BootAbortCommand, Array.Empty<byte>(), 12_000))
            {
                throw new IOException($"Bootloader 清除升级记录失败：{serial.LastSyncError}");
            }

            // 不能只信任 ABORT 应答；随后重新读取 BootInfo，确认续传偏移已回到从头写入。
            cancellationToken.ThrowIfCancellationRequested();
            if (serial.TryDetectBootloader(3000) &&
                serial.BootloaderState == (byte)FirmwareUpdateSessionState.Idle &&
                serial.BootloaderResumeOffset == 0)
            {
                return;
            }

            throw new InvalidDataException("Bootloader 已响应清除指令，但未确认升级状态和续传偏移已归零。");
        }, cancellationToken);
    }

    /// <summary>
    /// 以可恢复块的方式逐包写入并最终执行 CRC 验证，同时禁止本次写入触发 HOST
    /// 自动重连，以免打开程序版串口后破坏刷新流程。
    /// </summary>
    internal static async System.Threading.Tasks.Task<McuFirmwareUpgradeResult> UpgradeAsync(
        SerialPortManager serial,
        string firmwarePath,
        FirmwareUpdatePackage package,
        IProgress<McuFirmwareProgress>? progress,
        System.Threading.CancellationToken cancellationToken,
        McuFirmwareRunningVersionPolicy versionPolicy)
    {
        byte[] image = await File.ReadAllBytesAsync(firmwarePath, cancellationToken);
        // Only the size is checked here, not the vector table; a CRC mismatch with the package
        // stops the upgrade before the device is touched.
        if (image.Length == 0 || image.Length > ApplicationBytesMaximum)
        {
            throw new InvalidDataException("MCU 固件映像大小超出应用分区。 ");
        }

        uint expectedCrc = uint.Parse(package.Crc32, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        if (ComputeCrc32(image) != expectedCrc)
        {
            throw new InvalidDataException("MCU 固件 CRC32 与签名清单不一致。");
        }

        // Auto-reconnect is turned off and the in-progress flag set for the whole transfer, and
        // both are restored in finally even when UpgradeCore throws or is cancelled.
        bool reconnectWasEnabled = serial.AutoReconnectEnabled;
        serial.AutoReconnectEnabled = false;
        serial.IsFirmwareUpdateInProgress = true;
        try
        {
            return await System.Threading.Tasks.Task.Run(
                () => UpgradeCore(serial, image, package.Version, expectedCrc, progress, cancellationToken, versionPolicy),
                cancellationToken);
        }
        finally
        {
            serial.IsFirmwareUpdateInProgress = false;
            serial.AutoReconnectEnabled = reconnectWasEnabled;
        }
    }

    /// <summary>
    /// Runs on a worker thread and blocks on each command. Per attempt it sends BEGIN, writes DATA
    /// from the returned offset to the end, then FINISH; after that it sends RUN and restores the
    /// session. Throwing leaves the Bootloader's resume record in place so a later run can
    /// continue.
    /// </summary>
    private static McuFirmwareUpgradeResult UpgradeCore(
        SerialPortManager serial,
        byte[] image,
        string version,
        uint expectedCrc,
        IProgress<McuFirmwareProgress>? progress,
        System.Threading.CancellationToken cancellationToken,
        McuFirmwareRunningVersionPolicy versionPolicy)
    {
        EnsureBootloaderReady(serial, progress, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        // Encodes the version again because it goes into BEGIN's one-byte length field followed by
        // the text.
        byte[] versionBytes = System.Text.Encoding.ASCII.GetBytes(version);
        if (versionBytes.Length == 0 || versionBytes.Length > 16)
        {
            throw new InvalidDataException("发布版本号不适合 MCU 固件协议。");
        }

        bool finished = false;
        string finishError = string.Empty;
        int reportedPercent = -1;
        // BLE is detected either from the transport kind or from the MCU reporting its UART as the
        // Bluetooth one; either case enables same-offset retries and the smaller fallback chunk.
        bool isBluetoothTransport = serial.TransportKind == MachineTransportKind.Bluetooth ||
            serial.McuUartRole == MCU_UART_ROLE.BluetoothUART;
        int dataBytesMaximum = DataBytesMaximum;
        if (isBluetoothTransport)
        {
            // GATT 负载不足以容纳完整数据帧时退回较小分包。
            dataBytesMaximum = serial.BluetoothGattPayloadMaximum is int gattPayload &&
                gattPayload >= DataBytesMaximum + BootDataFrameBytesWithoutFirmwareData
                ? DataBytesMaximum
                : BluetoothFallbackDataBytesMaximum;
        }

        for (int imageAttempt = 0; imageAttempt < FullImageAttemptMaximum; imageAttempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // BEGIN payload: image size (uint32 BE), CRC (uint32 BE), version length, version
            // bytes; for example "4.20" gives a 13-byte payload.
            byte[] beginPayload = new byte[9 + versionBytes.Length];
            WriteUInt32Be(beginPayload, 0, (uint)image.Length);
            WriteUInt32Be(beginPayload, 4, expectedCrc);
            beginPayload[8] = (byte)versionBytes.Length;
            versionBytes.CopyTo(beginPayload, 9);

            bool began = false;
            string beginError = string.Empty;
            // Up to three sends 150 ms apart, but only while no reply at all arrives; a received
            // reply that is not success counts as a definite refusal, so retrying stops.
            for (int beginAttempt = 0; beginAttempt < 3 && !began; beginAttempt++)
            {
                began = serial.SendCommandSync(BootBeginCommand, beginPayload, 5000);
                if (began)
                {
                    break;
                }

                beginError = serial.LastSyncError;
                if (serial.LastResultReceived)
                {
                    break;
                }

                System.Threading.Thread.Sleep(150);
            }

            if (!began)
            {
                throw new IOException($"Bootloader BEGIN 失败：{beginError}");
            }

            byte[] beginResult = serial.GetLastResultPayloadSnapshot();
            if (beginResult.Length != 4)
            {
                throw new InvalidDataException("Bootloader BEGIN 响应无效。");
            }

            // BEGIN replies with the offset to resume from; zero means start from the beginning.
            uint offset = ReadUInt32Be(beginResult, 0);
            ValidateResumeOffset(offset, image.Length);
            // On the second pass ABORT has just been sent, so any non-zero resume offset means the
            // record was not cleared and continuing would mix old and new data.
            if (imageAttempt > 0 && offset != 0)
            {
                throw new InvalidDataException($"ABORT 后 Bootloader BEGIN 仍返回续传偏移 {offset}，已停止升级。");
            }

            while (offset < image.Length)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Example: at offset 2000 only 48 bytes remain in the 2048-byte page, so the chunk
                // is 48 even though 176 would be allowed.
                int availableInPage = FlashPageBytes - (int)(offset % FlashPageBytes);
                int remaining = image.Length - (int)offset;
                int chunkLength = Math.Min(dataBytesMaximum, Math.Min(availableInPage, remaining));
                // Keeps every chunk except the final one even in length, so the next offset stays
                // even, as ValidateResumeOffset requires.
                if ((chunkLength & 1) != 0 && chunkLength != remaining)
                {
                    chunkLength--;
                }

                // DATA payload: target offset (uint32 BE) followed by the slice; the device
                // replies with the next offset it expects.
                byte[] dataPayload = new byte[4 + chunkLength];
                WriteUInt32Be(dataPayload, 0, offset);
                Buffer.BlockCopy(image, (int)offset, dataPayload, 4, chunkLength);
                uint expectedNextOffset = offset + (uint)chunkLength;
                bool requestAccepted = false;
                string dataError = string.Empty;

                // 仅 BLE 链路在同一 offset 上重试数据帧；其他链路失败后直接读取续传位置。
                int dataAttemptMaximum = isBluetoothTransport ? BluetoothDataAttemptMaximum : 1;
                for (int dataAttempt = 0;
                     dataAttempt < dataAttemptMaximum && !requestAccepted;
                     dataAttempt++)
                {
                    // The response snapshot is read whether or not the send succeeded, because a
                    // rejected or incomplete exchange can still carry the device's current offset.
                    bool accepted = serial.SendCommandSync(BootDataCommand, dataPayload, 3500);
                    byte[] response = serial.GetLastResultPayloadSnapshot();
                    if (response.Length == 4)
                    {
                        uint confirmedOffset = ReadUInt32Be(response, 0);
                        if (accepted)
                        {
                            if (confirmedOffset != expectedNextOffset)
                            {
                                throw new InvalidDataException("Bootloader 返回了不连续的写入偏移。");
                            }

                            offset = confirmedOffset;
                            requestAccepted = true;
                            break;
                        }

                        if (serial.LastResultReceived && confirmedOffset == expectedNextOffset)
                        {
                            // 响应丢失但设备已提交同一数据帧，仍按确认偏移前进。
                            offset = confirmedOffset;
                            requestAccepted = true;
                            break;
                        }
                        // An offset equal to the current one means the frame was not written and
                        // can be retried; any other value means the two sides disagree about the
                        // image state.
                        if (serial.LastResultReceived && confirmedOffset != offset)
                        {
                            throw new InvalidDataException(
                                $"Bootloader 返回了异常写入偏移 {confirmedOffset}，期望 {offset} 或 {expectedNextOffset}。");
                        }
                    }

                    // Falls through to here when there is no 4-byte reply or the offset is
                    // unchanged; BLE waits 250 ms and resends the same frame, while other links go
                    // straight to recovery.
                    dataError = serial.LastSyncError;
                    if (dataAttempt + 1 < dataAttemptMaximum)
                    {
                        progress?.Report(new McuFirmwareProgress
                        {
                            Percent = Math.Clamp((int)(offset * 100L / (uint)image.Length), 0, 99),
                            Message = $"BLE 数据帧未确认，正在重试同一偏移 {offset}（{dataAttempt + 2}/{dataAttemptMaximum}）…",
                        });
                        System.Threading.Thread.Sleep(BluetoothDataRetryDelayMs);
                    }
                }

                // After every attempt has failed, the device's persistent BootInfo record decides
                // where to continue; if it cannot be read, the transfer throws and the record is
                // left in place for a later resume.
                if (!requestAccepted)
                {
                    var recovered = TryRecoverBootloaderAfterTransferFailure(serial, isBluetoothTransport, progress, cancellationToken);
                    if (recovered == null)
                    {
                        throw new IOException($"固件传输中断：{dataError}。重新打开升级功能后会从最后完整页续传。");
                    }

                    ValidateRecoveredTransfer(recovered, image.Length, expectedCrc, version);
                    ValidateResumeOffset(recovered.ResumeOffset, image.Length);
                    offset = recovered.ResumeOffset;
                }

                // Held at or below 99 until the run succeeds, and reported only when the whole
                // percent changes; for example, 147,456 of 294,912 bytes gives 50.
                int percent = Math.Clamp((int)(offset * 100L / (uint)image.Length), 0, 99);
                if (percent != reportedPercent)
                {
                    reportedPercent = percent;
                    progress?.Report(new McuFirmwareProgress
                    {
                        Percent = percent,
                        Message = isBluetoothTransport
                            ? $"正在写入 MCU 固件（BLE 可靠模式 {dataBytesMaximum}B）：{percent}%（{offset}/{image.Length} 字节）"
                            : $"正在写入 MCU 固件：{percent}%（{offset}/{image.Length} 字节）",
                    });
                }
            }

            progress?.Report(new McuFirmwareProgress { Percent = 99, Message = "正在校验完整 MCU 映像…" });
            // FINISH makes the Bootloader check the whole image; on success the outer attempt loop
            // ends.
            if (serial.SendCommandSync(BootFinishCommand, Array.Empty<byte>(), 12_000))
            {
                finished = true;
                break;
            }

            finishError = serial.LastSyncError;
            // Only an explicit NAK counts as a failed check; that case alone clears the record and
            // restarts from offset 0 when an attempt is left.
            bool verificationFailed = serial.LastResultReceived &&
                serial.LastResultStatus == RESULT_STATUS.RESULT_STATUS_NAK;
            if (verificationFailed && imageAttempt + 1 < FullImageAttemptMaximum)
            {
                progress?.Report(new McuFirmwareProgress { Percent = 0, Message = "MCU 最终校验明确失败，正在清除旧续传记录并完整重传…" });
                if (!serial.SendCommandSync(BootAbortCommand, Array.Empty<byte>(), 12_000))
                {
                    throw new IOException($"MCU 最终校验失败，且清除升级记录失败：{serial.LastSyncError}");
                }
                continue;
            }
            // With no reply at all, FINISH may still have been carried out, so BootInfo is asked
            // whether the exact image is committed; ABORT is never sent here, so a valid image is
            // not thrown away.
            if (!serial.LastResultReceived)
            {
                var ambiguousInfo = TryQueryBootloader(serial, BootInfoTimeoutMs);
                if (IsCommittedImage(ambiguousInfo, image.Length, expectedCrc, version))
                {
                    finished = true;
                    break;
                }

                string state = ambiguousInfo is null
                    ? "Bootloader 状态也无法读取"
                    : $"Bootloader 状态={ambiguousInfo.State}，续传偏移={ambiguousInfo.ResumeOffset}";
                throw new IOException($"MCU FINISH 应答未确认：{finishError}；{state}。为避免破坏可能已有效的固件，未执行 ABORT。");
            }

            if (verificationFailed)
            {
                throw new IOException($"MCU 完整重传后最终校验仍失败：{finishError}。请检查 MCU Flash、供电和串口通信。");
            }

            throw new IOException($"MCU FINISH 被拒绝：{finishError}。未执行 ABORT。");
        }

        if (!finished)
        {
            throw new IOException($"MCU 固件最终校验失败：{finishError}");
        }

        // A failed RUN is not fatal by itself, because the reply can be lost while the MCU resets
        // into the application; its error is kept only for later messages.
        bool runAccepted = serial.SendCommandSync(BootRunCommand, Array.Empty<byte>(), 3000);
        string runError = runAccepted ? string.Empty : serial.LastSyncError;
        serial.IsBootloaderMode = false;
        progress?.Report(new McuFirmwareProgress { Percent = 99, Message = "MCU 已启动，正在重新注册当前 HOST 通道并核对版本…" });
        bool sessionRestored = TryRestoreApplicationProtocolSession(serial, cancellationToken);
        string? runningVersion = sessionRestored ? TryQueryApplicationVersion(serial, cancellationToken) : null;
        // No version from the application, a failed RUN and a Bootloader that still answers with a
        // valid application together show the MCU never left the Bootloader.
        if (runningVersion is null && !runAccepted &&
            TryQueryBootloader(serial, 1800)?.ApplicationValid == true)
        {
            serial.IsBootloaderMode = true;
            throw new IOException($"固件已写入并校验有效，但 MCU 仍停留在 Bootloader；RUN 应答：{runError}。请断电重启 MCU 后重新连接。");
        }

        McuFirmwareRunningVersionValidation versionValidation = EvaluateRunningVersionValidation(
            runningVersion,
            version,
            versionPolicy);
        // Only the policy decides whether a readable but different running version fails the
        // upgrade; a missing version never does and is reported as unconfirmed.
        if (versionValidation == McuFirmwareRunningVersionValidation.MismatchRejected)
        {
            string suffix = string.IsNullOrWhiteSpace(runError) ? string.Empty : $"；RUN 应答：{runError}";
            throw new InvalidDataException(
                $"固件已写入并校验有效，但运行版本不一致：运行版本 {runningVersion}，目标版本 {version}{suffix}。");
        }
        progress?.Report(new McuFirmwareProgress
        {
            Percent = 100,
            Message = versionValidation switch
            {
                McuFirmwareRunningVersionValidation.Matched =>
                    $"MCU 固件 V{runningVersion} 升级完成，HOST 通道已恢复。",
                McuFirmwareRunningVersionValidation.MismatchAllowed =>
                    $"MCU 固件已写入并启动；实际运行 V{runningVersion}，" +
                    $"手工目标标签 V{version} 不一致。",
                _ =>
                    $"MCU 固件 V{version} 已写入并通过 CRC 校验；运行版本需在重新打开 HOST 通道后确认。",
            },
        });

        return new McuFirmwareUpgradeResult
        {
            SessionReadyAfterUpgrade = sessionRestored && runningVersion is not null,
            RunningVersion = runningVersion,
            RunningVersionMatchesTarget = versionValidation == McuFirmwareRunningVersionValidation.Matched,
        };
    }

    /// <summary>
    /// Decision order: blank running version gives Unconfirmed; a version equal by
    /// UpdateVersion.AreEquivalent gives Matched; otherwise ReportMismatch gives MismatchAllowed
    /// and every other policy gives MismatchRejected.
    /// </summary>
    internal static McuFirmwareRunningVersionValidation EvaluateRunningVersionValidation(
        string? runningVersion,
        string targetVersion,
        McuFirmwareRunningVersionPolicy policy)
    {
        if (string.IsNullOrWhiteSpace(runningVersion))
        {
            return McuFirmwareRunningVersionValidation.Unconfirmed;
        }

        if (UpdateVersion.AreEquivalent(runningVersion, targetVersion))
        {
            return McuFirmwareRunningVersionValidation.Matched;
        }

        return policy == McuFirmwareRunningVersionPolicy.ReportMismatch
            ? McuFirmwareRunningVersionValidation.MismatchAllowed
            : McuFirmwareRunningVersionValidation.MismatchRejected;
    }

    /// <summary>
    /// Up to five FirmwareInfo queries with a 2-second timeout, 250 ms apart after the first;
    /// returns null instead of throwing so that upgrade success does not depend on it.
    /// </summary>
    private static string? TryQueryApplicationVersion(
        SerialPortManager serial,
        System.Threading.CancellationToken cancellationToken)
    {
        for (int attempt = 0; attempt < 5; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (attempt != 0)
            {
                System.Threading.Thread.Sleep(BluetoothDataRetryDelayMs);
            }

            if (serial.SendCommandSync(FirmwareInfoCommand, Array.Empty<byte>(), 2000))
            {
                byte[] payload = serial.GetLastResultPayloadSnapshot();
                // Same reply layout as QueryApplicationVersionAsync but without the 16-byte cap; a
                // malformed reply just uses up the attempt.
                if (payload.Length >= 3 && payload[0] == 1 && payload[1] > 0 &&
                    payload.Length == 2 + payload[1])
                {
                    return System.Text.Encoding.ASCII.GetString(payload, 2, payload[1]);
                }
            }
        }

        return null;
    }

    /// <summary>MCU 运行后重新注册 HOST 通道，并刷新 MCU 身份。</summary>
    private static bool TryRestoreApplicationProtocolSession(
        SerialPortManager serial,
        System.Threading.CancellationToken cancellationToken)
    {
        // Up to five rounds: a short wait before the first, then HANDSHAKE; if that fails, refresh
        // the MCU identity and try HANDSHAKE once more. A round ends early only on success.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (attempt == 0)
            {
                System.Threading.Thread.Sleep(BluetoothDataRetryDelayMs);
            }

            if (serial.SendCommandSync((byte)MotionCommandId.HANDSHAKE, Array.Empty<byte>(), 3000))
            {
                // The identity refresh result is ignored here; the successful handshake alone
                // marks the session as restored.
                serial.TryRefreshMcuIdentity(5000);
                return true;
            }

            if (serial.TryRefreshMcuIdentity(4000) && serial.SendCommandSync((byte)MotionCommandId.HANDSHAKE, Array.Empty<byte>(), 3000))
            {
                return true;
            }

            if (attempt < 4)
            {
                System.Threading.Thread.Sleep(BluetoothDataRetryDelayMs);
            }
        }

        return false;
    }

    /// <summary>
    /// Makes sure the link is talking to a write-protected Bootloader, sending ENTER at most once,
    /// and throws otherwise.
    /// </summary>
    private static McuBootloaderInfo? EnsureBootloaderReady(
        SerialPortManager serial,
        IProgress<McuFirmwareProgress>? progress,
        System.Threading.CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(new McuFirmwareProgress { Percent = 0, Message = "正在切换 MCU 到安全升级模式…" });
        var info = TryQueryBootloader(serial, BootInfoTimeoutMs);
        cancellationToken.ThrowIfCancellationRequested();
        if (info is null)
        {
            // 这里只执行只读 BootInfo 探测，不重发 ENTER。
            bool entered = serial.SendCommandSync(EnterBootloaderCommand, new[] { (byte)'L', (byte)'Y', (byte)'X', (byte)'U' }, 4000);
            string enterError = serial.LastSyncError;
            cancellationToken.ThrowIfCancellationRequested();
            // An explicit rejection ends the upgrade, while a missing or partial reply is only
            // logged, because the MCU may already be resetting into the Bootloader.
            if (!entered && serial.LastSyncResponseRejected)
            {
                throw new IOException($"MCU 拒绝进入升级模式：{enterError}");
            }

            if (!entered)
            {
                SerialLogger.Shared.Log(
                    "FirmwareUpdate",
                    "ENTER_BOOTLOADER response incomplete; querying read-only INFO without resending ENTER. " +
                    enterError);
            }
            // Polls up to 20 times; each round waits 250 ms on the cancellation handle and then
            // allows 2.5 s for INFO.
            for (int attempt = 0; attempt < 20 && info is null; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (cancellationToken.WaitHandle.WaitOne(BluetoothDataRetryDelayMs))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }

                info = TryQueryBootloader(serial, BootInfoTimeoutMs);
                cancellationToken.ThrowIfCancellationRequested();
            }
            if (info is null)
            {
                throw new IOException("MCU 重启后未响应 Bootloader 协议。");
            }
        }

        // The flag is set as soon as the Bootloader answers, so it stays set even when the
        // write-protection check below throws.
        serial.IsBootloaderMode = true;
        if (!info.BootloaderWriteProtected)
        {
            throw new InvalidOperationException("Bootloader 前 32KB 尚未启用硬件写保护。请先通过 ST-Link 设置 Option Bytes WRP pages 0-15；为防止 Bootloader 被破坏，本次升级已拒绝执行。");
        }

        return info;
    }

    /// <summary>
    /// Sends BootInfo and returns null on no reply, a payload shorter than 32 bytes or a status
    /// byte other than 1.
    /// </summary>
    private static McuBootloaderInfo? TryQueryBootloader(
        SerialPortManager serial,
        int timeout)
    {
        if (!serial.SendCommandSync(BootInfoCommand, Array.Empty<byte>(), timeout))
        {
            return null;
        }

        byte[] payload = serial.GetLastResultPayloadSnapshot();
        if (payload.Length < 32 || payload[0] != 1)
        {
            return null;
        }

        // The version field spans bytes 16–31; without a NUL terminator all 16 bytes are taken,
        // and a NUL at byte 16 gives an empty version.
        int versionEnd = Array.IndexOf(payload, (byte)0, 16, 16);
        if (versionEnd < 0)
        {
            versionEnd = 32;
        }

        string version = versionEnd == 16
            ? string.Empty
            : System.Text.Encoding.ASCII.GetString(payload, 16, versionEnd - 16);

        return new McuBootloaderInfo
        {
            State = payload[1],
            ApplicationValid = payload[2] != 0,
            BootloaderWriteProtected = payload[3] != 0,
            ImageSize = ReadUInt32Be(payload, 4),
            ImageCrc32 = ReadUInt32Be(payload, 8),
            ResumeOffset = ReadUInt32Be(payload, 12),
            Version = version,
        };
    }

    /// <summary>传输失败后读取 Bootloader 续传位置；BLE 通道在限定时间内等待通道重建。</summary>
    private static McuBootloaderInfo? TryRecoverBootloaderAfterTransferFailure(
        SerialPortManager serial,
        bool isBluetoothTransport,
        IProgress<McuFirmwareProgress>? progress,
        System.Threading.CancellationToken cancellationToken)
    {
        // Over non-BLE links a single 1.8-second query decides recovery.
        if (!isBluetoothTransport)
        {
            return TryQueryBootloader(serial, 1800);
        }

        TimeSpan recoveryTimeout = BluetoothTransferRecoveryTimeout;
        Stopwatch elapsed = Stopwatch.StartNew();
        bool reported = false;
        // BLE keeps retrying until the recovery timeout expires, sending the query only while the
        // port is open and reporting the reconnect message once; cancellation still ends the wait
        // early.
        while (elapsed.Elapsed < recoveryTimeout)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (serial.IsPortOpen)
            {
                var info = TryQueryBootloader(serial, 1800);
                if (info is not null)
                {
                    return info;
                }
            }

            if (!reported)
            {
                reported = true;
                progress?.Report(new McuFirmwareProgress { Percent = 0, Message = "BLE 通道中断，正在安全重建同一设备通道并读取续传位置…" });
            }

            if (cancellationToken.WaitHandle.WaitOne(BluetoothDataRetryDelayMs))
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
        }

        return null;
    }

    /// <summary>无法确认写入响应时只依赖 MCU 的持久升级记录，不凭本地日志判断已提交。</summary>
    private static void ValidateRecoveredTransfer(
        McuBootloaderInfo recovered,
        int imageLength,
        uint expectedCrc,
        string version)
    {
        if (!recovered.BootloaderWriteProtected)
        {
            throw new InvalidDataException("BLE 通道恢复后 Bootloader 写保护状态无效，已停止升级。");
        }

        // 只有当恢复记录仍显示一个未完成映像时，才要求它与当前清单精确一致。
        if (recovered.State != (byte)FirmwareUpdateSessionState.Idle || recovered.ResumeOffset != 0)
        {
            if (recovered.ImageSize != imageLength ||
                recovered.ImageCrc32 != expectedCrc ||
                !UpdateVersion.AreEquivalent(recovered.Version, version))
            {
                throw new InvalidDataException("BLE 通道恢复后的 Bootloader 映像信息与当前升级不一致，已停止升级。");
            }
        }
    }

    /// <summary>
    /// Rejects offsets beyond the end of the image and any odd offset.
    /// </summary>
    private static void ValidateResumeOffset(uint offset, int imageLength)
    {
        if (offset > imageLength || (offset & 1) != 0)
        {
            throw new InvalidDataException("Bootloader 续传偏移无效。");
        }
    }

    /// <summary>
    /// A committed image must match the local image in every field: state, validity, size, CRC,
    /// version, and a resume offset equal to the full length.
    /// </summary>
    private static bool IsCommittedImage(McuBootloaderInfo? info, int imageLength, uint expectedCrc, string version)
    {
        return info is not null &&
            info.State == (byte)FirmwareUpdateSessionState.ImageCommitted &&
            info.ApplicationValid &&
            info.ImageSize == imageLength &&
            info.ImageCrc32 == expectedCrc &&
            info.ResumeOffset == imageLength &&
            UpdateVersion.AreEquivalent(info.Version, version);
    }

    /// <summary>
    /// Standard reflected CRC-32 (polynomial 0xEDB88320, initial and final XOR 0xFFFFFFFF), the
    /// same one used by zlib; the ASCII input "123456789" gives 0xCBF43926.
    /// </summary>
    private static uint ComputeCrc32(byte[] data)
    {
        uint crc = 0xFFFF_FFFF;
        foreach (byte value in data)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB8_8320 : crc >> 1;
            }
        }

        return crc ^ 0xFFFF_FFFF;
    }

    /// <summary>
    /// Big-endian helpers, matching the byte order of every multi-byte protocol field; they are
    /// separate from the little-endian BitConverter reads of the vector table.
    /// </summary>
    private static uint ReadUInt32Be(byte[] data, int offset)
    {
        return ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) |
               ((uint)data[offset + 2] << 8) | data[offset + 3];
    }

    private static void WriteUInt32Be(byte[] data, int offset, uint value)
    {
        data[offset] = (byte)(value >> 24);
        data[offset + 1] = (byte)(value >> 16);
        data[offset + 2] = (byte)(value >> 8);
        data[offset + 3] = (byte)value;
    }
}
