/*
 * Runs the MCU firmware update paths of the main form and keeps a cache of flash images checked
 * against device fingerprints. While the MCU holds only a bootloader, a background loop polls the
 * update server and hands a usable release to the automatic update. The automatic update checks
 * the release target and Host version before it opens the update dialog. The manual path instead
 * reads a local BIN, and a separate command clears the bootloader's update record. These
 * operations share the _mcuFirmwareUpdateRunning flag so only one runs at a time, and each resets
 * it and reapplies the UI lock in a finally block. The flash cache is keyed by (kind, index) and
 * bound to the current serial manager and wait session; TryReadFlashFingerprint rebinds it when
 * either changes.
 */
using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using SyneRex.Updates;

namespace SyneRex
{
    public partial class MainForm : Form
    {
        #region ====================== 前台自动升级 ======================

        /// <summary>
        /// Repeats a server check while the MCU is open, connected and in bootloader mode with no
        /// valid application. After a check it stops in three cases: a Host update is needed, an
        /// MCU update has been offered, or the lifetime token is cancelled. Otherwise it waits
        /// BootloaderOnlyUpdateRetryInterval and checks again. Because BootloaderApplicationValid
        /// is compared to false exactly, a null (unknown) validity ends the loop as well as true
        /// does.
        /// </summary>
        private async Task RunBootloaderOnlyFirmwareUpdateCheckAsync()
        {
            try
            {
                while (!_updateCheckLifetime.IsCancellationRequested &&
                    serial != null && serial.IsPortOpen && serial.IsConnected && serial.IsBootloaderMode &&
                    serial.BootloaderApplicationValid == false)
                {
                    UpdateCheckResult check;
                    try
                    {
                        SetStatus(LocalText(
                            "MCU 只有 Bootloader，正在立即检查服务器固件…",
                            "The MCU has only a bootloader; checking the server for firmware now…"));
                        using UpdateService service = new UpdateService();
                        // The await can take a while, and the port or the bootloader state may
                        // change during it, so the loop conditions are tested again straight
                        // after.
                        check = await service.CheckAsync(_updateCheckLifetime.Token);

                        // Leaves quietly if the MCU disconnected, left bootloader mode or gained a
                        // valid application while the check ran.
                        if (serial == null || !serial.IsPortOpen || !serial.IsConnected ||
                            !serial.IsBootloaderMode || serial.BootloaderApplicationValid != false)
                            return;

                        // An offline server only sets the status; control falls through to the
                        // delay and the check is retried.
                        if (!check.IsOnline)
                        {
                            SetStatus(LocalText(
                                "MCU 只有 Bootloader，但服务器暂时不可用；60秒后自动重试",
                                "The MCU has only a bootloader, but the server is unavailable; retrying in 60 seconds"));
                        }
                        else if (check.UpdateAvailable)
                        {
                            // The loop ends here with no retry, because the MCU step is meant to
                            // continue only after the new Host starts.
                            ShowUpdateAvailable(check);
                            SetStatus(LocalText(
                                "MCU 只有 Bootloader；请先升级 Host 到 V" + check.LatestVersion + "，新 Host 启动后将继续 MCU 升级",
                                "The MCU has only a bootloader. Update the Host to V" + check.LatestVersion +
                                " first; MCU update will continue after the new Host starts"));
                            return;
                        }
                        else
                        {
                            // Manifests with schema 3 or higher name their target; older
                            // manifests, or a null manifest (null >= 3 is false), count as "both".
                            // For example, SchemaVersion 2 gives "both" whatever UpdateTarget
                            // holds.
                            string releaseTarget = check.Manifest?.SchemaVersion >= 3
                                ? check.Manifest.UpdateTarget.ToLowerInvariant()
                                : "both";
                            // A "host" target, or a manifest with no MCU firmware, falls to the
                            // retry message below.
                            if (check.Manifest?.McuFirmware != null &&
                                (releaseTarget == "mcu" || releaseTarget == "both"))
                            {
                                // Returns after the offer whether or not an update actually ran,
                                // so this loop never competes with an update dialog.
                                await OfferAutomaticMcuFirmwareUpdateAsync(check);
                                return;
                            }

                            SetStatus(LocalText(
                                "MCU 只有 Bootloader，但服务器当前没有发布 MCU 固件；60秒后自动重试",
                                "The MCU has only a bootloader, but the server has no MCU firmware release; retrying in 60 seconds"));
                        }
                    }
                    catch (OperationCanceledException) when (_updateCheckLifetime.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        SetStatus(LocalText(
                            "MCU 固件检查失败：" + ex.Message + "；60秒后自动重试",
                            "MCU firmware check failed: " + ex.Message + "; retrying in 60 seconds"));
                    }

                    // Task.Delay throws OperationCanceledException when the lifetime is cancelled
                    // during the wait, and the outer catch absorbs it.
                    await Task.Delay(BootloaderOnlyUpdateRetryInterval, _updateCheckLifetime.Token);
                }
            }
            catch (OperationCanceledException) when (_updateCheckLifetime.IsCancellationRequested)
            {
                // Host 在自动重试等待期间关闭。
            }
            finally
            {
                // Resets the running flag on every exit path: a normal loop end, a return, or
                // cancellation.
                Interlocked.Exchange(ref _bootloaderOnlyUpdateCheckRunning, 0);
            }
        }

