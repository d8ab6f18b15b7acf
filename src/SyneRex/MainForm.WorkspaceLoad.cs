/*
 * Reads a controller's task timer snapshot for one slot and posts the result back to the UI
 * thread. It also loads a workspace program from the controller, the central database or a stored
 * template into the editor. The timer read shares the gate flag `_taskTimerFetchBusy` and the
 * `_taskTimerRead` timer with the code that starts fetches, and it checks `_signalWaitSession` to
 * drop stale results. The program load holds `_workspaceBusy` for its whole run. For controller
 * loads it captures the connection and startup epoch, and rechecks them after each await so that a
 * reconnect in the meantime abandons the load quietly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyneRex
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Runs off the UI thread. The read is skipped while a program transfer or other I/O is
        /// active, which leaves `attempted` false so the UI reports a busy port. The outcome is
        /// applied later through `BeginInvoke`.
        /// </summary>
        private void FetchTaskTimerSnapshot(SerialPortManager manager, int slot, int session, int selectionVersion)
        {
            // Starts as an empty array so the posted lambda never sees a null payload when the
            // read is skipped or throws.
            byte[] payload = System.Array.Empty<byte>();
            bool attempted = false, unsupported = false, ok = false;
            try
            {
                // These flags are changed by other operations, and `Volatile.Read` makes sure the
                // current values are seen before touching the port.
                if (!System.Threading.Volatile.Read(ref _programTransferBusy) && System.Threading.Volatile.Read(ref _ioOperationDepth) is 0)
                {
                    ok = manager.TryReadTaskTimers((byte)slot, out payload, out attempted, out unsupported);
                }
            }
            catch (System.Exception)
            {
            }
            finally
            {
                // Releases the fetch gate on every path, including a thrown read, so the next poll
                // can start a new fetch.
                System.Threading.Interlocked.Exchange(ref _taskTimerFetchBusy, 0);
            }

            // `BeginInvoke` needs a live handle. The catch below covers the handle being destroyed
            // between this check and the call.
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            try
            {
                BeginInvoke(new System.Action(() =>
                {
                    // The poll timer is re-enabled before the staleness checks, so polling resumes
                    // even when this result is thrown away.
                    if (!IsDisposed && !Disposing) _taskTimerRead.Enabled = true;
                    // The result is dropped if the serial manager was replaced, disconnected, or a
                    // new wait session began after the fetch started.
                    if (IsDisposed || Disposing || !ReferenceEquals(manager, serial) || !manager.IsConnected || session != _signalWaitSession) return;
                    // A good snapshot is cached for its slot even if the user has since picked
                    // another slot. It is shown only when that slot is still selected.
                    if (ok && TryParseTaskTimerSnapshot(payload, slot, out uint[] values, out uint[] presets, out byte[] states))
                    {
                        _taskTimerUnsupported = false;
                        TaskTimerSnapshot snap = new(values, presets, states, System.DateTime.Now);
                        _taskTimerSnapshots[slot] = snap;
                        if (slot == _taskTimerSlot.SelectedIndex) ShowTaskTimerSnapshot(snap);
                        return;
                    }
                    // Failure messages apply only to the slot whose selection has not changed
                    // since the fetch began, so a late failure never overwrites another slot's
                    // hint.
                    if (selectionVersion != _taskTimerSelectionVersion || slot != _taskTimerSlot.SelectedIndex) return;
                    if (!attempted)
                    {
                        _taskTimerHint.Text = LocalText("通信忙，请稍后读取。", "Communication busy; try Read again shortly.");
                        return;
                    }
                    // Marks the controller as lacking task timer support and clears the displayed
                    // values.
                    if (unsupported)
                    {
                        _taskTimerUnsupported = true;
                        ResetTaskTimerValues(false);
                        _taskTimerHint.Text = LocalText("请更新 MCU 固件以查看任务定时器。", "Update MCU firmware to view task timers.");
                        return;
                    }
                    ResetTaskTimerValues(false);
                    // The displayed values are cleared either way. The hint only says whether an
                    // earlier snapshot for this slot remains cached.
                    _taskTimerHint.Text = _taskTimerSnapshots.ContainsKey(slot) ? LocalText("读取失败，保留上次读数。", "Read failed; previous snapshot retained.") : LocalText("读取失败，请重试。", "Read failed; please retry.");
                }));
            }
            catch (System.InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Returns true only after a model is applied to the editor. It returns false when another
        /// workspace, save or server job is running, when the user declines replacement, when the
        /// controller is not ready or its connection was superseded, or after reporting an error.
        /// `initial` skips the confirmation and always sets the baseline.
        /// </summary>
        private async Task<bool> LoadWorkspaceProgramAsync(ProgramLoadRequest request, bool initial)
        {
            if (_workspaceBusy || _mcuSaveDatabaseInProgress || _editorServerBusy)
            {
                return false;
            }

            if (!initial && !await ConfirmWorkspaceReplacementAsync())
            {
                return false;
            }

            // The program index, connection and epoch are captured before any await, so later UI
            // changes cannot redirect this load.
            int programIndex = _activeProgramIndex;
            _workspaceBusy = true;
            UpdateWorkspaceActionStates();
            SerialPortManager connection = serial;
            int startupEpoch = _mcuStartupEpoch;
            // The `finally` below clears the busy state before this scope is disposed.
            await using (WorkspaceProgressScope progress = BeginWorkspaceProgress(AppLocalization.Text("加载程序", "Load program")))
            {
                try
                {
                    ProgramFileModel model;
                    if (request.Source == ProgramLoadSource.Mcu)
                    {
                        // This `IOException` falls through to the general catch below and is shown
                        // to the user, unless the connection filter treats it as superseded.
                        if (connection?.IsConnected != true)
                        {
                            throw new System.IO.IOException(AppLocalization.Text("MCU 未连接", "MCU disconnected"));
                        }

                        if (initial && !await EnsureMcuApplicationReadyAsync(connection, startupEpoch))
                        {
                            return false;
                        }

                        // Yielding lets pending UI messages run before the synchronous controller
                        // read. The connection is then rechecked, because a reconnect may have
                        // happened in the meantime.
                        await Task.Yield();
                        if (!IsCurrentMcuStartupConnection(connection, startupEpoch))
                        {
                            return false;
                        }

                        // The read can take long enough for the connection to change, so the check
                        // is repeated afterwards.
                        model = ReadWorkspaceMcuModel(request.Scope, programIndex);
                        if (!IsCurrentMcuStartupConnection(connection, startupEpoch))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        ReportMcuDatabaseWait(AppLocalization.Text("正在读取数据库", "Reading database"), 0, 1);
                        if (request.Source == ProgramLoadSource.Database)
                        {
                            Guid machine = await ResolveWorkspaceMachineAsync();
                            HostMachineUserDataProject project = await Task.Run(() => HostCentralDatabase.Shared.LoadProject(machine));
                            // The stored version becomes 0 when the machine has no saved project.
                            _workspaceDatabaseVersion = project?.Version ?? 0;
                            if (project != null)
                            {
                                // A null deserialization result is turned into
                                // `InvalidDataException` rather than passing a null model on.
                                model = System.Text.Json.JsonSerializer.Deserialize<ProgramFileModel>(project.Data.GetRawText(), ConfigurationTemplateJsonOptions) ?? throw new System.IO.InvalidDataException("Invalid database program.");
                            }
                            else
                            {
                                model = await EmptyWorkspaceModelAsync();
                            }
                        }
                        else
                        {
                            // A non-null section means a point template: only `Points` is taken
                            // from it, and every other model field keeps its default.
                            string section = request.TemplateSection;
                            if (section != null)
                            {
                                IReadOnlyList<HostConfigurationTemplate> templates = await Task.Run(() => HostCentralDatabase.Shared.LoadConfigurationTemplates(section));
                                // An unknown template id yields an empty workspace instead of an
                                // error. The same applies below when `TemplateId` is null.
                                HostConfigurationTemplate hostConfigurationTemplate = templates.FirstOrDefault(t => t.TemplateId == request.TemplateId);
                                if (hostConfigurationTemplate == null)
                                {
                                    model = await EmptyWorkspaceModelAsync();
                                }
                                else
                                {
                                    model = new ProgramFileModel
                                    {
                                        Points = System.Text.Json.JsonSerializer.Deserialize<ProgramPointFileModel>(hostConfigurationTemplate.Data.GetRawText(), ConfigurationTemplateJsonOptions)?.Points ?? throw new System.IO.InvalidDataException("Invalid point template.")
                                    };
                                }
                            }
                            else
                            {
                                HostProgramTemplate programTemplate = null;
                                if (request.TemplateId is Guid templateId)
                                {
                                    programTemplate = await Task.Run(() => HostCentralDatabase.Shared.LoadWorkspaceTemplate(templateId));
                                }

                                if (programTemplate == null)
                                {
                                    model = await EmptyWorkspaceModelAsync();
                                }
                                else
                                {
                                    model = ResolveTemplateProgramModel(programTemplate) ?? throw new System.IO.InvalidDataException("Invalid program template.");
                                }
                            }
                        }
                    }

                    // Every source, including the empty models, must report format 9, or the load
                    // fails with an error.
                    if (model.FormatVersion != 9)
                    {
                        throw new System.IO.InvalidDataException($"Unsupported project format {model.FormatVersion}; required: 9.");
                    }

                    // A blank model is swapped for a fresh empty project but keeps the loaded
                    // system settings, pixel-pulse ratio, ROI and affine calibration. The
                    // controller path builds its empty project from
                    // `ProgramWorkspace.EmptyProject` through JSON; the other sources use
                    // `EmptyWorkspaceModelAsync`.
                    if (IsWorkspaceBlank(model))
                    {
                        ProgramFileModel programFileModel;
                        if (request.Source == ProgramLoadSource.Mcu)
                        {
                            programFileModel = System.Text.Json.JsonSerializer.Deserialize<ProgramFileModel>(ProgramWorkspace.EmptyProject().ToJsonString(), ConfigurationTemplateJsonOptions);
                        }
                        else
                        {
                            programFileModel = await EmptyWorkspaceModelAsync();
                        }

                        programFileModel.SystemSettings = model.SystemSettings;
                        programFileModel.PixelPulseRatio = model.PixelPulseRatio;
                        programFileModel.RoiConfiguration = model.RoiConfiguration;
                        programFileModel.AffineCalibration = model.AffineCalibration;
                        model = programFileModel;
                    }

                    // Uses the current `serial`, not the captured connection, to fill in missing
                    // machine settings.
                    if (request.Scope == ProgramDataScope.Machine && !model.SystemSettings.HasValue && (serial?.IsConnected ?? false))
                    {
                        model.SystemSettings = ReadWorkspaceMcuConfiguration();
                    }

                    SetMcuSaveStage(AppLocalization.Text("正在更新编辑区", "Updating editor"));
                    ApplyWorkspaceModel(model, request.Scope, programIndex);
                    // A new editor session epoch is started; the editor refresh is then posted to
                    // run after this method's synchronous work.
                    _workspaceDataLoaded = _startupMcuProgramsReadOk = true;
                    _serverEditorReady = true;
                    _editorSessionEpoch++;
                    BeginInvoke(new Action(RefreshWorkspaceEditingState));
                    // A template load that is not initial skips the baseline, so the template's
                    // content stays an unsaved change.
                    if (initial || request.Source != ProgramLoadSource.Template)
                    {
                        AcceptWorkspaceBaseline(request.Scope, programIndex);
                    }

                    // Only controller loads refresh the mirror. It then matches what the
                    // controller holds, per component key, so later syncs send only differences;
                    // it is taken from the editor, in the form its captures are compared in, while
                    // the system parameters let the editor be captured.
                    if (request.Source == ProgramLoadSource.Mcu)
                    {
                        var held = TryReadMotionSystemConfigInputs(out _, out _) ? CaptureEditorProject() : WorkspaceJson(model);
                        // Mirror keys are only overwritten or added; keys that are not in the
                        // captured components keep their earlier values.
                        foreach ((string key, string value) in ProgramWorkspace.Components(held, request.Scope, programIndex))
                        {
                            _mcuMirror[key] = value;
                        }
                    }

                    SetStatus(AppLocalization.Text("程序已加载", "Program loaded"));
                    return true;
                }
                catch (System.Exception) when (request.Source == ProgramLoadSource.Mcu && !IsCurrentMcuStartupConnection(connection, startupEpoch))
                {
                    return false;
                }
                catch (System.Exception exception)
                {
                    SetStatus(AppLocalization.Text("加载失败", "Load failed") + ": " + exception.Message);
                    // The message box is owned by the progress window when one exists, otherwise
                    // by the form.
                    AppMessageBox.Show((IWin32Window)_mcuSaveProgress ?? this, exception.Message, AppLocalization.Text("加载失败", "Load failed"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                    return false;
                }
                finally
                {
                    // This runs on every exit after the busy flag was set, including the early
                    // returns inside the `try` block.
                    _workspaceBusy = false;
                    UpdateWorkspaceActionStates();
                }
            }
        }
    }
}
