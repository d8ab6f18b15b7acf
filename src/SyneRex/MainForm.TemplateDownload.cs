/*
 * Downloads a whole-machine program template to the connected MCU. The template must hold every
 * task slot, and the download passes guard checks and a confirmation dialog. If the host does not
 * already hold configuration mode, it stops the machine and takes it. It then loads the model into
 * the editor and saves it through the shared file, MCU and database save path. The
 * _templateDownloadInProgress flag blocks reentry and is cleared on each exit. Writes already made
 * are not rolled back when a later step fails.
 */
using System.Text.Json;
using System.Windows.Forms;
using Dalbezo.Accounts;

namespace SyneRex;

public partial class MainForm
{
    /// <summary>
    /// Builds the confirmation text from the template name and ID, the target machine, the MCU ID
    /// and the channel. A null MCU ID is shown as a not-yet-identified placeholder. The text lists
    /// what will be overwritten.
    /// </summary>
    internal static string BuildWholeMachineTemplateDownloadWarning(
        HostProgramTemplate template,
        string targetMachineName,
        string? targetMcuId,
        string targetChannel)
    {
        // A blank route falls back to a generic current-channel label.
        string channel = string.IsNullOrWhiteSpace(targetChannel) ? "当前已选通道" : targetChannel;
        return $"即将把整机模板“{template.Name}”下载到目标 MCU。\r\n" +
            $"模板 ID：{template.TemplateId:D}\r\n" +
            $"目标机器：{targetMachineName}\r\n" +
            $"目标 MCU ID：{targetMcuId ?? "尚未识别"}\r\n" +
            $"连接通道：{channel}\r\n\r\n" +
            "将覆盖目标 MCU 的任务 Slot 0–10、函数、程序注释、点阵、数据字典和全部 MCU 系统参数；" +
            "模板中的像素脉冲比例、ROI、仿射矩阵也会保存为该目标机器的 Host 配置。\r\n\r\n" +
            "模板窗口仍保持 TemplateId，不会改成目标 MCU ID。是否继续？";
    }

