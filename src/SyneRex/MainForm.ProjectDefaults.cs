/*
 * Part of the main form that moves a whole machine setup between the editor, the MCU and the
 * central database, and reconciles them after an MCU read. A full download checks the system
 * settings, task slots and point matrix, asks for confirmation, and then writes system settings,
 * every task slot (text metadata, image, read-back check) and the point table to the MCU before
 * saving host-side configuration to the database. A full read replaces the point table and every
 * slot with what the MCU returns and resets the shared flags saying which text metadata came from
 * the MCU. The project stored in the database is then compared against that read. Database labels,
 * task names and display names are applied only where the MCU supplied no text of its own, and
 * mismatched rows and slots are recorded in the form's mismatch sets.
 */
using Dalbezo.Data;
using MvCamCtrl.NET;
using OpenCvSharp;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SectionData = System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>;
using FormTimer = System.Windows.Forms.Timer;
namespace SyneRex
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns true only when every stage succeeds. The checks and prompts all run before
        /// BeginMcuSaveProgress, so a refusal or a failed check writes nothing to the MCU. A
        /// failure after SendMotionSystemConfig returns false without undoing the system settings
        /// already sent. Passing confirmDownload false skips the three confirmation prompts but
        /// keeps every validation step.
        /// </summary>
        private bool SaveConfigDefaultToFileAndMcu(bool confirmDownload = true)
        {
            // Refuses to start while a server read or write for the editor is still pending, so
            // the two cannot interleave on the same program data.
            if (_editorServerBusy)
            {
                SetStatus("服务器读写尚未完成，请稍后下发");
                return false;
            }
            // The write-tracking scope wraps every step, including the early returns, because
            // disposal runs however the block is left.
            using (TrackProgramDataWrite())
            {
            // Pending grid edits are committed first so that the system-settings read and the slot
            // snapshot below see the values the user typed.
            CommitProgramEditorEdits();
            if (!TryReadMotionSystemConfigInputs(out MotionSystemConfigModel systemConfig, out string systemError))
            {
                AppMessageBox.Show(this, systemError, "系统参数");
                return false;
            }
            if (serial == null || !serial.IsConnected)
            {
                AppMessageBox.Show(this, "MCU 未连接");
                return false;
            }
            // Copies the slot open in the editor back into _programSlots, because every later
            // check and the download read from that array.
            SaveActiveProgramSlotFromUi();
            if (!ConfirmAndTruncateProjectTextRemarks(Enumerable.Range(0, ProgramSlotCount), true))
            {
                return false;
            }
            // The model is used here only to check whether the point list is empty before the
            // point-table download.
            ProgramFileModel projectModel = BuildProgramFileModel(systemConfig);
            if (!TryValidateProgramSlotsBeforeStorage(Enumerable.Range(0, ProgramSlotCount), out string validationError))
            {
                AppMessageBox.Show(this, validationError, "整机任务参数检查", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SetStatus("整机未下发：指令参数不满足条件");
                return false;
            }
            // Firmware support for signal waits is checked for all slots before the confirmation
            // prompt, so an unsupported slot stops the download without asking the user anything.
            if (!EnsureSignalWaitFirmwareForSlots(Enumerable.Range(0, ProgramSlotCount)))
            {
                return false;
            }
            if (confirmDownload && AppMessageBox.Show(
                    this,
                    "将任务 Slot 0–10、点阵、数据字典和全部 MCU 系统参数下发，并保存本机视觉校准（像素脉冲比例、ROI、仿射矩阵），是否继续？",
                    "整机下发",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return false;
            }
            // The empty-slot and empty-point prompts are asked here, which is why the slot and
            // point downloads below are called with their own confirmations turned off.
            if (confirmDownload && !ConfirmEmptyProgramSlotDownloads(Enumerable.Range(0, ProgramSlotCount)))
            {
                return false;
            }
            if (confirmDownload && projectModel.Points.Count == 0 && !ConfirmDownloadWillClearMcuConfigs(new[] { "点阵" }))
            {
                return false;
            }
            using var progress = BeginMcuSaveProgress(LocalText("整机下发", "Save machine to MCU"));
            if (!SendMotionSystemConfig(systemConfig, out string error))
            {
                SetStatus("Data save failed: " + error);
                AppMessageBox.Show(this, error);
                return false;
            }
            // A backup of the system settings is recorded only after the MCU has accepted them.
            RecordMcuBackup("SystemSettings", systemConfig);
            if (!DownloadAllProgramSlotsToMcu(confirmEmptySlots: false))
            {
                return false;
            }
            if (!DownloadProgramPointsToMcu(confirmEmptyPointTable: false))
            {
                return false;
            }
            // The host-side save runs only after system settings, all slots and the point table
            // have reached the MCU.
            SaveHostMachineConfigurationToDatabase();
            SetStatus("MCU data saved");
            return true;
            }
        }
        /// <summary>
        /// A second request during a startup load returns at once instead of starting another MCU
        /// read.
        /// </summary>
        private void LoadConfigDefaultFromMcu()
        {
            if (_startupMcuLoadInProgress)
            {
                return;
            }
            RunStartupMcuLoadWithProgress();
        }
        /// <summary>
        /// Always returns true, because the backend call reports no outcome to this method.
        /// </summary>
        private bool SaveActiveProgramSlotToLocal()
        {
            BackupActiveProgramSlotToBackend();
            return true;
        }
        private bool LoadActiveProgramSlotFromLocal()
        {
            ReadActiveProgramSlotFromBackend();
            return true;
        }
/// <summary>
/// Reads the point grid into _programPoints first, then copies each point into a new item, so the
/// returned model does not share point objects with the editor. Null labels become empty strings.
/// </summary>
private ProgramPointFileModel BuildProgramPointFileModel()
{
SaveProgramPointsFromUi();
var model = new ProgramPointFileModel();
foreach (ProgramPointFileItem point in _programPoints)
{
model.Points.Add(new ProgramPointFileItem
{
Label = point.Label ?? string.Empty,
X = point.X,
Y = point.Y,
Z = point.Z,
R = point.R
});
}
return model;
}
/// <summary>
/// Updates only the in-memory point list and the status text. Persistence to the database happens
/// later, when edit mode is left.
/// </summary>
private bool SaveProgramPointsSectionToConfigDefault(bool updateFromUi = true)
{
if (updateFromUi)
{
SaveProgramPointsFromUi();
}
SetEditorSaveStatus("点阵已更新；退出编辑模式时可保存到数据库");
return true;
}
/// <summary>
/// Asks the user before an empty point table is sent, unlike the full-machine path, which asks once
/// itself.
/// </summary>
private bool SaveProgramPointsSectionToConfigDefaultAndMcu()
{
return DownloadProgramPointsToMcu(confirmEmptyPointTable: true);
}
/// <summary>
/// Fields are included so that public fields as well as properties appear in the JSON, matching the
/// IncludeFields option used when a project is read back.
/// </summary>
private static string SerializeProgramFileModel(ProgramFileModel model)
{
var jsonOptions = new System.Text.Json.JsonSerializerOptions
{
WriteIndented = true,
IncludeFields = true
};
return System.Text.Json.JsonSerializer.Serialize(model, jsonOptions);
}
private bool LoadProgramPointsFromLocal()
{
// On failure the current _programPoints and UI are left untouched, and both a message box and a
// status line carry the reason.
ProgramPointFileModel? model = LoadMachinePointModelFromDatabase(out string error);
if (model == null)
{
AppMessageBox.Show("点阵从数据库加载失败: " + error);
SetStatus("点阵从数据库加载失败");
return false;
}
// The list is replaced before the UI reload and the usage monitor refresh, both of which read
// _programPoints.
ReplaceProgramPoints(model.Points);
LoadProgramPointsIntoUi();
UpdateProgramUsageMonitor();
SetStatus("点阵已从数据库加载: " + _programPoints.Count + "点");
return true;
}
// Point matrix is owned by the machine in the central database.
private ProgramPointFileModel? LoadMachinePointModelFromDatabase(out string error)
{
    // Returns null with a reason when the window has no owner ID or the database has no
    // point-matrix section for it. On success the error is empty.
    if (!TryGetConfigurationOwnerId(out Guid ownerId))
    {
        error = "当前窗口没有有效的机器 ID。";
        return null;
    }
    if (HostCentralDatabase.Shared.TryLoadOwnedConfiguration<ProgramPointFileModel>(
            ownerId,
            PointMatrixTemplateSection,
            out ProgramPointFileModel? model))
    {
        error = string.Empty;
        return model;
    }
    error = "数据库中还没有该机器的点阵配置。";
    return null;
}

private ProgramFileModel? LoadMachineProjectModelFromDatabase(out string error)
{
    if (!TryGetConfigurationOwnerId(out Guid ownerId))
    {
        error = "当前窗口没有有效的机器 ID。";
        return null;
    }
    // The whole project is stored as one JSON document per owner ID.
    HostMachineUserDataProject? project = HostCentralDatabase.Shared.LoadProject(ownerId);
    if (project == null)
    {
        error = "数据库中还没有该机器的完整工程。";
        return null;
    }
    try
    {
        // Names match case-insensitively and fields are filled as well as properties. Only
        // JsonException is caught and turned into an error text.
        ProgramFileModel? model = System.Text.Json.JsonSerializer.Deserialize<ProgramFileModel>(
            project.Data.GetRawText(),
            new System.Text.Json.JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true });
        // Only format version 9 is accepted. A null result or any other version is reported as an
        // error rather than converted.
        if (model == null || model.FormatVersion != 9)
        {
            error = "数据库工程不是当前基线格式 9。";
            return null;
        }
        error = string.Empty;
        return model;
    }
    catch (System.Text.Json.JsonException exception)
    {
        error = "数据库工程解析失败: " + exception.Message;
        return null;
    }
}
/// <summary>
/// Returns all mismatch descriptions joined by newlines, or an empty string when nothing differs.
/// When the project cannot be loaded it returns the load error and leaves the mismatch sets and UI
/// untouched. Database values are applied only as labels, task names and display names. System
/// settings are compared, never loaded.
/// </summary>
private string ApplyProjectDefaultAfterMcuRead(bool systemConfigOk, bool programsOk)
{
ProgramFileModel? model = LoadMachineProjectModelFromDatabase(out string error);
if (model == null)
{
    return error;
}
var mismatchMessages = new List<string>();
var matchedProgramSlots = new HashSet<int>();
int matchedProgramCount = 0;
    int mismatchedProgramCount = 0;
    int rowCountMismatchSlotCount = 0;
    // The three mismatch sets are cleared before any comparison, so they describe only this read.
    // The UI later reads them to mark rows and slots.
    _programLabelMismatchSlots.Clear();
    _programLabelMismatchRowsBySlot.Clear();
    _programPointLabelMismatchRows.Clear();
// Task and point reconciliation run only after a complete program read. Otherwise a single skip
// notice is added and the mismatch sets stay empty.
if (programsOk)
{
var programMismatchMessages = new List<string>();
ApplyProjectDefaultProgramMetadata(
    model,
    matchedProgramSlots,
    out matchedProgramCount,
    out mismatchedProgramCount,
    out rowCountMismatchSlotCount,
    programMismatchMessages);
if (programMismatchMessages.Count > 0)
{
    string taskMessage = LocalText(
        $"任务：{mismatchedProgramCount} 行指令不一致",
        $"Tasks: {mismatchedProgramCount} instruction row(s) differ");
    if (rowCountMismatchSlotCount > 0)
    {
        taskMessage += LocalText(
            $"，{rowCountMismatchSlotCount} 个任务的行数不一致",
            $"; {rowCountMismatchSlotCount} task(s) have different row counts");
    }
    // Example: 11 differing rows across 2 tasks with different row counts give one line that
    // starts with the totals and then lists the per-row details joined by semicolons.
    mismatchMessages.Add(taskMessage + LocalText("。", ". ") + string.Join(_uiLanguage == UiLanguage.Chinese ? "；" : "; ", programMismatchMessages));
}
int matchedPointLabelCount = 0;
int mismatchedPointLabelCount = 0;
// When the MCU supplied its own point labels, the database labels are not applied and no point
// comparison is made.
if (!_pointTextMetadataAuthoritative)
{
    ApplyProjectDefaultPointLabels(model.Points, _programPoints, out matchedPointLabelCount, out mismatchedPointLabelCount);
}
if (!_pointTextMetadataAuthoritative && mismatchedPointLabelCount > 0)
{
    mismatchMessages.Add(LocalText(
        $"点阵：{matchedPointLabelCount} 行已加载数据库标签；{mismatchedPointLabelCount} 行与数据库记录不一致，已保留 MCU 点阵并将标签标红",
        $"Point matrix: database labels were loaded for {matchedPointLabelCount} row(s); {mismatchedPointLabelCount} row(s) differ from the database record. MCU points were retained + their labels marked in red"));
}
}
else
{
    mismatchMessages.Add(LocalText(
        "任务/点阵：MCU 读取未完成，已跳过数据库标签、任务名称和点阵比对",
        "Tasks/point matrix: MCU reading did not complete; comparison of database labels, task names, + points was skipped"));
}
// The comparison uses the values currently in the settings inputs. A failed read of those inputs
// also counts as a mismatch. If systemConfigOk is false while the project has settings, nothing is
// reported.
if (systemConfigOk && model.SystemSettings != null)
{
    if (!TryReadMotionSystemConfigInputs(out MotionSystemConfigModel systemConfig, out _) || !AreMotionSystemConfigsIdentical(model.SystemSettings.Value, systemConfig))
    {
        mismatchMessages.Add(LocalText("系统配置：与 MCU 读取结果不一致，已保留 MCU 配置，未加载数据库记录", "System settings: the database record differs from the MCU; MCU settings were retained + the database record was not loaded"));
    }
}
else if (model.SystemSettings == null)
{
    mismatchMessages.Add(LocalText("系统配置：数据库工程中没有系统配置", "System settings: the database project does not contain system settings"));
}
// Database display names are used only when the MCU neither supplied authoritative dictionary text
// nor offers a dictionary protocol.
if (!_dataDictionaryMetadataAuthoritative && !_dataDictionaryProtocolAvailable)
{
if (model.DisplayNames != null)
{
    ApplyProjectDefaultDisplayNames(model.DisplayNames, matchedProgramSlots);
}
else
{
    mismatchMessages.Add(LocalText("数据字典：数据库工程中没有数据字典", "Data dictionary: the database project does not contain a data dictionary"));
}
}
// The UI refresh runs on every path that loaded a project, even when nothing was applied, so
// names, titles and slot states match the reconciled data.
ApplyDisplayNames();
PopulateDisplayNameTree();
LoadProgramSlotIntoUi(_activeProgramIndex);
UpdateProgramGroupTitles();
for (int slotIndex = 0; slotIndex < ProgramSlotCount; slotIndex++)
{
    ApplyProgramSlotUiState(slotIndex);
}
UpdateProgramUsageMonitor();
return string.Join(Environment.NewLine, mismatchMessages);
}
/// <summary>
/// Fills matchedProgramSlots with every in-range slot the project contains. Counts matched rows,
/// differing rows and slots whose row counts differ, and writes database labels and names into the
/// MCU-read slots in _programSlots. Slot indexes outside 0 to ProgramSlotCount-1 are skipped, and a
/// null program list counts as empty.
/// </summary>
private void ApplyProjectDefaultProgramMetadata(
    ProgramFileModel model,
    HashSet<int> matchedProgramSlots,
    out int matchedCount,
    out int mismatchedRowCount,
    out int rowCountMismatchCount,
    List<string> mismatchMessages)
{
    matchedCount = 0;
    mismatchedRowCount = 0;
    rowCountMismatchCount = 0;
    foreach (ProgramSlotFileItem slotItem in model.Programs ?? Enumerable.Empty<ProgramSlotFileItem>())
    {
        int slotIndex = slotItem.ProgramIndex;
        if (slotIndex < 0 || slotIndex >= ProgramSlotCount)
        {
            continue;
        }
        // The database slot is built into a separate model. The MCU slot already in _programSlots
        // is the one that gets changed and kept.
        ProgramSlotModel localSlot = BuildProgramSlotModelFromFileItem(slotItem, slotIndex);
        ProgramSlotModel mcuSlot = _programSlots[slotIndex];
        NormalizeProgramSlotModel(mcuSlot);
        // The task name always comes from the database copy, even for slots whose text came from
        // the MCU.
        mcuSlot.Name = NormalizeProgramSlotName(slotIndex, localSlot.Name);
        if (_programTextProtocolAvailableSlots.Contains(slotIndex))
        {
            // The MCU transmits this slot's task/function text together with the slot image. Never
            // replace MCU task labels or function names with a potentially stale project copy.
            _programSlots[slotIndex] = mcuSlot;
            matchedProgramSlots.Add(slotIndex);
            // Every main row and every function row of such a slot counts as matched, without
            // being compared.
            matchedCount += mcuSlot.Operations.Count + mcuSlot.Functions.Sum(function => function.Operations.Count);
            continue;
        }
        var mismatchedRows = new HashSet<int>();
        // Only rows present on both sides are compared. Example: MCU with 5 rows and database with
        // 7 compares rows 0 to 4, then reports one row-count mismatch for the slot.
        int instructionalCount = Math.Min(mcuSlot.Operations.Count, localSlot.Operations.Count);
        for (int index = 0; index < instructionalCount; index++)
        {
            // The database label is copied before the type check, so a row whose type differs
            // still receives the database label and is then marked as mismatched.
            mcuSlot.Operations[index].Label = localSlot.Operations[index].Label ?? string.Empty;
            if (!AreProgramOperationsInstructionIdentical(localSlot.Operations[index], mcuSlot.Operations[index]))
            {
                mismatchedRows.Add(index);
                mismatchedRowCount++;
                // At most ListedDetailLineLimit detail lines are listed. The cap counts
                // every message in the shared list, including row-count messages, and any rows
                // beyond it are summarised once after the loop.
                if (mismatchMessages.Count < ListedDetailLineLimit)
                {
                    string localType = NormalizeProgramOperationType(localSlot.Operations[index].Type);
                    string mcuType = NormalizeProgramOperationType(mcuSlot.Operations[index].Type);
                    mismatchMessages.Add(LocalText(
                        $"{GetProgramSlotStatusName(slotIndex)} 第 {index + 1} 行：本地 {GetProgramOperationDisplayType(localType)}，MCU {GetProgramOperationDisplayType(mcuType)}",
                        $"{GetProgramSlotStatusName(slotIndex)} row {index + 1}: local {GetProgramOperationDisplayType(localType)}, MCU {GetProgramOperationDisplayType(mcuType)}"));
                }
            }
            else
            {
                matchedCount++;
            }
        }
        // A slot with different row counts joins _programLabelMismatchSlots even when every
        // compared row matched.
        if (mcuSlot.Operations.Count != localSlot.Operations.Count)
        {
            rowCountMismatchCount++;
            _programLabelMismatchSlots.Add(slotIndex);
            if (mismatchMessages.Count < ListedDetailLineLimit)
            {
                mismatchMessages.Add(LocalText(
                    $"{GetProgramSlotStatusName(slotIndex)} 行数不一致：本地 {localSlot.Operations.Count} 行，MCU {mcuSlot.Operations.Count} 行",
                    $"{GetProgramSlotStatusName(slotIndex)} row count differs: local {localSlot.Operations.Count}, MCU {mcuSlot.Operations.Count}"));
            }
        }
        if (mismatchedRows.Count > 0)
        {
            _programLabelMismatchRowsBySlot[slotIndex] = mismatchedRows;
            _programLabelMismatchSlots.Add(slotIndex);
        }
        // Jump targets are rebound after the database labels have been written into the rows, and
        // before the slot is stored back.
        RebindProgramJumpTargetsToLoadedMarks(mcuSlot);
        _programSlots[slotIndex] = mcuSlot;
        matchedProgramSlots.Add(slotIndex);
    }
    // The overflow figure assumes exactly ListedDetailLineLimit rows were listed. With a cap of 8
    // and 11 differing rows, the message reports 3 more.
    if (mismatchedRowCount > ListedDetailLineLimit)
    {
        mismatchMessages.Add(LocalText(
            $"另有 {mismatchedRowCount - ListedDetailLineLimit} 行指令不一致未列出",
            $"{mismatchedRowCount - ListedDetailLineLimit} additional differing instruction row(s) are not shown"));
    }
}
/// <summary>
/// Each row starts from the default model for its type. The homing normalization sees the file's
/// raw parameters before they are copied, so any copied key overwrites a value it set. Null marks,
/// labels and parameter values become empty strings, and functions are loaded after the main rows.
/// </summary>
private static ProgramSlotModel BuildProgramSlotModelFromFileItem(ProgramSlotFileItem slotItem, int fallbackSlotIndex)
{
var slot = new ProgramSlotModel { Name = NormalizeProgramSlotName(fallbackSlotIndex, slotItem.Name) };
if (slotItem.Operations != null)
{
    foreach (ProgramOperationFileItem operationItem in slotItem.Operations)
    {
        ProgramOperationRowModel operation = CreateDefaultProgramOperationModel(operationItem.Type ?? string.Empty);
        NormalizeHomingOperation(operation, operationItem.Parameters);
        operation.Mark = operationItem.Mark ?? string.Empty;
        operation.Label = operationItem.Label ?? string.Empty;
        if (operationItem.Parameters != null)
        {
            foreach (KeyValuePair<string, string> pair in operationItem.Parameters)
            {
                operation.Parameters[pair.Key] = pair.Value ?? string.Empty;
            }
        }
        slot.Operations.Add(operation);
    }
}
LoadProgramFunctionsFromFileItem(slotItem, slot);
NormalizeProgramSlotModel(slot);
return slot;
}
/// <summary>
/// Both slots are normalized in place before comparison, so callers' models are changed. Main rows
/// are compared by position. Functions are paired by FunctionId rather than by order, and a missing
/// partner or a different row count makes the slots differ.
/// </summary>
private static bool AreProgramSlotsInstructionIdentical(ProgramSlotModel localSlot, ProgramSlotModel mcuSlot)
{
    NormalizeProgramSlotModel(localSlot);
    NormalizeProgramSlotModel(mcuSlot);
    if (localSlot.Operations.Count != mcuSlot.Operations.Count)
    {
        return false;
    }
    for (int index = 0; index < localSlot.Operations.Count; index++)
    {
        if (!AreProgramOperationsInstructionIdentical(localSlot.Operations[index], mcuSlot.Operations[index]))
        {
            return false;
        }
    }
    if (localSlot.Functions.Count != mcuSlot.Functions.Count)
    {
        return false;
    }
    foreach (ProgramFunctionModel localFunction in localSlot.Functions)
    {
        // If several MCU functions share an ID, only the first one is compared.
        ProgramFunctionModel? mcuFunction = mcuSlot.Functions.FirstOrDefault(item => item.FunctionId == localFunction.FunctionId);
        if (mcuFunction == null || localFunction.Operations.Count != mcuFunction.Operations.Count)
        {
            return false;
        }
        for (int index = 0; index < localFunction.Operations.Count; index++)
        {
            if (!AreProgramOperationsInstructionIdentical(localFunction.Operations[index], mcuFunction.Operations[index]))
            {
                return false;
            }
        }
    }
    return true;
}

private static bool AreProgramOperationsInstructionIdentical(ProgramOperationRowModel localOperation, ProgramOperationRowModel mcuOperation)
{
// The normalized operation type defines the row's instruction identity. Labels never enter this comparison.
    return string.Equals(
        NormalizeProgramOperationType(localOperation.Type),
        NormalizeProgramOperationType(mcuOperation.Type),
        StringComparison.Ordinal);
}
/// <summary>
/// A null list counts as empty, so null and an empty list are equal. Points are compared by
/// position on X, Y, Z and R with exact equality, and labels are ignored.
/// </summary>
private static bool AreProgramPointsIdentical(
    IReadOnlyList<ProgramPointFileItem> localPoints,
    IReadOnlyList<ProgramPointFileItem> mcuPoints)
{
    int localCount = localPoints != null ? localPoints.Count : 0;
    int mcuCount = mcuPoints != null ? mcuPoints.Count : 0;
    if (localCount != mcuCount)
    {
        return false;
    }
    for (int index = 0; index < localCount; index++)
    {
        ProgramPointFileItem localPoint = localPoints[index];
        ProgramPointFileItem mcuPoint = mcuPoints[index];
        if (localPoint.X != mcuPoint.X ||
            localPoint.Y != mcuPoint.Y ||
            localPoint.Z != mcuPoint.Z ||
            localPoint.R != mcuPoint.R)
        {
            return false;
        }
    }
    return true;
}

// Adopts the restored project's point label for every MCU point whose coordinates match the
// local point at the same index; every other row is marked as mismatched.
private void ApplyProjectDefaultPointLabels(
    IReadOnlyList<ProgramPointFileItem> localPoints,
    IReadOnlyList<ProgramPointFileItem> mcuPoints,
    out int matchedLabelCount,
    out int mismatchedLabelCount)
{
    matchedLabelCount = 0;
    mismatchedLabelCount = 0;
    // Clears the row set itself, so callers need not, and mcuPoints must not be null. Labels are
    // written into the MCU point objects, which are the caller's _programPoints items.
    _programPointLabelMismatchRows.Clear();
    int localCount = localPoints != null ? localPoints.Count : 0;
    for (int index = 0; index < mcuPoints.Count; index++)
    {
        ProgramPointFileItem mcuPoint = mcuPoints[index];
        if (index < localCount &&
            localPoints[index].X == mcuPoint.X &&
            localPoints[index].Y == mcuPoint.Y &&
            localPoints[index].Z == mcuPoint.Z &&
            localPoints[index].R == mcuPoint.R)
        {
            mcuPoint.Label = localPoints[index].Label ?? string.Empty;
            matchedLabelCount++;
        }
        else
        {
            // No matching local record: keep the MCU-derived point and mark the label row red.
            _programPointLabelMismatchRows.Add(index);
            mismatchedLabelCount++;
        }
    }
    // Database points beyond the MCU count add to the mismatch total without adding rows, since
    // those rows do not exist in the MCU list. Example: 10 database points against 8 MCU points
    // add 2.
    if (localCount > mcuPoints.Count)
    {
        mismatchedLabelCount += localCount - mcuPoints.Count;
    }
}

// Both configs are normalized the same way before their serialized forms are compared.
private static bool AreMotionSystemConfigsIdentical(
    MotionSystemConfigModel localConfig,
    MotionSystemConfigModel mcuConfig)
{
    // Legacy button fields are imported and the defaults filled in on both configs before
    // serializing, so the comparison ignores differences that normalization removes. The text
    // comparison is ordinal and includes fields.
    ImportLegacyPhysicalButtonFields(ref localConfig);
    ImportLegacyPhysicalButtonFields(ref mcuConfig);
    NormalizeMotorDefaultRates(ref localConfig);
    NormalizeMotorDefaultRates(ref mcuConfig);
    NormalizePauseDeceleration(ref localConfig);
    NormalizeHomeProfiles(ref localConfig);
    NormalizePauseDeceleration(ref mcuConfig);
    NormalizeHomeProfiles(ref mcuConfig);
    var jsonOptions = new System.Text.Json.JsonSerializerOptions { IncludeFields = true };
    string localJson = System.Text.Json.JsonSerializer.Serialize(localConfig, jsonOptions);
    string mcuJson = System.Text.Json.JsonSerializer.Serialize(mcuConfig, jsonOptions);
    return string.Equals(localJson, mcuJson, StringComparison.Ordinal);
}
/// <summary>
/// Starts from the current displayNames task entries, case-insensitive, and takes database names
/// only for slots in matchedProgramSlots. All other sections come from the database copy. The
/// merged result replaces displayNames, and defaults are then filled in.
/// </summary>
private void ApplyProjectDefaultDisplayNames(DisplayNameConfig localDisplayNames, HashSet<int> matchedProgramSlots)
{
DisplayNameConfig filtered = CloneDisplayNameConfig(localDisplayNames);
DisplayNameConfig merged = CloneDisplayNameConfig(filtered);
merged.Programs = new Dictionary<string, string>(displayNames.Programs, StringComparer.OrdinalIgnoreCase);
merged.ProgramsEn = new Dictionary<string, string>(displayNames.ProgramsEn, StringComparer.OrdinalIgnoreCase);
foreach (int slotIndex in matchedProgramSlots)
{
string key = $"Program{slotIndex}";
if (filtered.Programs.TryGetValue(key, out string? zh))
{
merged.Programs[key] = zh;
}
if (filtered.ProgramsEn.TryGetValue(key, out string? en))
{
merged.ProgramsEn[key] = en;
}
}
displayNames = merged;
EnsureDisplayNameDefaults(displayNames);
}
/// <summary>
/// All slot images are built before anything is written, so a build error aborts without touching
/// the MCU. Writing stops at the first failing slot, leaving earlier slots already written. The
/// transfer-busy flag is cleared in finally on every exit.
/// </summary>
private bool DownloadAllProgramSlotsToMcu(bool confirmEmptySlots = true)
{
if (_editorServerBusy)
{
SetStatus("服务器读写尚未完成，请稍后下发");
return false;
}
using (TrackProgramDataWrite())
{
SetProgramTransferBusy(true);
try
{
SaveActiveProgramSlotFromUi();
if (!EnsureSignalWaitFirmwareForSlots(Enumerable.Range(0, ProgramSlotCount)))
{
    return false;
}
if (!ConfirmAndTruncateProjectTextRemarks(Enumerable.Range(0, ProgramSlotCount), false))
{
return false;
}
if (confirmEmptySlots && !ConfirmEmptyProgramSlotDownloads(Enumerable.Range(0, ProgramSlotCount)))
{
    SetStatus("全部任务下载已取消: 存在空任务");
    return false;
}
byte[][] images = new byte[ProgramSlotCount][];
for (int slotIndex = 0; slotIndex < ProgramSlotCount; slotIndex++)
{
    SetStatus($"检查任务参数: {slotIndex + 1}/11");
    if (!TryBuildProgramSlotImage(_programSlots[slotIndex], out byte[] image, out string buildError))
    {
        string statusName = GetProgramSlotStatusName(slotIndex);
        AppMessageBox.Show(statusName + "下载编译失败: " + buildError);
        SetStatus(statusName + " image build failed: " + buildError);
        return false;
    }
    images[slotIndex] = image;
}
using var progress = BeginMcuSaveProgress(LocalText("全部任务下发", "Save all tasks to MCU"));
// Running tasks are stopped only after every image has built, and before the first write.
StopProgramTasksBeforeStorageWrite();
for (int slotIndex = 0; slotIndex < ProgramSlotCount; slotIndex++)
{
    ReportIoProgress("Writing MCU tasks", slotIndex, ProgramSlotCount);
    byte[] image = images[slotIndex];
    // For each slot the text metadata is written before the image, and the image is read back and
    // compared before the slot backup is recorded.
    if (!TryWriteProgramTextMetadata(slotIndex, image, out string textMetadataError))
    {
        string statusName = GetProgramSlotStatusName(slotIndex);
        AppMessageBox.Show(statusName + "备注/函数名写入失败: " + textMetadataError);
        SetStatus(statusName + " text metadata failed: " + textMetadataError);
        return false;
    }
    if (!TrySendProgramSlotImage(slotIndex, image))
    {
        SetStatus(GetProgramSlotStatusName(slotIndex) + " download failed");
        return false;
    }
    if (!TryVerifyProgramSlotImage(slotIndex, image, out string verifyError))
    {
        string statusName = GetProgramSlotStatusName(slotIndex);
        AppMessageBox.Show(statusName + "下载后回读校验失败: " + verifyError);
        SetStatus(statusName + " verify failed: " + verifyError);
        return false;
    }
    RecordMcuSlotBackup(slotIndex, true);
}
// The dictionary is written only after all slots succeed. Its failure returns false even though
// the tasks are already on the MCU.
if (!TryWriteDataDictionaryMetadata(out string dictionaryError))
{
    AppMessageBox.Show("任务已写入，但数据字典写入 MCU 失败: " + dictionaryError);
    SetStatus("Data dictionary download failed: " + dictionaryError);
    return false;
}
SetStatus("全部任务已下载到MCU: 11个槽位");
// The recovery backup and compatibility refresh run only after a fully successful download.
SaveProjectTextRecoveryBackup("download-all");
RefreshProgramModeCompatibilityState();
return true;
}
finally
{
SetProgramTransferBusy(false);
}
}
}
/// <summary>
/// Returns false only when the port is closed or disconnected, or when a slot read fails for a
/// reason other than an empty slot. A failed point-table read or dictionary read still returns
/// true, and _lastMcuPointsReadOk or _lastMcuDictionaryReadOk shows which part failed.
/// </summary>
private bool ReadAllProgramSlotsFromMcu(bool confirmEmptyPointOverwrite = true, bool showMessageOnDisconnected = true)
{
    SetProgramTransferBusy(true);
    try
    {
    if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
    {
        if (showMessageOnDisconnected)
        {
            AppMessageBox.Show("机器未连接，无法读取全部任务");
        }
        SetStatus("全部任务读取失败: 机器未连接");
        return false;
    }
    SaveActiveProgramSlotFromUi();
    // Text-protocol availability and authority are recomputed fresh for every read.
    _programTextProtocolAvailableSlots.Clear();
    _pointTextMetadataAuthoritative = false;
    _pointTextProtocolAvailable = false;
    _dataDictionaryMetadataAuthoritative = false;
    _dataDictionaryProtocolAvailable = false;
    int fullReadCount = 0;
    int emptySlotCount = 0;
UpdateStartupLoadProgress(StartupText("正在读取全局点表...", "Reading global point table..."), StartupLoadProgramProgressStart, StartupText("点表", "Point table"));
_lastMcuPointsReadOk = false;
_lastMcuDictionaryReadOk = false;
// When the point table cannot be read or parsed, the current points stay in place and
// _lastMcuPointsReadOk stays false. The error text is not shown.
if (TryReadGlobalPointTableImageBytes(out byte[] pointBytes, out string pointError))
{
    var points = new List<ProgramPointFileItem>();
    if (TryParseProgramPointTable(pointBytes, 0, (uint)pointBytes.Length, points, out pointError))
    {
        bool pointMetadataApplied = TryApplyPointTextMetadata(pointBytes, points, out string pointMetadataError);
        // Point labels count as authoritative if the metadata was applied or the point text
        // protocol flag is set after that call.
        _pointTextMetadataAuthoritative = pointMetadataApplied || _pointTextProtocolAvailable;
        ApplyProgramPointsReadFromMcu(points, "读取全部任务", confirmEmptyPointOverwrite);
        _lastMcuPointsReadOk = true;
        UpdateStartupLoadProgress(StartupText("全局点表读取完成", "Global point table read complete"), StartupLoadSlotProgressStart, StartupText($"{points.Count}点", $"{points.Count} points"));
    }
}
for (int slotIndex = 0; slotIndex < ProgramSlotCount; slotIndex++)
{
    SetStatus(StartupText($"读取任务进度: {slotIndex + 1}/11", $"Task read progress: {slotIndex + 1}/11"));
    UpdateStartupLoadProgress(StartupText("正在读取任务...", "Reading tasks..."), ScaleProgress(StartupLoadSlotProgressStart, StartupLoadProgramProgressEnd, slotIndex, ProgramSlotCount), $"{slotIndex + 1}/11 {GetProgramSlotStatusName(slotIndex)}");
    if (!TryReadProgramSlotImageWithRetry(slotIndex, out ProgramSlotModel slot, out string readError))
    {
        // An empty-slot read becomes a default slot. Any other error aborts, and slots already
        // replaced earlier in the loop keep their new MCU content.
        if (!IsProgramSlotEmptyRead(readError))
        {
            AppMessageBox.Show(this, StartupText(GetProgramSlotStatusName(slotIndex) + "读取失败：" + readError + "\r\n\r\n读取失败不会按空任务处理，也不会继续覆盖 HOST 编辑区。", GetProgramSlotStatusName(slotIndex) + " read failed: " + readError + "\r\n\r\nA read failure is not treated as an empty task."), StartupText("MCU任务读取失败", "MCU task read failed"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            SetStatus(StartupText("全部任务读取中止：" + GetProgramSlotStatusName(slotIndex) + "读取失败", "Read all tasks stopped: " + GetProgramSlotStatusName(slotIndex) + " failed"));
            return false;
        }
        slot = CreateDefaultProgramSlotModel();
        SetStatus(StartupText(GetProgramSlotStatusName(slotIndex) + "已确认为空", GetProgramSlotStatusName(slotIndex) + " is confirmed empty"));
        emptySlotCount++;
    }
    else
    {
        fullReadCount++;
    }
    _programTextMetadataApplied.Remove(slotIndex);
    // Points belong to the global point table, so any point list on the slot model is cleared
    // before it is stored.
    slot.Points.Clear();
    _programSlots[slotIndex] = slot;
    UpdateProgramSlotUiStateFromContent(slotIndex);
    UpdateStartupLoadProgress(StartupText("正在读取任务...", "Reading tasks..."), ScaleProgress(StartupLoadSlotProgressStart, StartupLoadProgramProgressEnd, slotIndex + 1, ProgramSlotCount), $"{slotIndex + 1}/11 {GetProgramSlotStatusName(slotIndex)}");
}
LoadProgramSlotIntoUi(_activeProgramIndex);
UpdateProgramGroupTitles();
// The dictionary is read after all slots, and its result is kept in _lastMcuDictionaryReadOk.
_lastMcuDictionaryReadOk = TryReadAndApplyDataDictionaryMetadata(out string metadataError);
SaveProjectTextRecoveryBackup("read-all");
RefreshProgramModeCompatibilityState();
SetStatus(StartupText($"全部读取完成: 有内容 {fullReadCount}/11，空任务 {emptySlotCount}", $"Read all complete: populated {fullReadCount}/11, empty tasks {emptySlotCount}"));
if (!_lastMcuDictionaryReadOk)
{
    SetStatus("Tasks read; dictionary/name read failed: " + metadataError);
}
// Slot status and the editor have already been updated by this point, whatever the dictionary read
// returned.
return true;
    }
    finally
    {
        SetProgramTransferBusy(false);
    }
}
}
}
