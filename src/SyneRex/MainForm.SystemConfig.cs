using System.Globalization;

namespace SyneRex;

// The motion system configuration: the System-Config tab read back into a
// MotionSystemConfigModel and checked (the inverse of UpdateMotionSystemUi), the CONFIG_WRITE
// records it goes to the MCU in ([type, record count, record index, body]; a CONFIG_READ reply is
// the same without count and index, TryApplyMotorSpeedConfigPayload), and the tab's buttons.
public partial class MainForm
{
    private bool TryReadMotionSystemConfigInputs(out MotionSystemConfigModel config, out string error)
    {
        // What the tab has no control for (ports, axis rate limits, reset rate) stays as last shown
        // in the tab (read from the MCU, loaded from the database or a template, or saved).
        config = _shownMotionSystemConfig ?? _savedMotionSystemConfig ?? CreateDefaultMotionSystemConfig();
        NormalizeMotorDefaultRates(ref config);
        NormalizeHomeProfiles(ref config);
        // The chain stops at the first invalid box, and the error names that box's label and axis.
        if (!TryReadConfigUInt(txtMotorStartRate, lblMotorStartRate, 1, ref config.StartRateHz, out error)
            || !TryReadConfigUInt(txtMotorEndRate, lblMotorEndRate, 1, ref config.EndRateHz, out error)
            || !TryReadConfigUInt(txtMotorAcceleration, lblMotorAcceleration, 1, ref config.AccelerationStepsPerS2, out error)
            || !TryReadConfigUInt(txtPauseDeceleration, lblPauseDeceleration, Math.Max(MinimumPauseDecelerationStepsPerS2, config.AccelerationStepsPerS2 + 1), ref config.PauseDecelerationStepsPerS2, out error)
            || !TryReadConfigUInt(txtArcAcceleration, lblArcAcceleration, 1, ref config.ArcAccelerationStepsPerS2, out error)
            || !TryReadConfigUInt(txtArcMaxSpeed, lblArcMaxSpeed, 1, ref config.ArcMaxRateHz, out error)
            || !TryReadConfigUInt(txtPulseEquivalentNm, lblPulseEquivalent, 1, ref config.PulseEquivalentNm, out error)
            || !TryReadConfigUInt(txtHomeSpeed, lblHomeSpeed, 1, ref config.HomeSearchRateHz, out error)
            || !TryReadConfigUInt(txtHomeBackoffSpeed, lblHomeBackoffSpeed, 1, ref config.HomeBackoffRateHz, out error)
            || !TryReadConfigUInt(txtHomeLatchSpeed, lblHomeLatchSpeed, 1, ref config.HomeLatchRateHz, out error)
            || !TryReadConfigUInt(txtAxisMaxX, lblAxisMax, 1, ref config.AxisMaxX, out error, "X")
            || !TryReadConfigUInt(txtAxisMaxY, lblAxisMax, 1, ref config.AxisMaxY, out error, "Y")
            || !TryReadConfigUInt(txtAxisMaxZ, lblAxisMax, 1, ref config.AxisMaxZ, out error, "Z")
            || !TryReadConfigUInt(txtAxisMaxR, lblAxisMax, 0, ref config.AxisMaxR, out error, "R")
            || !TryReadConfigInt(txtHomeInitX, lblHomeInitPos, "X", out config.HomeInitX, out error)
            || !TryReadConfigInt(txtHomeInitY, lblHomeInitPos, "Y", out config.HomeInitY, out error)
            || !TryReadConfigInt(txtHomeInitZ, lblHomeInitPos, "Z", out config.HomeInitZ, out error)
            || !TryReadConfigInt(txtHomeInitR, lblHomeInitPos, "R", out config.HomeInitR, out error)
            || !TryReadConfigInt(txtRunEndX, lblRunEndPos, "X", out config.RunEndX, out error)
            || !TryReadConfigInt(txtRunEndY, lblRunEndPos, "Y", out config.RunEndY, out error)
            || !TryReadConfigInt(txtRunEndZ, lblRunEndPos, "Z", out config.RunEndZ, out error)
            || !TryReadConfigInt(txtRunEndR, lblRunEndPos, "R", out config.RunEndR, out error))
            return false;
        // The value is kept scaled by 1000.
        if (!TryParseRAnglePulseEquivalent(txtRAnglePulseEquivalent.Text, out config.RAnglePulseEquivalentX1000))
        {
            error = $"{lblRAnglePulseEquivalent.Text}: {LocalText("必须是大于 0 的数", "must be a number above 0")}";
            return false;
        }
        config.HomeInitEnabled = checkBoxHomeInitEnabled.Checked;
        config.RunEndEnabled = checkBoxRunEndEnabled.Checked;
        // The start and end positions are moves of the machine: inside the axis travel like a point.
        if (config.HomeInitEnabled && !TryValidateProgramPointCoordinates(config.HomeInitX, config.HomeInitY, config.HomeInitZ, config.HomeInitR, -1, config.AxisMaxX, config.AxisMaxY, config.AxisMaxZ, config.AxisMaxR, out error))
        {
            error = $"{lblHomeInitPos.Text}: {error}";
            return false;
        }
        if (config.RunEndEnabled && !TryValidateProgramPointCoordinates(config.RunEndX, config.RunEndY, config.RunEndZ, config.RunEndR, -1, config.AxisMaxX, config.AxisMaxY, config.AxisMaxZ, config.AxisMaxR, out error))
        {
            error = $"{lblRunEndPos.Text}: {error}";
            return false;
        }
        if (!TryReadHomeProfileUi(ref config, out error))
        {
            if (error.Length == 0)
                error = LocalText("各轴默认复位参数无效", "Axis homing defaults are invalid");
            return false;
        }
        config.VisionEnabled = checkBoxVisionEnabled.Checked;
        config.CncInterpolationEnabled = IsMultiAxisInterpolationMode();
        config.RAxisEnabled = checkBoxRAxisEnabled.Checked;
        // The R limit counts only while the R axis is on.
        config.RAxisLimitEnabled = config.RAxisEnabled && checkBoxRAxisLimitEnabled.Checked;
        config.AutoMultiAxisResetAfterSystemReset = checkBoxAutoMultiAxisResetAfterSystemReset.Checked;
        var inputs = NormalizePhysicalButtonInputs(config.PhysicalButtonInputs);
        var types = NormalizePhysicalButtonTypes(config.PhysicalButtonTypes);
        var inputCombos = GetPhysicalButtonInputCombos();
        var typeCombos = GetPhysicalButtonTypeCombos();
        // The combos are ordered like ActivePhysicalButtonWireIndices. A missing combo leaves that
        // wire's input and type as they were.
        for (var i = 0; i < ActivePhysicalButtonWireIndices.Length; i++)
        {
            var wire = ActivePhysicalButtonWireIndices[i];
            if (i < inputCombos.Length && inputCombos[i] != null) inputs[wire] = GetSelectedXInput(inputCombos[i]);
            if (i < typeCombos.Length && typeCombos[i] != null) types[wire] = GetSelectedPhysicalButtonType(typeCombos[i]);
        }
        if (!TryValidateUniquePhysicalButtonInputs(inputs, out error))
            return false;
        config.PhysicalButtonInputs = inputs;
        config.PhysicalButtonTypes = types;
        SyncLegacyPhysicalButtonFields(ref config);
        // Motor settings are read after the mode is known. Normalizing again afterwards lets the
        // mode's own side of the duplicated motor 4-7 values win.
        if (!TryReadMotorSettingsUi(ref config, out error))
            return false;
        NormalizeMotorDefaultRates(ref config);
        error = string.Empty;
        return true;
    }

