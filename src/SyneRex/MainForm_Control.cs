/*
 * Keeps the program-slot part of the main form in step with the controller, and holds the helpers
 * that build and normalize program models. Each slot's UI state lives in _programSlotUiStates,
 * alongside an optional pending stop in _programSlotPendingStopStates. The TryMark and MarkAll
 * methods change these through SetProgramSlotUiState, which also repaints the slot.
 * SendProgramControlCommand is the single gate to the serial link, and
 * StopProgramTasksBeforeStorageWrite stops every task through it. The static model helpers copy,
 * normalize and seed slots so that each operation list ends with an END row.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace SyneRex;

public partial class MainForm
{
      private void UpdateProgramControlButtonStates()
      {
            // Both flags scan every slot, so one paused slot among several running ones still
            // counts as paused.
            bool anyRunning = _programSlotUiStates.Any(s => s == ProgramSlotUiState.Running);
            bool anyPaused = _programSlotUiStates.Any(s => s == ProgramSlotUiState.Paused);
            bool allStopped = !anyRunning && !anyPaused;
            int programControlSlotIndex = GetProgramControlSlotIndex();
            ProgramSlotUiState selectedState = _programSlotUiStates[programControlSlotIndex];
            ProgramSlotUiState stepState = _programSlotUiStates[programControlSlotIndex];
            bool emergencyResetLatched = _programEmergencyResetLatched;
            // Configuration mode only blocks the UI when the host does not own that mode; in
            // host-owned configuration mode the buttons below stay usable.
            bool mcuConfigurationBlocked = _mcuSystemMode == SYSTEM_MODE.SYSTEM_MODE_CONFIGURATION && !HostOwnsConfigurationModeForUi();
            // Any one of these conditions disables the buttons that start motion (start, run
            // single, single step). Stop and pause are not gated by this flag.
            bool programRunBlocked = emergencyResetLatched
                                  || _programRequiresSystemReset
                                  || _programModeCompatibilityBlocked
                                  || mcuConfigurationBlocked
                                  || !MachineAccessAllowsNewMotion
                                  || _systemReinitializeInFlight;
            if (btnSystemStart != null)
            {
                  btnSystemStart.Text = T("Control.btnSystemStart.Text");
                  // Paused is checked first, so a mix of paused and running slots shows DarkOrange
                  // rather than Red.
                  btnSystemStart.BackColor = anyPaused ? Color.DarkOrange : (anyRunning ? Color.Red : SystemColors.Control);
                  btnSystemStart.Enabled = !programRunBlocked;
            }
            if (btnTaskPageMultiAxisReset != null)
            {
                  btnTaskPageMultiAxisReset.Text = GetAxisResetButtonText();
                  // Reset-type buttons depend only on the configuration-mode block, so they stay
                  // usable while a run is blocked by an emergency latch or incompatibility.
                  btnTaskPageMultiAxisReset.Enabled = !mcuConfigurationBlocked;
            }
            if (btnTaskPageSystemReset != null)
            {
                  btnTaskPageSystemReset.Text = GetTaskPageSystemResetButtonText();
                  btnTaskPageSystemReset.Enabled = !mcuConfigurationBlocked;
            }
            if (btnProgramRunSingle != null)
            {
                  btnProgramRunSingle.Text = T("Control.btnProgramRunSingle.Text");
                  btnProgramRunSingle.BackColor = SystemColors.Control;
                  btnProgramRunSingle.Enabled = !programRunBlocked;
            }
            if (btnSystemStop != null)
            {
                  btnSystemStop.Text = T("Control.btnSystemStop.Text");
                  // Stop and pause buttons are always enabled, so a stop can be requested whatever
                  // the blocking state.
                  btnSystemStop.Enabled = true;
            }
            if (btnSystemStopCompat != null)
            {
                  btnSystemStopCompat.Text = T("Control.btnSystemStopCompat.Text");
                  btnSystemStopCompat.Enabled = true;
            }
            if (btnSystemPause != null)
            {
                  btnSystemPause.Text = T("Control.btnSystemPause.Text");
                  btnSystemPause.Enabled = true;
            }
            if (btnSystemPauseCompat != null)
            {
                  btnSystemPauseCompat.Text = T("Control.btnSystemPauseCompat.Text");
                  btnSystemPauseCompat.Enabled = true;
            }
            if (btnProgramRunStopPrimary != null)
            {
                  btnProgramRunStopPrimary.Text = T("Control.btnProgramRunStopPrimary.Text");
                  btnProgramRunStopPrimary.Enabled = true;
            }
            if (btnProgramRunSingleStep != null)
            {
                  btnProgramRunSingleStep.Text = T("Control.btnProgramRunSingleStep.Text");
                  btnProgramRunSingleStep.Enabled = !programRunBlocked;
            }
            if (btnProgramRunReset != null)
            {
                  btnProgramRunReset.Text = T("ProgramButton.Home");
                  btnProgramRunReset.Enabled = !mcuConfigurationBlocked;
            }
            // The pattern match runs the check-state update only when this control is a CheckBox;
            // a plain button is left unchanged.
            if (btnOperationPauseResume is CheckBox checkBox)
            {
                  checkBox.Checked = anyPaused;
            }
            if (btnOperationEmergencyReset is CheckBox emergencyResetCheckBox)
            {
                  emergencyResetCheckBox.Checked = emergencyResetLatched;
            }
            if (btnSystemReset != null)
            {
                  btnSystemReset.Text = T("Control.btnSystemReset.Text");
                  btnSystemReset.BackColor = SystemColors.Control;
                  btnSystemReset.Enabled = !mcuConfigurationBlocked;
            }
            // Called after every flag above is set, so anything it changes is not overwritten
            // later in this method.
            ApplyConfigurationModeUiLock();
      }
      private void UpdateProgramSlotSelectorEmphasis(int slotIndex)
      {
            // An out-of-range index, or a slot whose selector controls are not yet created, is
            // ignored without error.
            if (slotIndex < 0 || slotIndex >= ProgramSlotCount)
            {
                  return;
            }
            RadioButton selector = _programSelectors[slotIndex];
            Label nameLabel = _programSelectorNameLabels[slotIndex];
            Label statusLabel = _programSelectorStatusLabels[slotIndex];
            if (selector == null || nameLabel == null || statusLabel == null)
            {
                  return;
            }
            bool isSelected = selector.Checked;
            bool isSpecialSlot = IsProgramTestSlot(slotIndex);
            bool hasLabelMismatch = _programLabelMismatchSlots.Contains(slotIndex);
            // Each call builds new Font objects from the current ones and changes only the style.
            // A selected test slot's status label, for example, becomes Bold|Italic.
            selector.Font = new Font(selector.Font, isSelected ? FontStyle.Bold : FontStyle.Regular);
            nameLabel.Font = new Font(nameLabel.Font, FontStyle.Bold);
            statusLabel.Font = new Font(statusLabel.Font, isSpecialSlot
                  ? (isSelected ? FontStyle.Bold | FontStyle.Italic : FontStyle.Italic)
                  : (isSelected ? FontStyle.Bold : FontStyle.Regular));
            // A label mismatch takes priority over the special-slot colour and the selection
            // colour for all three controls.
            selector.ForeColor = hasLabelMismatch
                  ? LabelMismatchColor
                  : (isSpecialSlot ? ProgramSlotSpecialColor : SystemColors.ControlText);
            nameLabel.ForeColor = hasLabelMismatch
                  ? LabelMismatchColor
                  : (isSpecialSlot ? ProgramSlotSpecialColor : (isSelected ? Color.Navy : SystemColors.ControlText));
            statusLabel.ForeColor = hasLabelMismatch ? LabelMismatchColor : GetProgramSlotUiStateColor(_programSlotUiStates[slotIndex]);
            // The mismatch case uses a fixed light red background instead of the state's usual
            // background colour.
            statusLabel.BackColor = hasLabelMismatch ? Color.FromArgb(255, 232, 232) : GetProgramSlotUiStateBackColor(_programSlotUiStates[slotIndex]);
      }
      private void SetProgramSlotUiState(int slotIndex, ProgramSlotUiState state)
      {
            if (slotIndex < 0 || slotIndex >= ProgramSlotCount)
            {
                  return;
            }
            // The array is written before repainting, because ApplyProgramSlotUiState reads the
            // new state for this index.
            _programSlotUiStates[slotIndex] = state;
            ApplyProgramSlotUiState(slotIndex);
      }
      private string GetProgramSlotStatusBarText(int slotIndex, ProgramSlotUiState state)
      {
            // Builds text of the form "<status name> <display name>: <state text>", used as the
            // full status-bar message.
            return GetProgramSlotStatusName(slotIndex) + " " + GetProgramSlotDisplayName(slotIndex) + ": " + GetProgramSlotUiStateText(state);
      }
      private void UpdateInstructionTestStatus()
      {
            if (lblInstructionTestStatus == null)
            {
                  return;
            }
            // Always reads the dedicated test slot, whichever slot is currently selected.
            lblInstructionTestStatus.Text = T("Program.InstructionTest") + ": " + GetProgramSlotUiStateText(_programSlotUiStates[ProgramTestSlotIndex]);
            lblInstructionTestStatus.ForeColor = GetProgramSlotUiStateColor(_programSlotUiStates[ProgramTestSlotIndex]);
      }
      private void SetProgramSlotStatusBar(int slotIndex, ProgramSlotUiState state)
      {
            if (slotIndex < 0 || slotIndex >= ProgramSlotCount)
            {
                  return;
            }
            // The short code goes into the summary. Any state outside the five listed ones falls
            // back to "ERR"; slot 3 running, for example, gives "T3 RUN".
            string prefix = state switch
            {
                  ProgramSlotUiState.Empty => "EMPTY",
                  ProgramSlotUiState.Stopped => "STOP",
                  ProgramSlotUiState.Running => "RUN",
                  ProgramSlotUiState.Paused => "PAUSE",
                  ProgramSlotUiState.Done => "DONE",
                  _ => "ERR"
            };
            SetStatusWithSummary(
                  GetProgramSlotStatusBarText(slotIndex, state),
                  $"T{slotIndex} {prefix}");
      }
      /// <summary>
      /// Works out Empty or Stopped from the slot's content, except for live states.
      /// </summary>
      private void UpdateProgramSlotUiStateFromContent(int slotIndex)
      {
            if (slotIndex < 0 || slotIndex >= ProgramSlotCount)
            {
                  return;
            }
            ProgramSlotUiState currentState = _programSlotUiStates[slotIndex];
            // Running and Paused are kept as they are and only repainted, so editing content does
            // not hide a live run. A Done slot that has operations, by contrast, drops back to
            // Stopped.
            if (currentState == ProgramSlotUiState.Running || currentState == ProgramSlotUiState.Paused)
            {
                  ApplyProgramSlotUiState(slotIndex);
                  return;
            }
            SetProgramSlotUiState(
                  slotIndex,
                  IsProgramSlotEmpty(_programSlots[slotIndex])
                        ? ProgramSlotUiState.Empty
                        : ProgramSlotUiState.Stopped);
      }
      /// <summary>
      /// Unlike the per-slot version, this overwrites every state including Running and Paused, and
      /// discards every pending stop.
      /// </summary>
      private void ResetAllProgramSlotUiStatesFromContent()
      {
            for (int slotIndex = 0; slotIndex < ProgramSlotCount; slotIndex++)
            {
                  _programSlotPendingStopStates[slotIndex] = null;
                  _programSlotUiStates[slotIndex] = IsProgramSlotEmpty(_programSlots[slotIndex])
                        ? ProgramSlotUiState.Empty
                        : ProgramSlotUiState.Stopped;
                  ApplyProgramSlotUiState(slotIndex);
            }
      }
      private bool TryMarkProgramSlotRunning(int slotIndex)
      {
            // Saving comes first, even before the index check, so edits in the active slot's
            // editor reach _programSlots before the emptiness test below.
            SaveActiveProgramSlotFromUi();
            if (slotIndex < 0 || slotIndex >= ProgramSlotCount)
            {
                  return false;
            }
            if (IsProgramSlotEmpty(_programSlots[slotIndex]))
            {
                  _programSlotPendingStopStates[slotIndex] = null;
                  SetProgramSlotUiState(slotIndex, ProgramSlotUiState.Empty);
                  // An empty slot is shown as Empty with a status message and is reported as not
                  // started.
                  SetStatus(GetProgramSlotStatusName(slotIndex) + "为空，未启动");
                  return false;
            }
            _programSlotPendingStopStates[slotIndex] = null;
            SetProgramSlotUiState(slotIndex, ProgramSlotUiState.Running);
            return true;
      }
      /// <summary>
      /// Only a Running slot can become Paused. Any pending stop request is kept, unlike the
      /// continue, done and stopped transitions.
      /// </summary>
      private bool TryMarkProgramSlotPaused(int slotIndex)
      {
            if (slotIndex < 0 || slotIndex >= ProgramSlotCount)
            {
                  return false;
            }
            if (_programSlotUiStates[slotIndex] != ProgramSlotUiState.Running)
            {
                  return false;
            }
            SetProgramSlotUiState(slotIndex, ProgramSlotUiState.Paused);
            return true;
      }
      /// <summary>
      /// Any non-empty slot can be marked Done whatever its current state. An empty slot becomes
      /// Empty instead and returns false.
      /// </summary>
      private bool TryMarkProgramSlotDone(int slotIndex)
      {
            if (slotIndex < 0 || slotIndex >= ProgramSlotCount)
            {
                  return false;
            }
            if (IsProgramSlotEmpty(_programSlots[slotIndex]))
            {
                  _programSlotPendingStopStates[slotIndex] = null;
                  SetProgramSlotUiState(slotIndex, ProgramSlotUiState.Empty);
                  return false;
            }
            _programSlotPendingStopStates[slotIndex] = null;
            SetProgramSlotUiState(slotIndex, ProgramSlotUiState.Done);
            return true;
      }
      /// <summary>
      /// Resuming is allowed only from Paused, and it clears any stop request recorded while the
      /// slot was paused.
      /// </summary>
      private bool TryMarkProgramSlotContinue(int slotIndex)
      {
            if (slotIndex < 0 || slotIndex >= ProgramSlotCount)
            {
                  return false;
            }
            if (_programSlotUiStates[slotIndex] != ProgramSlotUiState.Paused)
            {
                  return false;
            }
            _programSlotPendingStopStates[slotIndex] = null;
            SetProgramSlotUiState(slotIndex, ProgramSlotUiState.Running);
            return true;
      }
      private bool TryMarkProgramSlotStopped(int slotIndex)
      {
            if (slotIndex < 0 || slotIndex >= ProgramSlotCount)
            {
                  return false;
            }
            if (IsProgramSlotEmpty(_programSlots[slotIndex]))
            {
                  _programSlotPendingStopStates[slotIndex] = null;
                  SetProgramSlotUiState(slotIndex, ProgramSlotUiState.Empty);
                  return false;
            }
            _programSlotPendingStopStates[slotIndex] = null;
            SetProgramSlotUiState(slotIndex, ProgramSlotUiState.Stopped);
            return true;
      }
      /// <summary>
      /// Returns how many slots were set Running. The loop covers only the first
      /// SystemProgramSlotCount slots, so slots beyond that keep their state.
      /// </summary>
      private int MarkAllProgramSlotsRunning()
      {
            SaveActiveProgramSlotFromUi();
            int count = 0;
            for (int slotIndex = 0; slotIndex < SystemProgramSlotCount; slotIndex++)
            {
                  if (IsProgramSlotEmpty(_programSlots[slotIndex]))
                  {
                        _programSlotPendingStopStates[slotIndex] = null;
                        SetProgramSlotUiState(slotIndex, ProgramSlotUiState.Empty);
                        continue;
                  }
                  _programSlotPendingStopStates[slotIndex] = null;
                  SetProgramSlotUiState(slotIndex, ProgramSlotUiState.Running);
                  count++;
            }
            return count;
      }
      /// <summary>
      /// Covers every slot up to ProgramSlotCount. For example, 4 slots with 1 empty returns 3 and
      /// marks that one Empty.
      /// </summary>
      private int MarkAllProgramSlotsStopped()
      {
            int count = 0;
            for (int slotIndex = 0; slotIndex < ProgramSlotCount; slotIndex++)
            {
                  if (IsProgramSlotEmpty(_programSlots[slotIndex]))
                  {
                        _programSlotPendingStopStates[slotIndex] = null;
                        SetProgramSlotUiState(slotIndex, ProgramSlotUiState.Empty);
                        continue;
                  }
                  _programSlotPendingStopStates[slotIndex] = null;
                  SetProgramSlotUiState(slotIndex, ProgramSlotUiState.Stopped);
                  count++;
            }
            return count;
      }
      /// <summary>
      /// Records a stop request for a slot that is Running or Paused. Only Stopped is accepted as
      /// the target state; any other value returns false without change.
      /// </summary>
      private bool RequestProgramSlotStopState(int slotIndex, ProgramSlotUiState stoppedState, bool applyImmediately)
      {
            if (slotIndex < 0 || slotIndex >= ProgramSlotCount || stoppedState != ProgramSlotUiState.Stopped)
            {
                  return false;
            }
            ProgramSlotUiState currentState = _programSlotUiStates[slotIndex];
            if (currentState != ProgramSlotUiState.Running && currentState != ProgramSlotUiState.Paused)
            {
                  return false;
            }
            _programSlotPendingStopStates[slotIndex] = stoppedState;
            // When not applied immediately, only the pending entry is recorded and the visible
            // state stays Running or Paused.
            if (applyImmediately)
            {
                  SetProgramSlotUiState(slotIndex, stoppedState);
            }
            return true;
      }
      /// <summary>
      /// Returns the number of slots that took the request; idle, empty or done slots are skipped
      /// and not counted.
      /// </summary>
      private int RequestAllProgramSlotStopStates(ProgramSlotUiState stoppedState, bool applyImmediately)
      {
            int count = 0;
            for (int slotIndex = 0; slotIndex < ProgramSlotCount; slotIndex++)
            {
                  if (RequestProgramSlotStopState(slotIndex, stoppedState, applyImmediately))
                  {
                        count++;
                  }
            }
            return count;
      }
      /// <summary>
      /// Gates every command sent to the controller. It fails with a status message when the port
      /// is not open or not connected. Run and step commands are refused while any
      /// mode-incompatible instruction remains. While the slot 10 restore is pending, only load,
      /// stop and pause commands are let through.
      /// </summary>
      private bool SendProgramControlCommand(CMD_ID_LONG cmd, byte[]? param = null, int timeoutMs = CMD_TIMEOUT_MS)
      {
            if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
            {
                  SetStatus("Device not connected, please connect the machine first");
                  return false;
            }
            if (IsProgramRunOrStepCommand(cmd))
            {
                  // Compatibility is re-checked on every run or step command, not taken from a
                  // cached flag, so edits since the last check are considered.
                  bool compatible = RefreshProgramModeCompatibilityState();
                  if (!compatible)
                  {
                        SetStatus(LocalText(
                              $"检测到 {_programModeCompatibilityIssues.Count} 条模式不兼容指令，系统运行已锁定",
                              $"{_programModeCompatibilityIssues.Count} mode-incompatible operation(s) found; system run is locked"));
                        ShowProgramModeCompatibilityPrompt();
                        return false;
                  }
            }
            // The restore block applies only while function debugging is inactive; during an
            // active debug session every command passes this check.
            if (_functionDebugRestorePending && !_functionDebugActive
                && cmd != CMD_ID_LONG.LOAD_PROGRAM && cmd != CMD_ID_LONG.LOAD_PROGRAM_DATA
                && cmd != CMD_ID_LONG.LOAD_PROJECT && cmd != CMD_ID_LONG.LOAD_PROJECT_TEXT
                && cmd != CMD_ID_LONG.PROGRAM_STOP_ALL && cmd != CMD_ID_LONG.CMD_PROGRAM_STOP && cmd != CMD_ID_LONG.SHORT_PAUSE)
            {
                  SetStatus("槽10原任务尚未恢复，已禁止运行类命令；请重新连接后先完成恢复");
                  return false;
            }
            if (IsProgramRunOrStepCommand(cmd))
            {
                  // Timing starts only after every check has passed, so refused commands do not
                  // start a precision measurement.
                  StartTestPrecisionTiming();
            }
            // A null parameter is sent as an empty payload. The result is whatever the synchronous
            // send returns within timeoutMs.
            return serial.SendCommandSync((byte)cmd, param ?? Array.Empty<byte>(), timeoutMs);
      }
      private void StopProgramTasksBeforeStorageWrite()
      {
            // With no connection this returns without a status message or any state change, so the
            // storage write can still go ahead.
            if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
            {
                  return;
            }
            bool stopped = SendProgramControlCommand(CMD_ID_LONG.PROGRAM_STOP_ALL);
            // Pauses the calling thread 120 ms whether or not the stop command succeeded.
            Thread.Sleep(120);
            // Slots are marked Stopped only when the controller accepted the stop, so a failed
            // send leaves Running states visible.
            if (stopped)
            {
                  MarkAllProgramSlotsStopped();
            }
      }
      /// <summary>
      /// The parameter dictionary is copied into a new ordinal-keyed dictionary, so editing the
      /// clone leaves the source untouched. A null Parameters makes the dictionary constructor
      /// throw ArgumentNullException. Null Mark and Label become empty strings, and the type is
      /// mapped to its canonical name.
      /// </summary>
      private static ProgramOperationRowModel CloneProgramOperationModel(ProgramOperationRowModel source)
      {
            return new ProgramOperationRowModel
            {
                  Type = NormalizeProgramOperationType(source.Type),
                  Mark = source.Mark ?? string.Empty,
                  Label = source.Label ?? string.Empty,
                  Parameters = new Dictionary<string, string>(source.Parameters, StringComparer.Ordinal),
                  ImportedTargetRow = source.ImportedTargetRow
            };
      }
      /// <summary>
      /// Carries the local labels, marks and function names onto a slot read back from the
      /// controller, which the MCU model then holds.
      /// </summary>
      private static void PreserveMatchingProgramOperationLabels(ProgramSlotModel localSlot, ProgramSlotModel mcuSlot)
      {
            NormalizeProgramSlotModel(localSlot);
            NormalizeProgramSlotModel(mcuSlot);
            // Rows are paired by position only up to the shorter list; MCU rows beyond that keep
            // their own label and mark.
            int mainCount = Math.Min(localSlot.Operations.Count, mcuSlot.Operations.Count);
            for (int i = 0; i < mainCount; i++)
            {
                  ProgramOperationRowModel localOp = localSlot.Operations[i];
                  ProgramOperationRowModel mcuOp = mcuSlot.Operations[i];
                  // Metadata is copied only where both rows' parameters are equivalent, so a row
                  // changed on the controller does not take a stale label.
                  if (AreProgramOperationParametersEquivalentForMetadata(localOp, mcuOp))
                  {
                        mcuOp.Label = localOp.Label;
                        mcuOp.Mark = localOp.Mark;
                  }
            }
            foreach (ProgramFunctionModel mcuFunction in mcuSlot.Functions)
            {
                  // Functions are paired by FunctionId, taking the first local match. A function
                  // name is copied even when none of its rows match.
                  ProgramFunctionModel? localFunction = localSlot.Functions.FirstOrDefault(item => item.FunctionId == mcuFunction.FunctionId);
                  if (localFunction == null)
                  {
                        continue;
                  }
                  mcuFunction.Name = localFunction.Name;
                  int functionCount = Math.Min(localFunction.Operations.Count, mcuFunction.Operations.Count);
                  for (int i = 0; i < functionCount; i++)
                  {
                        ProgramOperationRowModel localOp = localFunction.Operations[i];
                        ProgramOperationRowModel mcuOp = mcuFunction.Operations[i];
                        if (AreProgramOperationParametersEquivalentForMetadata(localOp, mcuOp))
                        {
                              mcuOp.Label = localOp.Label;
                              mcuOp.Mark = localOp.Mark;
                        }
                  }
            }
            // Run last, after the marks have been copied, so jump targets point at the marks now
            // present in the MCU slot.
            RebindProgramJumpTargetsToLoadedMarks(mcuSlot);
      }
      private static ProgramOperationRowModel CreateProgramEndOperationModel()
      {
            return CreateDefaultProgramOperationModel("END");
      }
      private static ProgramSlotModel CreateDefaultProgramSlotModel()
      {
            ProgramSlotModel slot = new();
            slot.Operations.Add(CreateProgramEndOperationModel());
            return slot;
      }
      /// <summary>
      /// Builds a sample loop: set io_index 10 to 1, wait 200 ms, set it to 0, wait 200 ms, then
      /// jump back to the row marked LOOP.
      /// </summary>
      private static ProgramSlotModel CreateProgramIoDelayLoopDemoSlotModel()
      {
            ProgramSlotModel slot = new();
            ProgramOperationRowModel ioOn = CreateDefaultProgramOperationModel("IO_WRITE");
            ioOn.Mark = "LOOP";
            ioOn.Parameters["io_index"] = "10";
            ioOn.Parameters["io_value"] = "1";
            slot.Operations.Add(ioOn);

            ProgramOperationRowModel delayOn = CreateDefaultProgramOperationModel("DELAY_MS");
            delayOn.Parameters["delay_ms"] = "200";
            slot.Operations.Add(delayOn);

            ProgramOperationRowModel ioOff = CreateDefaultProgramOperationModel("IO_WRITE");
            ioOff.Parameters["io_index"] = "10";
            ioOff.Parameters["io_value"] = "0";
            slot.Operations.Add(ioOff);

            ProgramOperationRowModel delayOff = CreateDefaultProgramOperationModel("DELAY_MS");
            delayOff.Parameters["delay_ms"] = "200";
            slot.Operations.Add(delayOff);

            ProgramOperationRowModel jump = CreateDefaultProgramOperationModel("JUMP");
            jump.Parameters[ProgramJumpTargetMarkParameter] = "LOOP";
            slot.Operations.Add(jump);

            // Normalizing appends an END row after the JUMP, because the last row is not END.
            NormalizeProgramSlotModel(slot);
            return slot;
      }
      private static void NormalizeProgramSlotModel(ProgramSlotModel slot)
      {
            if (slot == null)
            {
                  return;
            }
            // Null collections are replaced with empty ones before the loops below iterate over
            // them.
            slot.Name ??= string.Empty;
            slot.Operations ??= new List<ProgramOperationRowModel>();
            slot.Functions ??= new List<ProgramFunctionModel>();
            slot.Points ??= new List<ProgramPointFileItem>();
            foreach (ProgramOperationRowModel op in slot.Operations)
            {
                  NormalizeProgramOperationModel(op);
            }
            foreach (ProgramFunctionModel function in slot.Functions)
            {
                  function.Name ??= string.Empty;
                  function.Operations ??= new List<ProgramOperationRowModel>();
                  foreach (ProgramOperationRowModel op in function.Operations)
                  {
                        NormalizeProgramOperationModel(op);
                  }
            }
            // An empty operation list gets one END row. The check below then finds END last and
            // adds nothing more, so [IO_WRITE] becomes [IO_WRITE, END] and an empty list becomes
            // [END].
            if (slot.Operations.Count == 0)
            {
                  slot.Operations.Add(CreateProgramEndOperationModel());
            }
            // The comparison is trimmed but case-sensitive, so a last row typed "end" still gets a
            // separate END row appended.
            if (!string.Equals(slot.Operations[^1].Type?.Trim() ?? string.Empty, "END", StringComparison.Ordinal))
            {
                  slot.Operations.Add(CreateProgramEndOperationModel());
            }
            // Marks are checked only after END has been added, so the main list and each function
            // list are covered in their final form.
            EnsureProgramJumpMarks(slot.Operations);
            foreach (ProgramFunctionModel function in slot.Functions)
            {
                  EnsureProgramJumpMarks(function.Operations);
            }
      }
      /// <summary>
      /// Null becomes an empty string. A trimmed display name found in the map gives its type;
      /// anything else is returned trimmed but otherwise unchanged.
      /// </summary>
      private static string NormalizeProgramOperationType(string? opType)
      {
            string trimmed = (opType ?? string.Empty).Trim();
            return ProgramOperationDisplayNameToType.TryGetValue(trimmed, out string? normalized)
                  ? normalized
                  : trimmed;
      }
      private string GetProgramOperationDisplayType(string? opType)
      {
            string canonical = NormalizeProgramOperationType(opType);
            // Looks up UI text under "ProgramOp.<canonical type>" and falls back to the canonical
            // type when no text exists.
            return TryGetUiText($"ProgramOp.{canonical}", out string? text) ? text : canonical;
      }
}