    internal async Task DownloadWholeMachineTemplateToConnectedMcuAsync(HostProgramTemplate template)
    {
        // A second request while a download runs is ignored without a message.
        if (_templateDownloadInProgress)
            return;
        ProgramFileModel model;
        try
        {
            EnsureTemplateScope(template, WholeMachineTemplateScope, "整机模板");
            // Scope and format errors abort with a message before the busy flag is set or the MCU
            // is touched.
            model = ResolveTemplateProgramModel(template) ?? throw new InvalidDataException("整机模板格式无效。");
        }
        catch (Exception exception)
        {
            AppMessageBox.Show(this, exception.Message, "下载整机模板", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        // The distinct slot indices must be exactly 0 to ProgramSlotCount-1. With 11 slots,
        // indices 0–9 or 0–11 fail. Duplicates pass because of Distinct. A null Programs list
        // counts as empty and fails.
        bool hasAllTaskSlots = (model.Programs ?? new List<ProgramSlotFileItem>()).Select(program => program.ProgramIndex).Distinct().OrderBy(index => index).SequenceEqual(Enumerable.Range(0, ProgramSlotCount));
        if (!hasAllTaskSlots)
        {
            AppMessageBox.Show(this, "该整机模板没有完整保存 Slot 0–10，已取消下载。", "下载整机模板", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        _templateDownloadInProgress = true;
        // Waits up to 30 seconds, in 100 ms steps, for a startup MCU load to finish, without
        // blocking the UI thread.
        DateTime waitDeadline = DateTime.UtcNow.AddSeconds(30);
        while (_startupMcuLoadInProgress && DateTime.UtcNow < waitDeadline)
            await Task.Delay(100);
        // Each early return below clears the busy flag itself, because the try/finally has not
        // started yet.
        if (_startupMcuLoadInProgress || _editorServerBusy || serial?.IsFirmwareUpdateInProgress == true)
        {
            AppMessageBox.Show(this, "机器数据读取、数据库写入或固件升级尚未完成，请稍后重试。", "下载整机模板", MessageBoxButtons.OK, MessageBoxIcon.Information);
            _templateDownloadInProgress = false;
            return;
        }
        if (serial is not { IsPortOpen: true, IsConnected: true })
        {
            AppMessageBox.Show(this, "目标 MCU 已断开连接。", "下载整机模板", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _templateDownloadInProgress = false;
            return;
        }
        if (!HostAccountContext.HasPermission("MACHINE.CONFIGURE"))
        {
            AppMessageBox.Show(this, "当前角色没有修改机器配置的权限。", "下载整机模板", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _templateDownloadInProgress = false;
            return;
        }
        string routeDetail = string.IsNullOrWhiteSpace(_machineConnectionEndpoint)
            ? _machineAccessRoute.ToString()
            : $"{_machineAccessRoute} / {_machineConnectionEndpoint}";
        string warning = BuildWholeMachineTemplateDownloadWarning(
            template,
            _connectedMachineDisplayName,
            _connectedMcuUid,
            routeDetail);
        // No is the default button, so pressing Enter cancels.
        if (AppMessageBox.Show(this, warning, "下载整机模板",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) { _templateDownloadInProgress = false; return; }
        // Records whether this method must take configuration mode itself. Only in that case does
        // it release the mode afterwards.
        bool enterBackendConfigMode = !HostOwnsConfigurationMode();
        _templateDownloadInProgress = true;
        UseWaitCursor = true;
        Enabled = false;
        try
        {
            string exitWarning = string.Empty;
            using (BeginMcuSaveProgress(LocalText("整机下发", "Save machine to MCU")))
            {
                if (enterBackendConfigMode)
                {
                    SetStatus("模板下发：正在停机并取得配置权...");
                    // The machine must stop and the host must own configuration mode before
                    // anything is written. Otherwise the download aborts with nothing sent.
                    if (!ExecuteSystemStop())
                        throw new InvalidOperationException("目标机器停机失败，未开始下载模板。");
                    EnterMcuConfigMode();
                    if (!HostOwnsConfigurationMode())
                        throw new InvalidOperationException("Host 未取得目标 MCU 配置权，未开始下载模板。");
                }
                SetStatus($"正在载入模板“{template.Name}”并准备下发...");
                LoadProgramFileModel(model);
                // A false result throws, and MCU writes made before the failure stay in place.
                if (!SaveConfigDefaultToFileAndMcu(false))
                    throw new InvalidOperationException("模板下发未完成，请查看状态栏和通信日志。");
                SetMcuSaveStage(LocalText("结束 MCU 配置", "Finishing MCU configuration"));
                // Failing to leave configuration mode is not fatal, because the data is already
                // written. It becomes a warning appended to the success message.
                if (enterBackendConfigMode && !TryExitOwnedConfigurationMode(out string? exitError))
                    exitWarning = "\r\n\r\n数据已写入，但退出配置调试模式失败：" + exitError;
            }
            // Waits for the save completion task so that _mcuSaveDatabaseSucceeded reflects the
            // finished database step.
            await _mcuSaveCompletion;
            if (!_mcuSaveDatabaseSucceeded)
                exitWarning += "\r\n\r\n" + LocalText("MCU 已写入，数据库保存未完成，请查看状态详情。", "MCU data was written; database saving is incomplete. See status details.");
            if (_mcuSaveDatabaseSucceeded)
                SetStatus($"整机模板“{template.Name}”已下载到 {_connectedMachineDisplayName}");
            AppMessageBox.Show(
                this,
                $"整机模板下载完成。\r\n\r\n" +
                $"模板 ID：{template.TemplateId:D}\r\n" +
                $"目标 MCU ID：{_connectedMcuUid ?? "尚未识别"}\r\n" +
                "已写入 Slot 0–10、函数、程序注释、点阵、数据字典和全部 MCU 系统参数；Host 机器配置也已更新。" +
                exitWarning,
                "下载整机模板",
                MessageBoxButtons.OK,
                string.IsNullOrEmpty(exitWarning) ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
        catch (Exception exception)
        {
            // Waits for the pending save on failure too. Configuration mode is released only if
            // this method took it and the host still owns it.
            await _mcuSaveCompletion;
            if (enterBackendConfigMode && HostOwnsConfigurationMode())
                TryExitOwnedConfigurationMode(out _);
            SetStatus("整机模板下载未完成：" + exception.Message);
            AppMessageBox.Show(
                this,
                "整机模板下载未完成：" + exception.Message +
                "\r\n\r\n该操作包含多次 MCU 写入，失败前已经确认写入的部分不会自动回滚。请保持连接并重新执行。",
                "下载整机模板失败",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            // Re-enables the form and clears the busy flag whatever the outcome.
            Enabled = true;
            UseWaitCursor = false;
            _templateDownloadInProgress = false;
            Activate();
        }
    }
}