    /// <summary>A box the tab does not have keeps the value.</summary>
    private bool TryReadConfigUInt(TextBox? box, Label label, uint minimum, ref uint value, out string error, string axis = "")
    {
        error = string.Empty;
        if (box == null)
            return true;
        if (uint.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) && parsed >= minimum)
        {
            value = parsed;
            return true;
        }
        error = $"{label.Text} {axis}: {LocalText($"必须是 {minimum}-{uint.MaxValue} 的整数", $"must be a whole number {minimum}-{uint.MaxValue}")}";
        return false;
    }

    /// <summary>
    /// Any int is accepted here; range checks come later against the axis travel.
    /// </summary>
    private bool TryReadConfigInt(TextBox box, Label label, string axis, out int value, out string error)
    {
        error = string.Empty;
        if (int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            return true;
        error = $"{label.Text} {axis}: {LocalText("必须是整数", "must be a whole number")}";
        return false;
    }

    /// <summary>The motor grid of the mode in use: the general grid holds motors 0-7, the
    /// multi-axis grid motors 4-7 (its copies; NormalizeMotorDefaultRates takes the mode's side).
    /// A motor's rate and, when it homes, its home rate are 1-4000 Hz and its travel above 0.</summary>
    private bool TryReadMotorSettingsUi(ref MotionSystemConfigModel config, out string error)
    {
        error = string.Empty;
        var multiAxis = IsMultiAxisInterpolationMode();
        var grid = multiAxis ? _multiAxisAuxMotorSettingsGrid : _generalMotorSettingsGrid;
        if (grid == null)
            return true;
        for (var row = 0; row < grid.Rows.Count; row++)
        {
            // In the multi-axis grid, row 0 is motor 4. Rows past motor 7 are ignored.
            var motor = multiAxis ? row + 4 : row;
            if (motor >= 8) break;
            var cells = grid.Rows[row].Cells;
            if (!TryReadMotorCell(cells[1], motor, 1, 4000, out var rate, out error))
                return false;
            if (multiAxis) config.MultiAxisAuxMotorDefaultRateHz[motor] = rate;
            else SetMotorDefaultRateHz(ref config, motor, rate);
            // A grid with fewer than 7 columns has no homing columns, so only rates are read.
            if (grid.Columns.Count < 7)
                continue;
            // A cell with no value counts as homing off.
            var homeEnabled = Convert.ToBoolean(cells[3].Value ?? false, CultureInfo.InvariantCulture);
            (multiAxis ? config.MultiAxisAuxMotorHomeEnabled : config.MotorHomeEnabled)[motor] = homeEnabled;
            // A motor that does not home keeps its previous home rate, travel and post-reset
            // position.
            if (!homeEnabled)
                continue;
            // Travel must be at least 1; the post-reset position may be 0.
            if (!TryReadMotorCell(cells[4], motor, 1, 4000, out var homeRate, out error)
                || !TryReadMotorCell(cells[5], motor, 1, uint.MaxValue, out var travel, out error)
                || !TryReadMotorCell(cells[6], motor, 0, uint.MaxValue, out var position, out error))
                return false;
            (multiAxis ? config.MultiAxisAuxMotorHomeRateHz : config.MotorHomeRateHz)[motor] = homeRate;
            (multiAxis ? config.MultiAxisAuxMotorHomeMaxTravel : config.MotorHomeMaxTravel)[motor] = travel;
            (multiAxis ? config.MultiAxisAuxMotorPostResetPosition : config.MotorPostResetPosition)[motor] = position;
        }
        return true;
    }

    private bool TryReadMotorCell(DataGridViewCell cell, int motor, uint minimum, uint maximum, out uint value, out string error)
    {
        error = string.Empty;
        // A cell with no value converts to null, which fails parsing and reports the range.
        if (uint.TryParse(Convert.ToString(cell.Value, CultureInfo.InvariantCulture)?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
            && value >= minimum && value <= maximum)
            return true;
        error = $"M{motor} {cell.OwningColumn.HeaderText}: {LocalText($"必须在 {minimum}-{maximum} 之间", $"must be {minimum}-{maximum}")}";
        return false;
    }

    /// <summary>A record from the MCU carries no motor defaults or homing of its own (those are the
    /// host's, and 0x0D's): they stay as the tab shows them, or as last saved.</summary>
    private void PreserveIndependentMotorSettings(ref MotionSystemConfigModel config)
    {
        var source = _savedMotionSystemConfig ?? CreateDefaultMotionSystemConfig();
        NormalizeMotorDefaultRates(ref source);
        var fromUi = source;
        // The grid's values are used only if every row reads valid; otherwise the saved or default
        // values are used for every motor.
        if (TryReadMotorSettingsUi(ref fromUi, out _))
        {
            NormalizeMotorDefaultRates(ref fromUi);
            source = fromUi;
        }
        for (var motor = 0; motor < 8; motor++)
            SetMotorDefaultRateHz(ref config, motor, GetMotorDefaultRateHz(source, motor));
        config.MultiAxisAuxMotorDefaultRateHz = source.MultiAxisAuxMotorDefaultRateHz;
        config.MotorHomeEnabled = source.MotorHomeEnabled;
        config.MotorHomeRateHz = source.MotorHomeRateHz;
        config.MotorHomeMaxTravel = source.MotorHomeMaxTravel;
        config.MotorPostResetPosition = source.MotorPostResetPosition;
        config.MultiAxisAuxMotorHomeEnabled = source.MultiAxisAuxMotorHomeEnabled;
        config.MultiAxisAuxMotorHomeRateHz = source.MultiAxisAuxMotorHomeRateHz;
        config.MultiAxisAuxMotorHomeMaxTravel = source.MultiAxisAuxMotorHomeMaxTravel;
        config.MultiAxisAuxMotorPostResetPosition = source.MultiAxisAuxMotorPostResetPosition;
    }

    private bool ConfirmMotionSystemConfigOverwrite()
        => AppMessageBox.Show(
            LocalText("将用当前参数覆盖 MCU 中的运动系统参数，是否继续？", "The MCU's motion system settings will be replaced by these. Continue?"),
            LocalText("下发系统参数", "Download system settings"),
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

    /// <summary>Every record of the configuration, in the order RequestMotorSpeedConfigFromMcu reads
    /// them: 0x07 motion base (26 words, the 105-byte reply), 0x09 rate limits, 0x0A machine mode,
    /// 0x0B ports, 0x0C buttons (two chunks), 0x0D motor defaults, 0x0F homing defaults.</summary>
    private bool SendMotionSystemConfig(MotionSystemConfigModel config, out string error)
    {
        if (serial == null || !serial.IsPortOpen || !serial.IsConnected)
        {
            error = LocalText("机器未连接", "Machine is not connected");
            return false;
        }
        // The firmware check comes before anything is written, so a refusal leaves the MCU
        // untouched.
        if (!CheckHomeProfileFirmware(out error))
            return false;
        NormalizeMotorDefaultRates(ref config);
        NormalizePauseDeceleration(ref config);
        NormalizeHomeProfiles(ref config);
        byte[] homeProfile;
        try
        {
            // The home profile is built before any record goes out, so an invalid profile writes
            // nothing.
            homeProfile = BuildHomeProfileConfigParam(config, 1, 0);
        }
        catch (InvalidDataException ex)
        {
            error = ex.Message;
            return false;
        }
        // The records are sent in this order. 0x07 holds 26 words, 104 bytes, so its write payload
        // is 107 bytes with type, count and index, and its reply is 105 bytes with the type alone.
        var steps = new (string Name, Func<bool> Send)[]
        {
            ("0x07", () => SendConfigRecord((byte)DATA_TYPE.MOTION_BASE, config.StartRateHz, config.EndRateHz, config.AccelerationStepsPerS2,
                config.HomeSearchRateHz, config.HomeBackoffRateHz, config.HomeLatchRateHz, config.HomeInitEnabled ? 1u : 0u,
                unchecked((uint)config.HomeInitX), unchecked((uint)config.HomeInitY), unchecked((uint)config.HomeInitZ), unchecked((uint)config.HomeInitR),
                config.RunEndEnabled ? 1u : 0u, unchecked((uint)config.RunEndX), unchecked((uint)config.RunEndY), unchecked((uint)config.RunEndZ), unchecked((uint)config.RunEndR),
                config.AxisMaxX, config.AxisMaxY, config.AxisMaxZ, config.AxisMaxR, config.VisionEnabled ? 1u : 0u,
                config.ArcAccelerationStepsPerS2, config.PulseEquivalentNm, config.ResetRateHz, config.RAnglePulseEquivalentX1000,
                config.PauseDecelerationStepsPerS2)),
            ("0x09", () => SendConfigRecord((byte)DATA_TYPE.MOTION_RATE_LIMIT, config.ArcMaxRateHz, config.AxisMaxRateX, config.AxisMaxRateY, config.AxisMaxRateZ, config.AxisMaxRateR)),
            ("0x0A", () => SendConfigRecord((byte)DATA_TYPE.MACHINE_MODE, config.CncInterpolationEnabled ? 1u : 0u, config.RAxisEnabled ? 1u : 0u,
                config.RAxisLimitEnabled ? 1u : 0u, config.AutoMultiAxisResetAfterSystemReset ? 1u : 0u)),
            ("0x0B", () => SendCommPortConfig(config)),
            ("0x0C", () => SendSystemButtonConfig(config, PhysicalSystemButtonChunkCount)),
            ("0x0D", () => SendRunMotorDefaultRateConfig(config)),
            ("0x0F", () => serial.SendCommandSync((byte)CMD_ID_LONG.CONFIG_WRITE, homeProfile, CMD_TIMEOUT_SET_CONFIG_MS)),
        };
        using (BeginIoOperation("Writing MCU settings..."))
        {
            for (var step = 0; step < steps.Length; step++)
            {
                // The writes stop at the first failed record. Records sent before it stay written
                // on the MCU.
                if (!steps[step].Send())
                {
                    error = $"{LocalText("系统参数记录", "Settings record")} {steps[step].Name}: {GetSerialSyncErrorText()}";
                    return false;
                }
                ReportIoProgress("Writing MCU settings...", step + 1, steps.Length);
            }
        }
        // The MCU now runs in the mode just written.
        ConfirmMcuInterpolationMode(config.CncInterpolationEnabled);
        error = string.Empty;
        return true;
    }

    private bool SendConfigRecord(byte type, params uint[] words)
    {
        // Each write is one record: count 1, index 0. The words are big-endian, unlike the
        // little-endian program image.
        var data = new byte[3 + words.Length * 4];
        var offset = 0;
        data[offset++] = type;
        data[offset++] = 1;
        data[offset++] = 0;
        foreach (var word in words)
            WriteUInt32BE(data, ref offset, word);
        return serial.SendCommandSync((byte)CMD_ID_LONG.CONFIG_WRITE, data, CMD_TIMEOUT_SET_CONFIG_MS);
    }

    #region System-Config tab buttons (designer-wired)

    private void btnReadMotorSpeedConfig_Click(object? sender, EventArgs e) => RequestMotorSpeedConfigFromMcu();

    private void btnSaveMotorSpeedConfig_Click(object? sender, EventArgs e) => ApplyMotorSpeedConfigFromUi();

    /// <summary>The mode radio buttons do not check themselves: the other mode is shown, then
    /// downloaded like "save and download"; a refused or failed download shows the mode kept.</summary>
    private void btnSwitchSystemMode_Click(object? sender, EventArgs e)
    {
        if (!TryReadMotionSystemConfigInputs(out var config, out var error))
        {
            AppMessageBox.Show(error);
            return;
        }
        // kept holds the mode as read, before the toggle.
        var kept = config;
        config.CncInterpolationEnabled = !config.CncInterpolationEnabled;
        // The other mode is shown first so that ApplyMotorSpeedConfigFromUi reads that mode's
        // controls.
        UpdateMotionSystemUi(config, false);
        ApplyMotorSpeedConfigFromUi();
        // A missing saved configuration also counts as not switched, and the tab goes back to the
        // kept mode.
        if (_savedMotionSystemConfig?.CncInterpolationEnabled != config.CncInterpolationEnabled)
            UpdateMotionSystemUi(kept, false);
    }

    #endregion
}