        /// <summary>
        /// Returns the manifest package for the connected board's model name, or null when no
        /// package exists or when the variant detected from the package's HardwareVariant and URL
        /// (or its lack of a marking) is not allowed for automatic use on the connected variant.
        /// </summary>
        private static FirmwareUpdatePackage SelectAutomaticFirmwarePackage(
            UpdateManifest manifest,
            MCU_HARDWARE_VARIANT connectedVariant)
        {
            FirmwareUpdatePackage primaryPackage =
                manifest?.GetFirmwarePackage(SerialPortManager.GetHardwareModelName(connectedVariant));
            if (primaryPackage == null) return null;
            if (!IsAutomaticFirmwareHardwareVariantAllowed(
                    connectedVariant,
                    DetectFirmwareHardwareVariant(primaryPackage.HardwareVariant, primaryPackage.Url),
                    IsFirmwareHardwareVariantUnmarked(primaryPackage.HardwareVariant, primaryPackage.Url)))
                return null;
            return primaryPackage;
        }

        /// <summary>
        /// Returns a completed task without any prompt when the role lacks MACHINE.CONFIGURE, an
        /// update is already running, the MCU is not connected, the release has no MCU firmware, or
        /// no allowed package matches. Unlike RunAutomaticMcuFirmwareUpdateAsync, this check grants
        /// no recovery-mode exception to a disconnected MCU.
        /// </summary>
        private Task OfferAutomaticMcuFirmwareUpdateAsync(UpdateCheckResult check)
        {
            if (!HostAccountContext.HasPermission("MACHINE.CONFIGURE") ||
                _mcuFirmwareUpdateRunning || serial == null || !serial.IsPortOpen || !serial.IsConnected ||
                check.Manifest?.McuFirmware == null)
                return Task.CompletedTask;
            // 硬件型号是程序静态选择的固定发布通道。与 PC 角色无关。
            if (SelectAutomaticFirmwarePackage(check.Manifest, serial.McuHardwareVariant) == null)
                return Task.CompletedTask;

            // Hands back the update task itself, so the bootloader loop's await lasts until the
            // update dialog closes.
            return RunAutomaticMcuFirmwareUpdateAsync(check);
        }

