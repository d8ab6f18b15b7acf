/*
 * Decides whether the machine may start new motion by fetching the lock state the server holds for
 * the connected MCU's 24-hex-digit UID, then persisting it and mirroring it into the serial
 * manager's motion gate. QueueMachineAccessSync sets the Checking phase and starts
 * SyncMachineAccessAsync, which runs at most once at a time under a semaphore. The sync resolves
 * the UID, applies the last persisted state, fetches from HostTelemetry with an 8-second limit and
 * marshals every state change back through RunOnUi. Failures fall back to the persisted state for
 * that UID, and a disconnect clears everything. The rest of the file lays out the monitor and
 * settings tab pages and queues debounced flushes of MCU mirror backups.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyneRex
{
    public partial class MainForm : Form
    {
        #region MCU login / machine-access lock
        /// <summary>
        /// Status of the access check; RenderMachineAccessState and UpdateMachineAccessUi give
        /// Idle, SyncFailed and Failed the same fallback branch, and SetMachineAccessPhase marks
        /// Checking, SyncFailed and Failed as still needing a sync.
        /// </summary>
        private enum MachineAccessPhase
        {
            Idle,
            Disconnected,
            Checking,
            Verified,
            OfflineUsingPersistedState,
            SyncFailed,
            Failed,
            Unsupported
        }

        /// <summary>
        /// New motion is blocked only by the applied lock flag, not by the phase, so a machine
        /// stays runnable while Checking or Failed unless a lock was restored or fetched.
        /// </summary>
        private bool MachineAccessAllowsNewMotion
        {
            get { return !_machineAccessLocked; }
        }

        /// <summary>
        /// Both status controls start hidden; the render call still fills in the labels and the
        /// refresh button's enabled state from the current fields.
        /// </summary>
        private void InitializeMachineAccessUi()
        {
            groupBoxMachineAccessStatus.Visible = false;
            lblMachineAccessMcuStatus.Visible = false;
            RenderMachineAccessState();
        }

        private void QueueMachineAccessSync()
        {
            // A sync needs an open, connected port outside bootloader mode; otherwise the request
            // is dropped without touching the phase.
            if (IsDisposed || Disposing || serial == null || !serial.IsPortOpen || !serial.IsConnected || serial.IsBootloaderMode)
                return;
            // A count of zero means a sync already holds the semaphore, so the running sync is
            // left to finish instead of resetting its phase to Checking.
            if (_machineAccessSyncLock.CurrentCount == 0)
                return;

            // Applying the persisted state first means the motion gate reflects the last known
            // server decision while the new fetch is in flight.
            if (IsValidMachineAccessUid(serial.McuUniqueId))
                RestorePersistedMachineAccessState(serial.McuUniqueId);
            _machineAccessPhase = MachineAccessPhase.Checking;
            _machineAccessSyncRequired = true;
            _machineAccessStatusDetail = string.Empty;
            ApplyMachineAccessCommandGate();
            RenderMachineAccessState();
            ApplyConfigurationModeUiLock();
            // Fire-and-forget: SyncMachineAccessAsync catches its own exceptions and reports
            // through RunOnUi, so the task is not awaited.
            _ = SyncMachineAccessAsync();
        }

        private void btnMachineAccessRefresh_Click(object sender, EventArgs e)
        {
            // Same connection test as QueueMachineAccessSync, but here the user gets a message
            // asking them to connect the MCU first.
            if (serial == null || !serial.IsPortOpen || !serial.IsConnected || serial.IsBootloaderMode)
            {
                _machineAccessStatusDetail = "请先连接MCU";
                RenderMachineAccessState();
                return;
            }
            QueueMachineAccessSync();
        }

        private async Task SyncMachineAccessAsync()
        {
            // A zero timeout makes this a try-acquire: a second caller returns at once instead of
            // queueing a duplicate fetch.
            if (!await _machineAccessSyncLock.WaitAsync(0))
                return;
            try
            {
                // The manager is captured once so later checks can detect that serial was replaced
                // by a new connection during an await.
                SerialPortManager manager = serial;
                string mcuUid = manager.McuUniqueId;
                if (!IsValidMachineAccessUid(mcuUid))
                {
                    LogMachineAccess(mcuUid, "UID unavailable; attempting port discovery recovery");
                    // Identity refresh is blocking with a 5000 ms limit, so it runs on the thread
                    // pool; cancelling the lifetime token ends the sync in the cancellation
                    // handler.
                    await Task.Run(() => manager.TryRefreshMcuIdentity(5000), _machineAccessLifetime.Token);
                    // If the connection changed or dropped while the UID was being refreshed, the
                    // result is abandoned without changing any state.
                    if (!ReferenceEquals(serial, manager)
                        || !manager.IsConnected
                        || manager.IsBootloaderMode)
                    {
                        return;
                    }
                    mcuUid = manager.McuUniqueId;
                }
                if (!IsValidMachineAccessUid(mcuUid))
                {
                    // Reached when the UID is still not 24 hex digits after recovery; the failure
                    // falls back to unlocked with revision 0 unless serial now reports a valid UID
                    // with a saved state.
                    RunOnUi(() => CompleteMachineAccessFailure(
                        null,
                        "无法读取24位MCU UID",
                        MachineAccessPhase.Failed));
                    return;
                }
                // Copied into a separate local so the lambdas below capture a value that is never
                // reassigned.
                string validatedMcuUid = mcuUid;
                LogMachineAccess(validatedMcuUid, "sync started");
                // Reapplies the saved lock for this UID on the UI thread before the network call,
                // so a locked machine stays blocked during the fetch.
                RunOnUi(() => RestorePersistedMachineAccessState(validatedMcuUid));

                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_machineAccessLifetime.Token))
                {
                    // The linked source cancels on an 8-second timeout or when the form's lifetime
                    // token is cancelled; either case ends in the OperationCanceledException
                    // handler, which reports a timeout as a failure unless the form is closing.
                    timeout.CancelAfter(TimeSpan.FromSeconds(8));
                    MachineAccessFetchResult fetched = await HostTelemetry.Shared
                        .FetchMachineAccessAsync(validatedMcuUid, timeout.Token);
                    // Drops the response if the port was swapped, disconnected or now reports a
                    // different UID (compared ignoring case), so one device's state is never
                    // applied to another.
                    if (!IsCurrentMachineAccessConnection(manager, validatedMcuUid))
                        return;
                    if (!fetched.Success)
                    {
                        // The server error is trimmed, flattened to one line and capped at 240
                        // characters before it reaches the status label and the log.
                        string error = SafeMachineAccessError(fetched.Error, "无法获取机器状态");
                        RunOnUi(() => CompleteMachineAccessFailure(
                            null,
                            error,
                            MachineAccessPhase.Failed));
                        return;
                    }

                    // Only an AccessState equal to "locked" (ignoring case) means locked; any
                    // other value, including null or empty, maps to Normal.
                    var expected = new MachineAccessExpectedState(
                        string.Equals(fetched.AccessState, "locked", StringComparison.OrdinalIgnoreCase)
                            ? MachineAccessState.Locked
                            : MachineAccessState.Normal,
                        fetched.AccessRevision);
                    LogMachineAccess(validatedMcuUid, $"server state={expected.State} revision={expected.Revision}");
                    RunOnUi(() =>
                    {
                        // Saving before the fields are set means a later failure or reconnect
                        // restores exactly this state through RestorePersistedMachineAccessState.
                        HostCentralDatabase.Shared.SaveMachineAccessState(
                            validatedMcuUid,
                            expected.State == MachineAccessState.Locked,
                            expected.Revision);
                        // Verified state clears the pending-lock flag, and SetMachineAccessPhase
                        // then pushes the new lock to the motion gate and redraws the UI.
                        _machineAccessExpected = expected;
                        _machineAccessLocked = expected.State == MachineAccessState.Locked;
                        _machineAccessPendingLocked = false;
                        _machineAccessRevision = expected.Revision;
                        SetMachineAccessPhase(
                            MachineAccessPhase.Verified,
                            string.Empty);
                        LogMachineAccess(
                            validatedMcuUid,
                            $"verified server state={expected.State} revision={expected.Revision}");
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled lifetime token means the form is shutting down, so no UI update is
                // attempted; otherwise the cancellation came from the 8-second timer.
                if (_machineAccessLifetime.IsCancellationRequested)
                    return;
                RunOnUi(() => CompleteMachineAccessFailure(
                    null,
                    "同步超时",
                    MachineAccessPhase.Failed));
            }
            catch (Exception ex)
            {
                // Any other exception becomes a Failed phase with its message sanitised, or with a
                // generic fallback text if the message is blank.
                string error = SafeMachineAccessError(ex.Message, "未知同步错误");
                RunOnUi(() => CompleteMachineAccessFailure(
                    _machineAccessSnapshot,
                    error,
                    MachineAccessPhase.Failed));
            }
            finally
            {
                // Every exit path, including the early returns inside the try, releases the
                // semaphore, so the next QueueMachineAccessSync is not locked out.
                _machineAccessSyncLock.Release();
            }
        }

        /// <summary>
        /// Sends the query command synchronously and returns null if the send fails or the 12-byte
        /// reply fails its checks. The result is a snapshot of the active state, the pending state
        /// and their two revisions.
        /// </summary>
        private static MachineAccessSnapshot QueryMachineAccess(SerialPortManager manager)
        {
            const byte queryMachineAccessCommand = (byte)CMD_ID_LONG.QUERY_MACHINE_ACCESS;
            if (!manager.SendCommandSync(queryMachineAccessCommand,
                                         Array.Empty<byte>(), CMD_TIMEOUT_SET_CONFIG_MS))
            {
                return null;
            }
            byte[] data = manager.GetLastResultPayloadSnapshot();
            // The reply must be exactly 12 bytes, with byte 0 equal to Locked's value, byte 1 no
            // greater than Locked, and byte 2 either PendingNone or no greater than Locked; byte 3
            // is not read.
            if (data.Length != 12
                || data[0] != (byte)MachineAccessState.Locked
                || data[1] > (byte)MachineAccessState.Locked
                || (data[2] != (byte)MachineAccessState.PendingNone &&
                    data[2] > (byte)MachineAccessState.Locked))
            {
                return null;
            }
            // The active revision comes from bytes 4–7 and the pending revision from bytes 8–11;
            // the length check above keeps both reads in range.
            return new MachineAccessSnapshot(
                (MachineAccessState)data[1],
                (MachineAccessState)data[2],
                ReadMachineAccessUInt32Be(data, 4),
                ReadMachineAccessUInt32Be(data, 8));
        }

        private void ReadHeartbeatMachineAccess(byte[] data)
        {
        }

        /// <summary>
        /// Passes the four bytes starting at offset to ParseUInt32Be in array order; the caller
        /// must ensure offset + 3 is inside the array.
        /// </summary>
        private static uint ReadMachineAccessUInt32Be(byte[] data, int offset)
        {
            return ParseUInt32Be(data[offset], data[offset + 1],
                                 data[offset + 2], data[offset + 3]);
        }

        /// <summary>
        /// Accepts exactly 24 characters that are all hex digits in either case; null or any other
        /// length is rejected.
        /// </summary>
        private static bool IsValidMachineAccessUid(string value)
        {
            return value != null
                   && value.Length == 24
                   && value.All(Uri.IsHexDigit);
        }

        /// <summary>
        /// The MCU matches the server if the expected state is already active with the same
        /// revision and nothing is pending, or if it is queued as pending with that revision.
        /// Example: expected Locked/7 against active Normal/6 and pending Locked/7 matches through
        /// the pending branch.
        /// </summary>
        private static bool SnapshotMatchesExpected(MachineAccessSnapshot snapshot,
                                                    MachineAccessExpectedState expected)
        {
            bool applied = snapshot.Active == expected.State
                           && snapshot.ActiveRevision == expected.Revision
                           && snapshot.Pending == MachineAccessState.PendingNone;
            bool pending = snapshot.Pending == expected.State
                           && snapshot.PendingRevision == expected.Revision;
            return applied || pending;
        }

        /// <summary>
        /// A saved lock is usable whenever either slot is Locked; an unlocked state is usable only
        /// if it carries a non-zero active revision, so Normal with revision 0 is rejected.
        /// </summary>
        private static bool CanUsePersistedMachineAccessState(
            MachineAccessSnapshot snapshot)
        {
            if (snapshot.Active == MachineAccessState.Locked
                || snapshot.Pending == MachineAccessState.Locked)
            {
                return true;
            }
            return snapshot.Active == MachineAccessState.Normal
                   && snapshot.ActiveRevision != 0u;
        }

        private bool IsCurrentMachineAccessConnection(
            SerialPortManager manager,
            string mcuUid)
        {
            return ReferenceEquals(serial, manager)
                   && manager.IsConnected
                   && string.Equals(manager.McuUniqueId, mcuUid,
                                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The change test runs before the fields are overwritten; a first snapshot counts as
        /// changed through the null-conditional comparison, because null differs from any revision.
        /// </summary>
        private void ApplyMachineAccessSnapshot(MachineAccessSnapshot snapshot)
        {
            bool changed = _machineAccessLocked != (snapshot.Active == MachineAccessState.Locked)
                           || _machineAccessPendingLocked != (snapshot.Pending == MachineAccessState.Locked)
                           || _machineAccessRevision != snapshot.ActiveRevision
                           || _machineAccessSnapshot?.PendingRevision != snapshot.PendingRevision;
            _machineAccessSnapshot = snapshot;
            _machineAccessLocked = snapshot.Active == MachineAccessState.Locked;
            _machineAccessPendingLocked = snapshot.Pending == MachineAccessState.Locked;
            _machineAccessRevision = snapshot.ActiveRevision;
            // The gate and the labels update on every call, but the heavier configuration-mode
            // lock is reapplied only when something changed.
            ApplyMachineAccessCommandGate();
            RenderMachineAccessState();
            if (changed)
                ApplyConfigurationModeUiLock();
        }

        /// <summary>
        /// The snapshot argument is not read; the lock always falls back to the persisted state for
        /// the current UID, or to unlocked with revision 0 when no valid UID is available.
        /// </summary>
        private void CompleteMachineAccessFailure(MachineAccessSnapshot snapshot,
                                                  string error,
                                                  MachineAccessPhase phase)
        {
            // Clearing the expected state makes the status text drop the server-required part and
            // show the server status as unknown.
            _machineAccessExpected = null;
            _machineAccessPendingLocked = false;

            string mcuUid = serial?.McuUniqueId;
            if (IsValidMachineAccessUid(mcuUid))
            {
                RestorePersistedMachineAccessState(mcuUid);
            }
            else
            {
                _machineAccessLocked = false;
                _machineAccessRevision = 0u;
            }

            SetMachineAccessPhase(phase, error);
            LogMachineAccess(serial?.McuUniqueId, $"{phase}: {error}");
        }

        /// <summary>
        /// If no record is saved for the UID, the machine is treated as unlocked with revision 0;
        /// any pending lock is cleared either way.
        /// </summary>
        private void RestorePersistedMachineAccessState(string mcuUid)
        {
            PersistedMachineAccessState persisted = HostCentralDatabase.Shared
                .LoadMachineAccessState(mcuUid);
            _machineAccessLocked = persisted?.IsLocked ?? false;
            _machineAccessPendingLocked = false;
            _machineAccessRevision = persisted?.Revision ?? 0u;
        }

        private void SetMachineAccessPhase(MachineAccessPhase phase, string detail)
        {
            _machineAccessPhase = phase;
            // Sync stays required for Checking and both failure phases; Verified, Disconnected,
            // OfflineUsingPersistedState and Unsupported clear it.
            _machineAccessSyncRequired = phase == MachineAccessPhase.Checking
                                         || phase == MachineAccessPhase.SyncFailed
                                         || phase == MachineAccessPhase.Failed;
            _machineAccessStatusDetail = detail;
            // The order matters: the gate is applied before rendering so the motion block is
            // already in place when the UI shows the new state.
            ApplyMachineAccessCommandGate();
            RenderMachineAccessState();
            ApplyConfigurationModeUiLock();
        }

        private void ApplyMachineAccessCommandGate()
        {
            // With no serial manager there is nothing to gate; the flag is applied again when a
            // later call runs with a manager present.
            if (serial != null)
                serial.BlockNewMotionCommands = !MachineAccessAllowsNewMotion;
        }

        private void RenderMachineAccessState()
        {
            // The active label prefers Locked, then the pending-lock text, then Normal, so a
            // pending lock shows only while the machine is not yet locked.
            string active = _machineAccessLocked ? "Locked" : _machineAccessPendingLocked ? "待锁定（任务结束后生效）" : "Normal";
            string text;
            Color color;
            switch (_machineAccessPhase)
            {
                case MachineAccessPhase.Disconnected:
                    text = "未连接";
                    color = SystemColors.ControlText;
                    break;
                case MachineAccessPhase.Checking:
                    text = _machineAccessSnapshot == null
                        ? "检查中（未验证）"
                        : $"检查中（MCU本地: {active}，未验证）";
                    color = Color.DarkOrange;
                    break;
                case MachineAccessPhase.Verified:
                    text = $"{active} · 已验证";
                    color = _machineAccessLocked
                        ? Color.Red
                        : _machineAccessPendingLocked
                            ? Color.DarkOrange
                            : Color.Green;
                    break;
                case MachineAccessPhase.OfflineUsingPersistedState:
                    text = $"{active} · 离线，使用MCU已保存状态";
                    color = _machineAccessLocked ? Color.Red : Color.DarkOrange;
                    break;
                case MachineAccessPhase.Unsupported:
                    text = "未验证 · MCU固件不支持";
                    color = Color.DarkOrange;
                    break;
                // Covers Idle, SyncFailed and Failed; it always shows red and includes the
                // server's required state and revision when a fetch succeeded earlier.
                default:
                    if (_machineAccessExpected != null)
                    {
                        text = $"服务器要求: {_machineAccessExpected.State}/{_machineAccessExpected.Revision}"
                               + $" · MCU本地: {active} · 未验证 · 同步失败";
                    }
                    else
                    {
                        text = _machineAccessSnapshot == null
                            ? "未验证 · 同步失败"
                            : $"{active} · 未验证 · 同步失败";
                    }
                    color = Color.Red;
                    break;
            }
            // The error detail is appended only in the two failure phases, so detail text set
            // during Checking or Verified does not show in this summary.
            if (!string.IsNullOrWhiteSpace(_machineAccessStatusDetail)
                && (_machineAccessPhase == MachineAccessPhase.SyncFailed
                    || _machineAccessPhase == MachineAccessPhase.Failed))
            {
                text += $": {_machineAccessStatusDetail}";
            }
            UpdateMachineAccessUi(text, color);
        }

        private void UpdateMachineAccessUi(string text, Color color)
        {
            // Refresh is disabled while Checking, which keeps the user from starting a second sync
            // from the button during a running check.
            btnMachineAccessRefresh.Enabled = serial != null && serial.IsPortOpen && serial.IsConnected
                                              && !serial.IsBootloaderMode
                                              && _machineAccessPhase != MachineAccessPhase.Checking;
            if (_machineAccessExpected == null)
            {
                lblMachineAccessServerStatus.Text = "服务器状态：未知";
                lblMachineAccessServerStatus.ForeColor = SystemColors.ControlText;
            }
            else
            {
                lblMachineAccessServerStatus.Text =
                    $"服务器状态：{_machineAccessExpected.State}  Revision={_machineAccessExpected.Revision}";
                lblMachineAccessServerStatus.ForeColor = _machineAccessExpected.State == MachineAccessState.Locked
                    ? Color.Red : Color.Green;
            }
            if (_machineAccessSnapshot == null)
            {
                lblMachineAccessMcuStatus.Text = "MCU状态：未知";
                lblMachineAccessMcuStatus.ForeColor = SystemColors.ControlText;
            }
            else
            {
                string pending = _machineAccessSnapshot.Pending == MachineAccessState.PendingNone
                    ? "无"
                    : $"{_machineAccessSnapshot.Pending}/{_machineAccessSnapshot.PendingRevision}";
                lblMachineAccessMcuStatus.Text =
                    $"MCU状态：{_machineAccessSnapshot.Active}  Revision={_machineAccessSnapshot.ActiveRevision}  "
                    + $"Pending={pending}";
                // The MCU label colour comes from the applied lock flags, not from the snapshot
                // fields, so it follows whichever state was restored or fetched last.
                lblMachineAccessMcuStatus.ForeColor = _machineAccessLocked
                    ? Color.Red
                    : _machineAccessPendingLocked ? Color.DarkOrange : Color.Green;
            }
            string phaseText;
            switch (_machineAccessPhase)
            {
                case MachineAccessPhase.Disconnected:
                    phaseText = "未连接";
                    break;
                case MachineAccessPhase.Checking:
                    phaseText = "检查中（未验证）";
                    break;
                case MachineAccessPhase.Verified:
                    phaseText = "已验证";
                    break;
                case MachineAccessPhase.OfflineUsingPersistedState:
                    phaseText = "服务器离线，使用MCU已保存状态";
                    break;
                case MachineAccessPhase.Unsupported:
                    phaseText = "未验证（MCU固件不支持）";
                    break;
                default:
                    // In a failure phase the text tells the user whether the machine stays locked
                    // or may run, based on the lock that fell back from the persisted state.
                    phaseText = _machineAccessLocked
                        ? "服务器不可用，本机保持锁定"
                        : "服务器不可用，允许运行";
                    break;
            }
            lblMachineAccessSyncStatus.Text = "同步状态：" + phaseText;
            lblMachineAccessSyncStatus.ForeColor = color;
            // A blank detail shows the full status text in the Failed phase and a dash otherwise;
            // a non-blank detail always shows as it is.
            string detailText = string.IsNullOrWhiteSpace(_machineAccessStatusDetail)
                ? _machineAccessPhase == MachineAccessPhase.Failed
                    ? text
                    : "—"
                : _machineAccessStatusDetail;
            lblMachineAccessDetail.Text = "详细信息：" + detailText;
            lblMachineAccessDetail.ForeColor =
                _machineAccessPhase == MachineAccessPhase.Failed
                    ? Color.Red
                    : SystemColors.ControlText;
        }

        private static string SafeMachineAccessError(string error, string fallback)
        {
            // Example: "  bad\r\nreply " becomes "bad  reply"; a 300-character message is cut to
            // its first 240 characters.
            string value = string.IsNullOrWhiteSpace(error) ? fallback : error.Trim();
            value = value.Replace('\r', ' ').Replace('\n', ' ');
            return value.Length <= 240 ? value : value.Substring(0, 240);
        }

        /// <summary>
        /// Treats an error as unsupported firmware when it contains either marker text, ignoring
        /// case; null or blank text is never unsupported.
        /// </summary>
        private static bool IsMachineAccessUnsupportedError(string error)
        {
            return !string.IsNullOrWhiteSpace(error)
                   && (error.Contains("ACK=ACK_INVALID", StringComparison.OrdinalIgnoreCase)
                       || error.Contains("RESULT=RES_FAIL", StringComparison.OrdinalIgnoreCase));
        }

        private static void LogMachineAccess(string mcuUid, string message)
        {
            // A blank UID is logged as "unknown" so log lines keep a consistent uid= prefix.
            string uid = string.IsNullOrWhiteSpace(mcuUid) ? "unknown" : mcuUid;
            SerialLogger.Shared.Log("MachineAccess", $"uid={uid} {message}");
        }

        /// <summary>
        /// Everything returns to unlocked with revision 0 and no snapshot, so the motion gate opens
        /// and the next connection starts from a clean state.
        /// </summary>
        private void ResetMachineAccessOnDisconnect()
        {
            _machineAccessPhase = MachineAccessPhase.Disconnected;
            _machineAccessSnapshot = null;
            _machineAccessExpected = null;
            _machineAccessStatusDetail = string.Empty;
            _machineAccessLocked = false;
            _machineAccessPendingLocked = false;
            _machineAccessSyncRequired = false;
            _machineAccessRevision = 0u;
            ApplyMachineAccessCommandGate();
            RenderMachineAccessState();
            ApplyConfigurationModeUiLock();
        }

        private void DisposeMachineAccessSync()
        {
            // Cancels any in-flight identity refresh or fetch; the sync's cancellation handler
            // then sees the lifetime token and skips all UI work.
            _machineAccessLifetime.Cancel();
        }
        private void RunOnUi(Action action)
        {
            // Work aimed at a disposed form is dropped, so late callbacks from background syncs do
            // nothing after shutdown.
            if (IsDisposed || Disposing)
                return;
            // Off the UI thread the action is posted with BeginInvoke and runs later; on the UI
            // thread it runs at once.
            if (InvokeRequired)
                BeginInvoke(action);
            else
                action();
        }
        #endregion

        private void LayoutResponsiveMonitorPage()
        {
            // Resetting the scroll position first makes the SetBounds coordinates below count from
            // the page's unscrolled origin.
            tabpageMonitor.AutoScrollPosition = Point.Empty;
            int margin = LayoutPixels(8);
            int availableWidth = tabpageMonitor.ClientSize.Width;
            // Height is the larger of the visible client area and the scroll minimum, minus a
            // margin above and below.
            int availableHeight = Math.Max(
                tabpageMonitor.ClientSize.Height,
                tabpageMonitor.AutoScrollMinSize.Height) - margin * 2;
            // The left column takes 62% of the width left after three margins. With margin 8 and
            // width 1000: (1000 - 24) * 62 / 100 = 605, rightX = 16 + 605 = 621, and rightWidth =
            // 1000 - 8 - 621 = 371.
            int leftWidth = (availableWidth - margin * 3) * 62 / 100;
            int rightX = margin * 2 + leftWidth;
            int rightWidth = availableWidth - margin - rightX;

            int programGridHeight = LayoutPixels(116);
            int outputHeight = LayoutPixels(80);
            groupBoxGlobalVariables.SetBounds(margin, margin, leftWidth, programGridHeight);
            // The grid stops 118 layout pixels before the column's right edge, leaving room for
            // the 110-pixel button stack.
            int variableActionWidth = leftWidth - LayoutPixels(118);
            dgvGlobalVariables.SetBounds(LayoutPixels(6), LayoutPixels(22),
                                         variableActionWidth - LayoutPixels(12),
                                         LayoutPixels(88));
            Button[] variableButtons = { btnGlobalVariablesRead, btnGlobalVariableWrite, btnGlobalVariablesClear };
            for (int i = 0; i < variableButtons.Length; i++)
            {
                // The buttons stack vertically 31 layout pixels apart, starting 20 pixels down.
                variableButtons[i].SetBounds(variableActionWidth,
                                             LayoutPixels(20 + i * 31),
                                             LayoutPixels(110), LayoutPixels(27));
            }

            // The middle area gets whatever height remains but never less than 270 layout pixels,
            // so on short pages the content extends past the visible area.
            int motorHeight = Math.Max(LayoutPixels(270), availableHeight - programGridHeight - outputHeight - margin * 3);
            // The first status box gets 55% of that height and the second gets the remainder, so
            // together they fill motorHeight without a gap from rounding.
            int inStatusHeight = motorHeight * 55 / 100;
            groupBox7.SetBounds(margin, groupBoxGlobalVariables.Bottom + margin, leftWidth, inStatusHeight);
            groupBox8.SetBounds(margin, groupBox7.Bottom + margin, leftWidth, motorHeight - inStatusHeight);
            groupBox9.SetBounds(margin, groupBox8.Bottom + margin, leftWidth, outputHeight);
            btnProgramUsageStatFromMcu.SetBounds(rightX, margin, LayoutPixels(140), LayoutPixels(28));
            btnClearSystemMonitorStats.SetBounds(rightX + LayoutPixels(150), margin, LayoutPixels(110), LayoutPixels(28));

            int pulseStatsHeight = LayoutPixels(104);
            // Task statistics take 27% of the height, with a floor of 120 layout pixels.
            int taskStatsHeight = Math.Max(LayoutPixels(120),
                                           availableHeight * 27 / 100);
            int programUsageY = margin + LayoutPixels(36);
            int programUsageHeight = availableHeight - LayoutPixels(36)
                                     - pulseStatsHeight - taskStatsHeight
                                     - margin * 2;
            // The runtime task tabs are used when they exist; otherwise the program-usage group
            // box takes the same slot.
            Control runtimeUsageControl = (Control)_runtimeTaskTabs
                ?? groupBoxProgramUsage;
            runtimeUsageControl.SetBounds(rightX, programUsageY, rightWidth,
                Math.Max(LayoutPixels(140), programUsageHeight));
            // The boxes below are placed from the usage control's actual Bottom, so they shift
            // down when its 140-pixel minimum height wins.
            groupBoxPulseIsrStats.SetBounds(rightX, runtimeUsageControl.Bottom + margin,
                rightWidth, pulseStatsHeight);
            groupBoxTaskStackStats.SetBounds(rightX,
                groupBoxPulseIsrStats.Bottom + margin, rightWidth,
                taskStatsHeight);
        }

        private void LayoutResponsiveSettingsPage()
        {
            int margin = LayoutPixels(10);
            int clientWidth = tabSysConfig.ClientSize.Width;
            int clientHeight = tabSysConfig.ClientSize.Height;
            // The right panel is 28% of the width, capped at 330 layout pixels; the left side
            // takes what remains after three margins.
            int rightWidth = Math.Min(LayoutPixels(330), clientWidth * 28 / 100);
            int leftWidth = clientWidth - rightWidth - margin * 3;
            int buttonStripHeight = LayoutPixels(30);
            int buttonY = clientHeight - margin - buttonStripHeight;
            // AutoScroll is turned off on the outer page and on for each inner tab page, so
            // overflow scrolls inside the tab control rather than the whole page.
            tabSysConfig.AutoScroll = false;
            tabControlSystemModeSettings.SetBounds(margin, margin, leftWidth,
                                                  buttonY - margin * 2);
            groupDisplayNames.SetBounds(margin * 2 + leftWidth, margin,
                                        rightWidth,
                                        clientHeight - margin * 2);

            Button[] bottomButtons =
            {
                btnReadMotorSpeedConfig, btnLoadMotorSpeedConfigFromFile,
                btnSaveMotorSpeedConfigToFile, btnSaveMotorSpeedConfig
            };
            // Four equal buttons share the left width minus three gaps, each capped at 170 layout
            // pixels.
            int bottomButtonWidth = Math.Min(LayoutPixels(170), (leftWidth - margin * 3) / 4);
            for (int i = 0; i < bottomButtons.Length; i++)
            {
                bottomButtons[i].SetBounds(margin + i * (bottomButtonWidth + margin), buttonY,
                                            bottomButtonWidth, buttonStripHeight);
            }
            foreach (TabPage page in tabControlSystemModeSettings.TabPages)
            {
                page.AutoScroll = true;
            }
            // The general settings box is sized only once its tab page has a real height, and it
            // is never made shorter than 240 layout pixels.
            if (tabPageGeneralModeSettings.ClientSize.Height > 0)
            {
                groupBoxGeneralMotorSettings.SetBounds(margin, margin,
                    tabPageGeneralModeSettings.ClientSize.Width - margin * 2,
                    Math.Max(LayoutPixels(240),
                        tabPageGeneralModeSettings.ClientSize.Height - margin * 2));
            }

            int treeWidth = rightWidth - margin * 2;
            int displayButtonWidth = (treeWidth - margin) / 2;
            // The right panel is laid out from the bottom up: the save row sits one margin from
            // the bottom, the refresh row 32 layout pixels above it, the name editor 34 above that
            // and the key display 28 above that.
            int displayCrudY = groupDisplayNames.Height
                               - margin - LayoutPixels(28);
            int refreshY = displayCrudY - LayoutPixels(32);
            int selectedNameY = refreshY
                                - LayoutPixels(34);
            int selectedInfoY = selectedNameY
                                - LayoutPixels(28);
            // The add and delete buttons sit at treeHeight, and the tree itself is 30 layout
            // pixels shorter, so the buttons fill the gap under the tree.
            int treeHeight = selectedInfoY - LayoutPixels(36);
            treeDisplayNames.SetBounds(margin, LayoutPixels(24), treeWidth,
                treeHeight - LayoutPixels(30));
            // These two buttons may not exist, hence the null-conditional calls; the read and
            // template buttons below are used without that check.
            _btnAddUserErrorCode?.SetBounds(margin, treeHeight,
                displayButtonWidth, LayoutPixels(28));
            _btnDeleteUserErrorCode?.SetBounds(margin * 2 + displayButtonWidth, treeHeight,
                displayButtonWidth, LayoutPixels(28));
            // The value column starts at 40% of the tree width, capped at 110 layout pixels, with
            // the caption label to its left.
            int keyX = Math.Min(LayoutPixels(110), treeWidth * 40 / 100);
            lblSelectedDisplayKeyCaption.Location = new Point(margin, selectedInfoY + LayoutPixels(3));
            lblSelectedDisplayKey.SetBounds(margin + keyX, selectedInfoY,
                                            treeWidth - keyX, LayoutPixels(23));
            lblSelectedDisplayName.Location = new Point(margin, selectedNameY + LayoutPixels(3));
            txtSelectedDisplayName.SetBounds(margin + keyX, selectedNameY,
                                             treeWidth - keyX, LayoutPixels(23));
            btnReloadDisplayNames.SetBounds(margin, refreshY,
                displayButtonWidth, LayoutPixels(28));
            _btnReadDisplayNamesFromMcu.SetBounds(margin * 2 + displayButtonWidth, refreshY,
                displayButtonWidth, LayoutPixels(28));
            _btnSaveDisplayNameTemplate.SetBounds(margin, displayCrudY,
                displayButtonWidth, LayoutPixels(28));
            btnSaveDisplayNames.SetBounds(margin * 2 + displayButtonWidth, displayCrudY,
                displayButtonWidth, LayoutPixels(28));
        }

        #region MCU mirror/backup
        /// <summary>
        /// Every read is recorded in _mcuMirror, even during a workspace save. Only writeMirror
        /// reads queue a debounced flush of _pendingMirror; other reads are accepted as the
        /// template baseline instead.
        /// </summary>
        private void RecordMcuBackup(
            string component,
            object value,
            bool writeMirror = true)
        {
            // IncludeFields makes System.Text.Json serialize public fields as well as properties.
            var options = new System.Text.Json.JsonSerializerOptions
            {
                IncludeFields = true
            };
            string json = System.Text.Json.JsonSerializer.Serialize(value, options);
            _mcuMirror[component] = json;
            // During a workspace save or busy period the mirror copy is updated, but neither the
            // baseline nor the pending queue is touched.
            if (_workspaceSaveInProgress || _workspaceBusy)
                return;
            if (!writeMirror)
            {
                AcceptMcuReadForTemplateBaseline(component);
                return;
            }
            // Later calls for the same component overwrite the pending JSON, so a burst of reads
            // flushes only the latest value.
            _pendingMirror[component] = json;
            // At most one flush is queued at a time, none is queued while a save is in progress,
            // and BeginInvoke needs a created handle.
            if (_mcuSaveProgress != null || _mirrorFlushQueued || !IsHandleCreated)
                return;
            _mirrorFlushQueued = true;
            // The editor session epoch is captured so a flush queued before the editor was closed
            // or reopened is discarded instead of written into the new session.
            int epoch = _editorSessionEpoch;
            BeginInvoke(new Action(async () =>
            {
                // The first 200 ms delay collects further reads; the loop then polls every 200 ms
                // until transfers, server work, program writes and saves have all finished.
                await Task.Delay(200);
                while ((_programTransferBusy
                        || _editorServerBusy
                        || _programDataWriteDepth > 0
                        || _mcuSaveProgress != null)
                       && !IsDisposed)
                {
                    await Task.Delay(200);
                }
                // The flag is cleared before the flush, so a read that arrives during
                // FlushMirrorAsync can queue the next flush.
                _mirrorFlushQueued = false;
                if (!IsDisposed && !_editorClosing && epoch == _editorSessionEpoch)
                    await FlushMirrorAsync();
            }));
        }
        #endregion
    }
}