        /// <summary>
        /// Full automatic update: it validates the release, asks for confirmation, then shows the
        /// modal update form. checkedRelease lets a caller reuse a check it has already done; when
        /// it is null, a fresh check is made here. In recovery mode a port that is open but not
        /// connected is still accepted.
        /// </summary>
        private async Task RunAutomaticMcuFirmwareUpdateAsync(UpdateCheckResult checkedRelease = null)
        {
            if (!HostAccountContext.HasPermission("MACHINE.CONFIGURE"))
                return;
            if (_mcuFirmwareUpdateRunning) return;
            if (serial == null || !serial.IsPortOpen || (!serial.IsConnected && !_firmwareRecoveryMode))
            {
                AppMessageBox.Show(
                    LocalText("请先连接 MCU。", "Connect the MCU first."),
                    LocalText("MCU 固件升级", "MCU Firmware Update"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // The flag is set before anything can fail, and the finally block clears it. Early
            // returns, such as a declined confirmation, therefore also unlock the UI.
            _mcuFirmwareUpdateRunning = true;
            ApplyConfigurationModeUiLock();
            try
            {
                SetStatus(LocalText(
                    "正在从服务器获取签名 MCU 固件清单…",
                    "Loading the signed MCU firmware manifest from the server…"));
                using UpdateService service = new UpdateService();
                // This check is not cancellable; it runs until UpdateService completes or throws.
                UpdateCheckResult check = checkedRelease ?? await service.CheckAsync(CancellationToken.None);
                if (!check.IsOnline)
                    throw new InvalidOperationException(LocalText(
                        "无法从服务器取得最新签名固件清单，自动升级已取消。",
                        "The latest signed firmware manifest could not be obtained from the server; the automatic update was canceled."));
                // The package is looked up again for the current hardware variant, because the
                // board may differ from the one seen when checkedRelease was made.
                FirmwareUpdatePackage package =
                    check.Manifest?.GetFirmwarePackage(SerialPortManager.GetHardwareModelName(serial.McuHardwareVariant));
                if (package == null)
                    throw new InvalidOperationException(LocalText(
                        "当前服务器签名清单不包含 MCU 固件。",
                        "The current signed server manifest does not contain MCU firmware."));
                // A false result ends the update without throwing, so no error box is added here.
                if (!EnsureAutomaticFirmwareHardwareVariantAllowed(
                        package.HardwareVariant,
                        package.Url,
                        LocalText("MCU 固件升级", "MCU Firmware Update")))
                    return;
                // Same target rule as the bootloader loop: a schema below 3 means "both".
                string releaseTarget = check.Manifest?.SchemaVersion >= 3
                    ? check.Manifest.UpdateTarget.ToLowerInvariant()
                    : "both";
                if (releaseTarget == "host")
                    throw new InvalidOperationException(LocalText(
                        "当前发布只更新 Host，不包含 MCU 固件更新。",
                        "This release updates the Host only."));
                // A joint release needs the running Host to match the manifest's HostVersion, or
                // LatestVersion when that is absent. For example, a running 1.2.0 against a
                // manifest Host of 1.3.0 throws here. The "mcu" target skips this test.
                if (releaseTarget == "both" &&
                    !UpdateVersion.AreEquivalent(service.CurrentVersionDisplay, check.Manifest?.HostVersion ?? check.LatestVersion))
                    throw new InvalidOperationException(LocalText(
                        "这是 Host 和 MCU 联合更新，请先完成 Host 更新并重新启动，再更新 MCU。",
                        "This is a joint Host/MCU release. Update + restart the Host first."));

                if (AppMessageBox.Show(
                        LocalText(
                            "将从签名服务器下载并写入 MCU 固件 V" + package.Version + "。\r\n\r\n" +
                            "升级前机器必须完全停止。传输中断后可以续传；Bootloader 固定区域不会被擦除。\r\n\r\n是否继续？",
                            "MCU firmware V" + package.Version + " will be downloaded from the signed server + written.\r\n\r\n" +
                            "The machine must be fully stopped. Interrupted transfers can resume, + the protected bootloader is never erased.\r\n\r\nContinue?"),
                        LocalText("MCU 固件升级", "MCU Firmware Update"),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;

                using McuFirmwareUpdateForm form = new McuFirmwareUpdateForm(serial, check, package);
                // The modal form does the download and the write. The lines after it only react to
                // its result properties.
                form.ShowDialog(this);
                if (form.UpgradeSucceeded)
                {
                    // After a successful write, the configuration session and the verified flash
                    // images are discarded, so later reads fetch fresh fingerprints from the new
                    // firmware.
                    ClearHostConfigurationSession();
                    ResetFlashSynchronizationCache();
                    UpdateMcuModeUi();
                    SetStatus(LocalText("MCU 已升级到 V" + package.Version, "MCU updated to V" + package.Version));
                    // A normal startup load is queued only outside recovery mode and when the form
                    // reports a ready session. Otherwise the second status replaces the success
                    // message.
                    if (!_firmwareRecoveryMode && form.SessionReadyAfterUpgrade)
                        QueueStartupMcuLoad();
                    else
                        SetStatus(LocalText(
                            "MCU 固件写入和 CRC 校验成功；请重新打开 HOST 确认运行版本",
                            "MCU firmware write + CRC verification succeeded; reopen HOST to confirm the running version"));
                }
                else
                    SetStatus(LocalText(
                        "MCU 固件升级未完成，可再次选择“自动升级”继续",
                        "MCU firmware update is incomplete; select Automatic Update again to resume"));
            }
            catch (Exception ex)
            {
                // Every failure, including the InvalidOperationException release checks above, is
                // shown both in the status bar and in an error box.
                SetStatus(LocalText(
                    "MCU 固件升级准备失败：" + ex.Message,
                    "MCU firmware update preparation failed: " + ex.Message));
                AppMessageBox.Show(
                    ex.Message,
                    LocalText("MCU 固件升级", "MCU Firmware Update"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                _mcuFirmwareUpdateRunning = false;
                // The form may have been disposed during the awaits, so the UI lock is only
                // reapplied on a live form.
                if (!IsDisposed) ApplyConfigurationModeUiLock();
            }
        }

        #endregion

        /// <summary>
        /// Case-insensitive file-name version: two to four dot-separated numbers with an optional
        /// leading V. It must be bounded by the start or end of the name, or by '-', '_' or a
        /// space. For example, "app_V1.2.3-release" yields "1.2.3", while "fw1.2" gives no match
        /// because a letter comes right before the digits.
        /// </summary>
        internal static readonly Regex FirmwareFileNameVersion = new(
            @"(?i)(?:^|[-_ ])V?(?<version>[0-9]+\.[0-9]+(?:\.[0-9]+){0,2})(?:$|[-_ ])");

        /// <summary>
        /// A null manager gives false, because null == true is false. Otherwise the port must be
        /// open and either connected or in recovery mode.
        /// </summary>
        internal static bool CanStartManualFirmwareUpdate(
            SerialPortManager manager,
            bool recoveryMode)
        {
            return manager?.IsPortOpen == true && (manager.IsConnected || recoveryMode);
        }

        /// <summary>
        /// Manual update from a local BIN file, with no signed manifest involved. In recovery mode
        /// it first looks for the firmware to resume, then asks for a file, a version and a
        /// confirmation before showing the update form.
        /// </summary>
        private async void menuManualFirmwareUpdate_Click(object sender, EventArgs e)
        {
            if (!HostAccountContext.HasPermission("MACHINE.CONFIGURE"))
            {
                AppMessageBox.Show(
                    this,
                    LocalText("当前角色没有固件升级权限。", "The current role cannot update firmware."),
                    LocalText("权限限制", "Permission denied"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            if (_mcuFirmwareUpdateRunning) return;
            if (!CanStartManualFirmwareUpdate(serial, _firmwareRecoveryMode))
            {
                AppMessageBox.Show(
                    LocalText("请先连接 MCU。", "Connect the MCU first."),
                    LocalText("手动升级固件", "Manual Firmware Update"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            string recoveryFile = null;
            // The resume search runs with the running flag set, to block other firmware
            // operations, but without the UI lock.
            if (_firmwareRecoveryMode)
            {
                _mcuFirmwareUpdateRunning = true;
                try
                {
                    SetStatus(LocalText("正在查找可续传的原固件…", "Looking for the original firmware to resume…"));
                    // Both the updates folder and the firmware folder are searched. Any failure is
                    // only logged and leaves recoveryFile null, so the user picks the file by
                    // hand.
                    recoveryFile = await McuFirmwareUpdater.FindRecoveryApplicationAsync(
                        serial,
                        new[] { AppPaths.UpdatesDirectory, AppPaths.FirmwareDirectory },
                        CancellationToken.None);
                }
                catch (Exception ex)
                {
                    SerialLogger.Shared.Log("FirmwareUpdate", ex.Message);
                }
                finally
                {
                    _mcuFirmwareUpdateRunning = false;
                }
                // The form can close while the search is awaited, and the file dialog below needs
                // a live owner.
                if (IsDisposed || Disposing) return;
            }

            using OpenFileDialog fileDialog = new OpenFileDialog
            {
                Title = LocalText("选择 MCU 用户程序 BIN（不是 Bootloader）", "Select the MCU application BIN (not the bootloader)"),
                Filter = LocalText("MCU 用户程序 (*.bin)|*.bin", "MCU application (*.bin)|*.bin"),
                FileName = recoveryFile ?? string.Empty,
                InitialDirectory = recoveryFile != null
                    ? Path.GetDirectoryName(recoveryFile)
                    : Directory.Exists(AppPaths.FirmwareDirectory)
                        ? AppPaths.FirmwareDirectory
                        : AppPaths.UpdatesDirectory,
                CheckFileExists = true,
                Multiselect = false,
                RestoreDirectory = true
            };

            if (fileDialog.ShowDialog(this) != DialogResult.OK) return;
            // This first variant check uses only the file name, before the file is read; the
            // second check repeats it with the variant found by inspecting the file.
            if (!EnsureManualFirmwareHardwareVariantAllowed(
                    null,
                    fileDialog.FileName,
                    LocalText("手动升级固件", "Manual Firmware Update"),
                    true))
                return;

            Match versionMatch = FirmwareFileNameVersion.Match(Path.GetFileNameWithoutExtension(fileDialog.FileName));
            // Host version without build metadata: for example, an informational version of
            // "1.4.2+build" becomes "1.4.2". A missing attribute gives an empty string.
            string currentHostVersion = typeof(MainForm).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
                .InformationalVersion
                .Split('+')[0] ?? string.Empty;
            // When the name holds no version, the user is asked for one, with the Host version
            // filled in. Cancelling the box returns an empty string, which ends the handler at the
            // next check.
            string version = versionMatch.Success
                ? versionMatch.Groups["version"].Value
                : Microsoft.VisualBasic.Interaction.InputBox(
                    LocalText(
                        "无法从文件名识别固件版本。请输入该用户程序的编译版本（当前 Host 为 " + currentHostVersion + "）。升级完成后会与 MCU 实际版本核对。",
                        "The firmware version was not found in the file name. Enter its compiled version (the current Host is " + currentHostVersion + "). The running MCU version will be verified after the update."),
                    LocalText("MCU 固件版本", "MCU Firmware Version"),
                    currentHostVersion);
            if (string.IsNullOrWhiteSpace(version)) return;

            _mcuFirmwareUpdateRunning = true;
            ApplyConfigurationModeUiLock();
            try
            {
                SetStatus(LocalText(
                    "正在检查本地 MCU 用户程序…",
                    "Inspecting the local MCU application…"));
                // The inspection produces the package shown in the confirmation: its version, byte
                // size, CRC32 and hardware variant.
                FirmwareUpdatePackage package = await McuFirmwareUpdater.InspectLocalApplicationAsync(
                    fileDialog.FileName,
                    version,
                    CancellationToken.None);
                // The inspection awaited above gives the connection time to drop, so it is checked
                // again before the write.
                if (serial == null || !serial.IsPortOpen || (!serial.IsConnected && !_firmwareRecoveryMode))
                    throw new InvalidOperationException(LocalText("MCU 连接已断开。", "The MCU connection was lost."));
                if (!EnsureManualFirmwareHardwareVariantAllowed(
                        package.HardwareVariant,
                        fileDialog.FileName,
                        LocalText("手动升级固件", "Manual Firmware Update"),
                        false))
                    return;

                if (AppMessageBox.Show(
                        LocalText(
                            $"将手动写入本地 MCU 用户程序：\r\n\r\n文件：{Path.GetFileName(fileDialog.FileName)}\r\n版本：V{package.Version}\r\n大小：{package.SizeBytes:N0} 字节\r\nCRC32：{package.Crc32}\r\n\r\n此方式不使用服务器签名清单。已确认文件为用户程序，不是 Bootloader。升级前机器必须完全停止。是否继续？",
                            $"The local MCU application will be written manually:\r\n\r\nFile: {Path.GetFileName(fileDialog.FileName)}\r\nVersion: V{package.Version}\r\nSize: {package.SizeBytes:N0} bytes\r\nCRC32: {package.Crc32}\r\n\r\nThis mode does not use the signed server manifest. Confirm that this is an application image, not a bootloader. The machine must be fully stopped. Continue?"),
                        LocalText("手动升级固件", "Manual Firmware Update"),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning) != DialogResult.Yes) return;

                using McuFirmwareUpdateForm form = new McuFirmwareUpdateForm(serial, fileDialog.FileName, package);
                // This form overload takes the local file path in place of a server release.
                form.ShowDialog(this);
                if (form.UpgradeSucceeded)
                {
                    ClearHostConfigurationSession();
                    ResetFlashSynchronizationCache();
                    UpdateMcuModeUi();
                    // The version the form read back from the MCU is preferred, with the entered
                    // or parsed version as the fallback.
                    string runningVersion = form.RunningVersion ?? package.Version;
                    SetStatus(LocalText("MCU 已手动升级到 V" + runningVersion, "MCU manually updated to V" + runningVersion));
                    if (!_firmwareRecoveryMode && form.SessionReadyAfterUpgrade)
                        QueueStartupMcuLoad();
                    else
                        SetStatus(LocalText(
                            "MCU 固件写入和 CRC 校验成功；请重新打开 HOST 确认运行版本",
                            "MCU firmware write + CRC verification succeeded; reopen HOST to confirm the running version"));
                }
                else
                    SetStatus(LocalText(
                        "MCU 手动固件升级未完成，可重新选择同一文件继续",
                        "The manual MCU firmware update is incomplete; select the same file to resume"));
            }
            catch (Exception ex)
            {
                SetStatus(LocalText(
                    "MCU 手动固件升级失败：" + ex.Message,
                    "Manual MCU firmware update failed: " + ex.Message));
                AppMessageBox.Show(
                    ex.Message,
                    LocalText("手动升级固件", "Manual Firmware Update"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                _mcuFirmwareUpdateRunning = false;
                if (!IsDisposed) ApplyConfigurationModeUiLock();
            }
        }

        /// <summary>
        /// Sends the bootloader clear command only when the role has permission, no update is
        /// running, the MCU is connected (recovery mode does not count), it is in bootloader mode,
        /// and the user confirms. A missing permission returns with no message.
        /// </summary>
        private async void menuClearFirmwareUpdateRecord_Click(object sender, EventArgs e)
        {
            if (!HostAccountContext.HasPermission("MACHINE.CONFIGURE"))
                return;
            if (_mcuFirmwareUpdateRunning) return;
            if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
            {
                AppMessageBox.Show(
                    LocalText("请先连接 MCU。", "Connect the MCU first."),
                    LocalText("清除升级记录", "Clear Update Record"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            if (!serial.IsBootloaderMode)
            {
                AppMessageBox.Show(
                    LocalText("只有 MCU 已进入 Bootloader 升级模式时才能清除升级记录。", "The update record can be cleared only while the MCU is in bootloader update mode."),
                    LocalText("清除升级记录", "Clear Update Record"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }
            if (AppMessageBox.Show(
                    LocalText(
                        "清除升级记录将发送 Bootloader ABORT 指令，并擦除用户程序第一页和旧续传记录。\r\n\r\n清除后 MCU 将不能启动用户程序，必须立即执行一次完整的 MCU 固件升级。机器必须完全停止。\r\n\r\n确定清除吗？",
                        "Clearing the update record sends the bootloader ABORT command + erases the first application page plus the old resume record.\r\n\r\nThe MCU cannot start the application afterward; a complete MCU firmware update is required immediately. The machine must be fully stopped.\r\n\r\nClear it now?"),
                    LocalText("清除升级记录", "Clear Update Record"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning) != DialogResult.Yes) return;

            _mcuFirmwareUpdateRunning = true;
            ApplyConfigurationModeUiLock();
            try
            {
                SetStatus(LocalText("正在清除 MCU 升级记录…", "Clearing the MCU update record…"));
                // Exceptions from the clear command are reported below; the success box is shown
                // only when the call returns normally.
                await McuFirmwareUpdater.ClearUpgradeRecordAsync(serial, CancellationToken.None);
                SetStatus(LocalText(
                    "升级记录已清除；请立即执行 MCU 固件升级",
                    "Update record cleared; run the MCU firmware update now"));
                AppMessageBox.Show(
                    LocalText(
                        "升级状态和续传偏移已归零。请保持联网并立即选择“菜单 → 检查升级 → 自动升级”，固件将从 0 开始完整写入。",
                        "The update state + resume offset are now zero. Stay online + select Automatic Update immediately to write the complete firmware from offset 0."),
                    LocalText("清除升级记录", "Clear Update Record"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                SetStatus(LocalText("清除 MCU 升级记录失败：" + ex.Message, "Failed to clear MCU update record: " + ex.Message));
                AppMessageBox.Show(ex.Message, LocalText("清除升级记录", "Clear Update Record"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _mcuFirmwareUpdateRunning = false;
                if (!IsDisposed) ApplyConfigurationModeUiLock();
            }
        }

        #region ====================== 闪存缓存 ======================

        /// <summary>
        /// Empties the verified images and binds the cache to the current serial manager and wait
        /// session. Feature support returns to unknown, so the next fingerprint read asks the MCU
        /// for its feature mask again.
        /// </summary>
        private void ResetFlashSynchronizationCache()
        {
            _verifiedFlashImages.Clear();
            _flashCacheManager = serial;
            _flashCacheSession = _signalWaitSession;
            _flashFingerprintsSupported = null;
            _flashSignatureQueryFailed = false;
        }

        /// <summary>
        /// Reads the MCU's size and CRC for one flash image, leaving both outputs at 0 on failure.
        /// _flashSignatureQueryFailed is cleared first, so afterwards it tells apart a failed query
        /// (true) from a disconnected or unsupported MCU (false).
        /// </summary>
        private bool TryReadFlashFingerprint(byte kind, int index, out int size, out uint crc)
        {
            size = 0;
            crc = 0;
            if (!ReferenceEquals(_flashCacheManager, serial) || _flashCacheSession != _signalWaitSession)
                ResetFlashSynchronizationCache();
            _flashSignatureQueryFailed = false;
            if (serial == null || !serial.IsConnected) return false;
            if (_flashFingerprintsSupported is null)
            {
                // A send failure here leaves support as null, so the next call asks again, and the
                // failure flag is not set.
                if (!serial.SendCommandSync((byte)MCU_COMMAND.MCU_CMD_GET_MCU_INFO, new[] { (byte)MCU_SUB_CMD.MCU_INFO_FEATURE_MASK }, CMD_TIMEOUT_SET_CONFIG_MS))
                    return false;
                byte[] featurePayload = serial.GetLastResultPayloadSnapshot();
                // Support needs an exact 3-byte reply that echoes the sub-command, has 1 in its
                // second byte and bit 0x20 set in its third. For example, {mask, 1, 0x21} is
                // supported and {mask, 1, 0x01} is not.
                _flashFingerprintsSupported = featurePayload.Length == 3 && featurePayload[0] == (byte)MCU_SUB_CMD.MCU_INFO_FEATURE_MASK
                    && featurePayload[1] == 1 && (featurePayload[2] & 0x20) != 0;
            }
            if (_flashFingerprintsSupported != true) return false;
            // The index is sent truncated to one byte. The echo comparison below uses the full
            // int, so an index of 258 goes out as 2, fails the check, and counts as a failed
            // query.
            if (serial.SendCommandSync((byte)MCU_COMMAND.MCU_CMD_GET_MCU_INFO, new[] { (byte)MCU_SUB_CMD.MCU_INFO_FLASH_IMAGE_SIGNATURE, kind, unchecked((byte)index) }, CMD_TIMEOUT_SET_CONFIG_MS))
            {
                byte[] payload = serial.GetLastResultPayloadSnapshot();
                if (payload.Length == 9 && payload[0] == (byte)MCU_SUB_CMD.MCU_INFO_FLASH_IMAGE_SIGNATURE && payload[1] == kind && payload[2] == index)
                {
                    // Size is big-endian in bytes 3 and 4: 0x01, 0x20 gives 288. The CRC in bytes
                    // 5 to 8 is little-endian.
                    size = (payload[3] << 8) | payload[4];
                    crc = BinaryPrimitives.ReadUInt32LittleEndian(payload.AsSpan(5, 4));
                    return true;
                }
            }
            // A failed send and a malformed reply both count as a failed query, which
            // IsFlashImageCurrent turns into an IOException.
            _flashSignatureQueryFailed = true;
            return false;
        }

        /// <summary>
        /// A cached image is returned only when the live fingerprint matches its length and CRC.
        /// For a zero-size image, the device CRC must be 0 instead. The caller gets a copy, so the
        /// cached bytes cannot be changed through it.
        /// </summary>
        private bool TryGetCachedFlashImage(byte kind, int index, out byte[] image)
        {
            image = Array.Empty<byte>();
            if (!TryReadFlashFingerprint(kind, index, out int expectedSize, out uint expectedCrc))
                return false;
            if (_verifiedFlashImages.TryGetValue((kind, index), out byte[] cached) &&
                cached.Length == expectedSize &&
                (expectedSize == 0 ? expectedCrc == 0 : CalculateProjectTextCrc32(cached) == expectedCrc))
            {
                image = cached.ToArray();
                return true;
            }
            // A stale entry is removed so that it cannot match a later fingerprint by accident.
            _verifiedFlashImages.Remove((kind, index));
            return false;
        }

        private void RememberVerifiedFlashImage(byte kind, int index, byte[] image)
        {
            // Stores a copy, so later changes to the caller's array do not alter the verified
            // bytes.
            _verifiedFlashImages[(kind, index)] = image.ToArray();
        }

        private void InvalidateFlashImage(byte kind, int index)
        {
            _verifiedFlashImages.Remove((kind, index));
        }

        /// <summary>
        /// With a fingerprint, the size and CRC decide the result and the cache is updated to
        /// match. A failed query throws. When the MCU is unsupported or disconnected, the whole
        /// image is read back and compared byte by byte, as a program slot or otherwise as the
        /// global point table.
        /// </summary>
        private bool IsFlashImageCurrent(byte kind, int index, byte[] expected)
        {
            if (TryReadFlashFingerprint(kind, index, out int size, out uint crc))
            {
                bool current = size == expected.Length && crc == CalculateProjectTextCrc32(expected);
                if (current) RememberVerifiedFlashImage(kind, index, expected);
                else InvalidateFlashImage(kind, index);
                return current;
            }
            if (_flashSignatureQueryFailed) throw new IOException(GetSerialSyncErrorText());

            if (kind == FlashKindProgramSlot)
                return TryReadProgramSlotImageBytes(index, out byte[] actualProgram, out _) &&
                    actualProgram.AsSpan().SequenceEqual(expected);
            return TryReadGlobalPointTableImageBytes(out byte[] actualGlobal, out _) &&
                actualGlobal.AsSpan().SequenceEqual(expected);
        }

        /// <summary>
        /// Loads the newest project text for one object, using the fingerprint to reuse a verified
        /// cached image. handled false with a true return means no fingerprint was available and
        /// nothing was read. handled true with a false return means a failed query or read, with
        /// error set.
        /// </summary>
        private bool TryReadNewestProjectText(
            byte objectType,
            int objectIndex,
            out bool handled,
            out List<(byte[] Image, ProjectTextHeader Header, byte[] Text)> banks,
            out string error)
        {
            handled = false;
            error = string.Empty;
            banks = new List<(byte[], ProjectTextHeader, byte[])>();
            // Project text kinds sit two above the object type: object type 1 maps to kind 3.
            byte kind = (byte)(objectType + 2);
            if (!TryReadFlashFingerprint(kind, objectIndex, out int size, out uint crc))
            {
                handled = _flashSignatureQueryFailed;
                if (handled) error = GetSerialSyncErrorText();
                return !handled;
            }
            handled = true;
            // An empty image is cached as verified and returns true with an empty bank list.
            if (size == 0)
            {
                RememberVerifiedFlashImage(kind, objectIndex, Array.Empty<byte>());
                return true;
            }
            if (!_verifiedFlashImages.TryGetValue((kind, objectIndex), out byte[] cached) ||
                cached.Length != size || CalculateProjectTextCrc32(cached) != crc)
            {
                InvalidateFlashImage(kind, objectIndex);
                // Only bank 0 is read from the device, and only when no cached image matches the
                // fingerprint.
                if (!TryReadProjectTextBank((ProjectTextObjectType)objectType, objectIndex, 0, out cached, out error))
                    return false;
            }
            // The bank read must still match the fingerprint taken before it. A mismatch means the
            // text changed on the MCU between the two requests.
            if (cached.Length != size || CalculateProjectTextCrc32(cached) != crc)
            {
                error = LocalText("读取期间 MCU 文本已变化，请重试。", "MCU text changed during the read. Retry.");
                return false;
            }
            if (!TryParseProjectTextImage((ProjectTextObjectType)objectType, objectIndex, cached, out ProjectTextHeader header, out byte[] textBytes, out error))
                return false;
            // The image is cached only after it parses; the caller gets a copy of it along with
            // the parsed header and text.
            RememberVerifiedFlashImage(kind, objectIndex, cached);
            banks.Add((cached.ToArray(), header, textBytes));
            return true;
        }

        #endregion
    }
}
