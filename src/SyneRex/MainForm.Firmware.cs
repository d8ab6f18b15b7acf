/*
 * Holds the main form's logic for error codes, Wi-Fi provisioning and firmware hardware variants.
 * User error codes 128–255 live in the display-name dictionary: the add dialog and the delete
 * button validate through TryAddUserErrorCode and TryDeleteUserErrorCode, and ApplyDisplayNames
 * refreshes the view after a change. The alarm dialog takes a snapshot of the error signature,
 * serial link and wait session, and acts on the user's choice only if none of them changed while
 * it was open. Firmware checks merge a manifest declaration and filename tokens into one variant,
 * then apply either a strict automatic rule or a manual rule that may ask the user to confirm a
 * risky cross-variant flash.
 */
namespace SyneRex;

public partial class MainForm
{
    /// <summary>
    /// Maps legacy numeric codes onto the current numbering. The 0x8000–0x807F block keeps its
    /// offset, so 0x8005 becomes ERROR_CODE_CUSTOM_FIRST + 5. Four single legacy codes get fixed
    /// replacements, and any other value passes through unchanged.
    /// </summary>
    private static ushort NormalizeLegacyErrorCode(ushort code)
    {
        return code switch
        {
            >= 0x8000 and <= 0x807F => (ushort)(code - 0x8000 + ERROR_CODE_CUSTOM_FIRST),
            0x2101 => ERROR_CODE_LEGACY_CONDITION_TIMEOUT,
            0x2201 => ERROR_CODE_PROGRAM_EXECUTION,
            0x3201 => ERROR_CODE_MOTION_LIMIT,
            0x5102 => ERROR_CODE_COUNTER_FLASH,
            _ => code,
        };
    }

    /// <summary>
    /// Rebuilds config.ErrorCodes with canonical keys. Entries whose key parses as an error code
    /// are re-keyed through FormatErrorCodeKey, so differently written keys for one code collapse
    /// into one entry. Keys that do not parse are kept as written.
    /// </summary>
    private static void NormalizeErrorCodeDefinitions(DisplayNameConfig config)
    {
        var normalized = new Dictionary<string, LocalizedErrorText>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in config.ErrorCodes)
        {
            var key = TryParseErrorCodeText(item.Key, out var code) ? FormatErrorCodeKey(code) : item.Key;
            // Definitions for the legacy condition-timeout code are dropped entirely rather than
            // carried into the new dictionary.
            if (code == ERROR_CODE_LEGACY_CONDITION_TIMEOUT)
                continue;

            // A null text is replaced with an empty LocalizedErrorText, so later lookups never see
            // a null value.
            var text = item.Value ?? new LocalizedErrorText();
            if (code is >= 128 and <= 255)
            {
                // Rebuilds the legacy 0x8000-based number for this user code, inverting the
                // custom-range mapping in NormalizeLegacyErrorCode. A description that is exactly
                // the generic label followed by that number is cut back to the bare label.
                var defaultCode = $"0x{(ushort)(0x8000 + code - ERROR_CODE_CUSTOM_FIRST):X4}";
                if (string.Equals(text.Zh?.Trim(), "用户错误 " + defaultCode, StringComparison.OrdinalIgnoreCase))
                    text.Zh = "用户错误";
                if (string.Equals(text.En?.Trim(), "User error " + defaultCode, StringComparison.OrdinalIgnoreCase))
                    text.En = "User error";
            }

            // When several keys normalize to the same key, the first one wins. The dictionary's
            // comparer ignores case, so keys that differ only in case also count as duplicates.
            if (!normalized.ContainsKey(key))
                normalized[key] = text;
        }

        config.ErrorCodes = normalized;
    }

    /// <summary>
    /// Reports whether any WAIT_FOR_SIGNAL step uses this code as its timeout error. It looks in
    /// every program slot's main operations and function operations, plus the row models in the two
    /// sequence grids, so steps being edited count as well.
    /// </summary>
    private bool IsUserErrorCodeUsed(ushort code)
    {
        IEnumerable<ProgramOperationRowModel> operations = _programSlots
            .SelectMany(slot => slot.Operations.Concat(slot.Functions.SelectMany(function => function.Operations)));

        foreach (var grid in new[] { dgvProgramSequence, dgvInstructionTestSequence })
        {
            // Either grid may not exist yet, and a null grid is simply left out of the search.
            if (grid == null) continue;
            operations = operations.Concat(grid.Rows.Cast<DataGridViewRow>()
                .Select(row => row.Tag)
                .OfType<ProgramOperationRowModel>());
        }

        // The query is lazy, and Any stops at the first matching step. Steps whose
        // timeout_error_code parameter is missing or does not parse never match.
        return operations.Any(model =>
            model.Type == "WAIT_FOR_SIGNAL" &&
            TryParseErrorCodeText(GetProgramParam(model, "timeout_error_code", string.Empty), out var waitCode) &&
            waitCode == code);
    }

    /// <summary>
    /// Validation runs in a fixed order: range, then duplicate key, then both descriptions present.
    /// Only the first failure's message is returned, and nothing is added on failure. On success
    /// both descriptions are stored trimmed under the canonical key.
    /// </summary>
    private bool TryAddUserErrorCode(ushort code, string zh, string en, out string error)
    {
        error = string.Empty;
        if (code is < 128 or > 255) error = LocalText("用户错误码范围为 128–255。", "User error codes must be 128–255.");
        else if (displayNames.ErrorCodes.ContainsKey(FormatErrorCodeKey(code))) error = LocalText("错误码已存在。", "The error code already exists.");
        else if (string.IsNullOrWhiteSpace(zh) || string.IsNullOrWhiteSpace(en)) error = LocalText("请填写中英文说明。", "Enter both Chinese and English descriptions.");
        if (error.Length > 0) return false;
        displayNames.ErrorCodes.Add(FormatErrorCodeKey(code), new LocalizedErrorText
        {
            Zh = zh.Trim(),
            En = en.Trim()
        });
        return true;
    }

    /// <summary>
    /// Refuses codes outside 128–255 and codes still used by a program. When the key is simply
    /// absent, Remove returns false and error stays empty. Callers tell this silent failure apart
    /// by the empty message.
    /// </summary>
    private bool TryDeleteUserErrorCode(ushort code, out string error)
    {
        error = string.Empty;
        if (code is < 128 or > 255) error = LocalText("系统错误码不能删除。", "System error codes cannot be deleted.");
        else if (IsUserErrorCodeUsed(code)) error = LocalText("错误码正在被程序使用，不能删除。", "The error code is used by the program and cannot be deleted.");
        if (error.Length > 0) return false;
        return displayNames.ErrorCodes.Remove(FormatErrorCodeKey(code));
    }

    /// <summary>
    /// Creates the two buttons only on the first call, guarded by the null check. Later calls only
    /// reposition them, relabel them for the current language and refresh their enabled state. The
    /// creation guard means the Click handlers are attached exactly once.
    /// </summary>
    private void InitializeErrorCodeButtons()
    {
        if (_btnAddUserErrorCode == null)
        {
            _btnAddUserErrorCode = new Button { Name = "btnAddUserErrorCode" };
            _btnDeleteUserErrorCode = new Button { Name = "btnDeleteUserErrorCode" };
            _btnAddUserErrorCode.Click += (_, _) => AddUserErrorCode();
            _btnDeleteUserErrorCode.Click += (_, _) => DeleteSelectedUserErrorCode();
            groupDisplayNames.Controls.Add(_btnAddUserErrorCode);
            groupDisplayNames.Controls.Add(_btnDeleteUserErrorCode);
        }

        _btnAddUserErrorCode.SetBounds(10, 498, 150, 28);
        _btnDeleteUserErrorCode.SetBounds(170, 498, 150, 28);
        _btnAddUserErrorCode.Text = LocalText("新增错误码", "Add Error Code");
        _btnDeleteUserErrorCode.Text = LocalText("删除错误码", "Delete Error Code");
        _btnAddUserErrorCode.Enabled = CanEditConfigurationData();
        // Delete is enabled only when the selected tree node is an ErrorCode row whose key parses
        // into the user range. For example, a selected key for code 200 enables it, while a system
        // code below 128 leaves it disabled.
        _btnDeleteUserErrorCode.Enabled = CanEditConfigurationData() &&
            treeDisplayNames.SelectedNode?.Tag is DisplayNameRowTag { Category: "ErrorCode" } tag &&
            TryParseErrorCodeText(tag.Key, out var userCode) && userCode is >= 128 and <= 255;
    }

    private void AddUserErrorCode()
    {
        // Continues when either the host owns configuration mode or stored template data is
        // editable, and returns silently otherwise.
        if (!HostOwnsConfigurationMode() && !CanEditStoredTemplateData())
            return;
        // Commits the entry currently being edited in the tree before the dialog changes the
        // dictionary.
        CommitSelectedDisplayName();
        using var dialog = new Form
        {
            Text = LocalText("新增错误码", "Add Error Code"),
            ClientSize = new Size(410, 205),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        // The spinner bounds match the range TryAddUserErrorCode accepts, so an out-of-range
        // number cannot be entered.
        var number = new NumericUpDown
        {
            Minimum = 128,
            Maximum = 255,
            Location = new Point(115, 18),
            Width = 280
        };
        // Finds the lowest custom code that has no definition yet. FirstOrDefault yields 0 when
        // every code in the range is taken, and the check below treats 0 as "none left".
        var firstAvailableUserCode = Enumerable.Range(ERROR_CODE_CUSTOM_FIRST, ERROR_CODE_CUSTOM_COUNT)
            .FirstOrDefault(code => !displayNames.ErrorCodes.ContainsKey(FormatErrorCodeKey((ushort)code)));
        if (firstAvailableUserCode == 0)
        {
            AppMessageBox.Show(this, LocalText("用户错误码已用完。", "All user error codes are defined."));
            return;
        }
        number.Value = firstAvailableUserCode;
        var zh = new TextBox { Location = new Point(115, 57), Width = 280 };
        var en = new TextBox { Location = new Point(115, 96), Width = 280 };
        dialog.Controls.AddRange(new Control[]
        {
            new Label { Text = LocalText("错误码", "Error Code"), Location = new Point(15, 22), AutoSize = true },
            number,
            new Label { Text = "中文", Location = new Point(15, 61), AutoSize = true },
            zh,
            new Label { Text = "English", Location = new Point(15, 100), AutoSize = true },
            en
        });
        var save = new Button { Text = LocalText("保存", "Save"), Location = new Point(200, 155), Size = new Size(95, 30) };
        var cancel = new Button { Text = LocalText("取消", "Cancel"), Location = new Point(300, 155), Size = new Size(95, 30), DialogResult = DialogResult.Cancel };
        // Save closes the dialog with OK only after the code has been added. On a validation error
        // the message is shown over the dialog, which stays open so the input can be corrected.
        save.Click += (_, _) =>
        {
            if (!TryAddUserErrorCode((ushort)number.Value, zh.Text, en.Text, out var error))
            {
                AppMessageBox.Show(dialog, error);
                return;
            }
            dialog.DialogResult = DialogResult.OK;
        };
        dialog.Controls.AddRange(new Control[] { save, cancel });
        dialog.AcceptButton = save;
        dialog.CancelButton = cancel;
        // Cancel or closing the window adds nothing, so display names are reapplied only after a
        // successful add.
        if (dialog.ShowDialog(this) == DialogResult.OK)
            ApplyDisplayNames();
    }

    private void DeleteSelectedUserErrorCode()
    {
        // Returns silently when editing is not allowed, when the selection is not an error-code
        // row, or when its key does not parse.
        if ((!HostOwnsConfigurationMode() && !CanEditStoredTemplateData()) ||
            treeDisplayNames.SelectedNode?.Tag is not DisplayNameRowTag { Category: "ErrorCode" } tag ||
            !TryParseErrorCodeText(tag.Key, out var code))
            return;

        // Saves the active slot from the editor before the usage check, so steps edited but not
        // yet saved are counted as uses.
        SaveActiveProgramSlotFromUi();
        CommitSelectedDisplayName();
        if (!TryDeleteUserErrorCode(code, out var error))
        {
            // An empty error means the key was not in the dictionary. Nothing is shown in that
            // case.
            if (error.Length > 0)
                AppMessageBox.Show(this, error);
            return;
        }
        ApplyDisplayNames();
    }

    /// <summary>
    /// Shows the active alarms in a modal dialog offering Keep Paused or Continue. Continue sends
    /// ACK_ERROR with payload 3 and, once it succeeds, clears the local error state.
    /// </summary>
    private void ShowCompactErrorDialog()
    {
        var shownSignature = _compactErrorSignature;
        // Returns when a dialog is already open, when there are no active events, or when the user
        // already chose to keep paused for this same signature. This stops one alarm from being
        // shown again and again.
        if (_errorDialogShowing || _activeErrorEvents.Count == 0 ||
            shownSignature == _keptPausedSignalTimeout)
            return;
        // Keeps a snapshot of the serial object and wait session. These are compared after the
        // modal dialog returns, because either may change while it is open.
        var shownSerial = serial;
        var shownSession = _signalWaitSession;
        var message = string.Join(Environment.NewLine, _activeErrorEvents.Select(item =>
            FormatErrorCodeKey(item.Code) + "  " + GetLocalizedErrorText(item.Code)));
        _errorDialogShowing = true;
        try
        {
            using var dialog = new ErrorActionDialog(LocalText("设备报警", "Machine Alarm"), message,
                LocalText("保持暂停", "Keep Paused"), LocalText("继续", "Continue"),
                canContinue: true, canKeepPaused: true);
            dialog.ShowDialog(this);
            // If the alarm, the session or the serial object changed during the dialog, the user's
            // choice applies to stale state and is ignored.
            if (shownSignature != _compactErrorSignature || shownSession != _signalWaitSession ||
                !ReferenceEquals(shownSerial, serial))
                return;
            // Recording the signature suppresses this alarm from now on, whichever button was
            // pressed. A successful Continue clears it again below.
            _keptPausedSignalTimeout = shownSignature;
            if (dialog.SelectedAction != ErrorActionDialogResult.ContinueWaiting)
                return;
            // The acknowledge is sent synchronously. A missing, disconnected or unanswered link
            // leaves all error state in place and only warns the user.
            if (shownSerial == null || !shownSerial.IsConnected ||
                !shownSerial.SendCommandSync((byte)Command.ACK_ERROR,
                    new byte[] { 3 }, CMD_TIMEOUT_SET_CONFIG_MS))
            {
                AppMessageBox.Show(this, LocalText("未能继续，请检查设备故障或复位。", "Unable to continue. Check the machine fault or reset."));
                return;
            }
            // After the device accepts the acknowledge, all alarm bookkeeping, including the
            // heartbeat counters, is reset to its no-error values.
            _compactErrorSignature = string.Empty;
            _keptPausedSignalTimeout = string.Empty;
            _activeErrorEvents.Clear();
            _heartbeatErrorCount = 0;
            _heartbeatPrimaryErrorCode = 0;
        }
        finally
        {
            _errorDialogShowing = false;
            // If the signature changed while the dialog was open, another dialog check is queued
            // through BeginInvoke after this one unwinds. This includes a successful Continue that
            // cleared a non-empty signature. The check is skipped once the form is disposing.
            if (!IsDisposed && !Disposing && shownSignature != _compactErrorSignature)
                BeginInvoke(new Action(ShowErrorActionDialogIfRequired));
        }
    }

    // ==================== ESP WiFi 配网集成 ====================
    // 这里只负责把主程序的串口接力能力暴露给统一的配网工具。
    // 具体 WiFi 参数读取、写入和扫描都交给独立工具处理。
    private static bool WifiConfigurationAuthorizationEnabled => false;

    /// <summary>
    /// Sets up the provisioning menu item, which starts hidden, and routes its click through the
    /// permission and connection checks.
    /// </summary>
    private void InitializeEspIntegration()
    {
        _menuWifiProvisioning.Name = "menuWifiProvisioning";
        _menuWifiProvisioning.Text = "Wi-Fi 配网…";
        _menuWifiProvisioning.Visible = false;
        _menuWifiProvisioning.Click += (_, _) => OpenEspProvisioningWithAuthorization();
    }

    private void OpenEspProvisioningWithAuthorization()
    {
        // Three gates run in order: the MACHINE.CONFIGURE permission, a Host physical serial link
        // able to tunnel to the ESP, and the optional administrator authorization. While
        // WifiConfigurationAuthorizationEnabled is false, the third gate is skipped.
        if (!HostAccountContext.HasPermission("MACHINE.CONFIGURE"))
        {
            AppMessageBox.Show(this, "当前角色没有修改 Wi-Fi 配置的权限。", "权限限制",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!serial.CanProvisionEspViaMcu)
        {
            AppMessageBox.Show(this, "请先通过 Host 物理串口连接 MCU；后台连接不用于配网。", "WIFI配置");
            return;
        }
        if (WifiConfigurationAuthorizationEnabled && !WifiAdminAuthorization.Authorize(this))
            return;

        // 防重复打开
        if (_espProvisioningForm == null || _espProvisioningForm.IsDisposed)
        {
            // Creates the tool form only when none is alive. FormClosed clears the field, so the
            // next call builds a new instance.
            _espProvisioningForm = new Velnetra.EspProvisioningTool.MainForm
            {
                Owner = this,
                StartPosition = FormStartPosition.CenterParent
            };
            _espProvisioningForm.FormClosed += (_, _) => _espProvisioningForm = null;

            // 把主程序连接信息交给配网工具。
            // 这里传入的是串口名、ESP 透传回调和状态回读回调，
            // Tool 工程本身不直接依赖主工程的串口实现。
            _espProvisioningForm.UseMcuConnection(
                serial.CurrentPortName ?? "Host 直连", serial.ExchangeEspTunnel, serial.McuUartPortId,
                serial.GetEspProvisioningCandidates, serial.ReadMcuNetworkProfile,
                serial.SaveMcuNetworkProfile, serial.ReadMcuWirelessStatus);
        }

        // The using block disposes the tool form once the modal dialog closes. Each opening
        // therefore works with a fresh form.
        using (var form = _espProvisioningForm)
        {
            form.ShowDialog(this);
        }
    }

    /// <summary>
    /// Merges the manifest declaration and the filename. If both name a variant and they disagree,
    /// the result is Unknown; otherwise the declared variant takes precedence and the inferred one
    /// is the fallback. For example, Legacy24Y declared with a 32Y filename gives Unknown, and no
    /// declaration with a 24Y filename gives Legacy24Y.
    /// </summary>
    internal static MCU_HARDWARE_VARIANT DetectFirmwareHardwareVariant(
        string declaredVariant, string artifactLocation)
    {
        var declared = ParseDeclaredFirmwareHardwareVariant(declaredVariant);
        var inferred = DetectFirmwareHardwareVariantFromArtifact(artifactLocation);
        return declared != MCU_HARDWARE_VARIANT.Unknown && inferred != MCU_HARDWARE_VARIANT.Unknown
            && declared != inferred
            ? MCU_HARDWARE_VARIANT.Unknown : declared != MCU_HARDWARE_VARIANT.Unknown ? declared : inferred;
    }

    // Manifest and local filename declarations must agree.
    private static MCU_HARDWARE_VARIANT ParseDeclaredFirmwareHardwareVariant(string declaredVariant)
    {
        // A null declaration is treated as empty. Only the four listed words are recognized,
        // trimmed and case-insensitively; anything else gives Unknown.
        var declared = (declaredVariant ?? string.Empty).Trim();
        if (string.Equals(declared, "24Y", StringComparison.OrdinalIgnoreCase)
            || string.Equals(declared, "Legacy", StringComparison.OrdinalIgnoreCase))
            return MCU_HARDWARE_VARIANT.Legacy24Y;
        if (string.Equals(declared, "32Y", StringComparison.OrdinalIgnoreCase)
            || string.Equals(declared, "Dalbezo", StringComparison.OrdinalIgnoreCase))
            return MCU_HARDWARE_VARIANT.Dalbezo32Y;
        return MCU_HARDWARE_VARIANT.Unknown;
    }

    // Accept only explicit filename tokens; ordinary words, numbers, or release
    // metadata such as 20240 must not be mistaken for a hardware identifier.
    private static MCU_HARDWARE_VARIANT DetectFirmwareHardwareVariantFromArtifact(string artifactLocation)
    {
        // For an absolute non-file URI only the unescaped path is examined, so a query string or
        // host name cannot supply tokens. File URIs and plain paths are used as written.
        var uri = artifactLocation ?? string.Empty;
        if (Uri.TryCreate(uri, UriKind.Absolute, out var parsedUri) && !parsedUri.IsFile)
            uri = Uri.UnescapeDataString(parsedUri.AbsolutePath);

        // Splits the name without its extension on every non-alphanumeric run. For example,
        // "fw-Dalbezo-32Y_v2.bin" gives the tokens fw, Dalbezo, 32Y and v2. Tokens must match
        // whole, so "x32Y" does not count.
        var tokens = System.Text.RegularExpressions.Regex
            .Split(Path.GetFileNameWithoutExtension(uri), "[^A-Za-z0-9]+")
            .Where(static token => token.Length > 0)
            .ToArray();
        bool hasLegacy = tokens.Any(static token => string.Equals(token, "24Y", StringComparison.OrdinalIgnoreCase)
            || string.Equals(token, "Legacy", StringComparison.OrdinalIgnoreCase));
        bool has32Y = tokens.Any(static token => string.Equals(token, "32Y", StringComparison.OrdinalIgnoreCase));
        int dalbezoCount = tokens.Count(static token => string.Equals(token, "Dalbezo", StringComparison.OrdinalIgnoreCase));
        int dalbezoIndex = Array.FindIndex(tokens,
            static token => string.Equals(token, "Dalbezo", StringComparison.OrdinalIgnoreCase));
        // A "Dalbezo" token counts as a 32Y marker only when it appears twice or is not the first
        // token. A single leading "Dalbezo" token alone leaves the name unmarked.
        bool hasDalbezoBomRevision = dalbezoCount >= 2 || dalbezoIndex > 0;
        // Examples: "Dalbezo_main.tar" has a single leading Dalbezo and stays unmarked, while
        // "main_Dalbezo.tar" is treated as 32Y.
        has32Y |= hasDalbezoBomRevision;
        // A name carrying both a legacy marker and a 32Y marker is contradictory and gives
        // Unknown.
        if (hasLegacy && has32Y)
            return MCU_HARDWARE_VARIANT.Unknown;
        if (hasLegacy)
            return MCU_HARDWARE_VARIANT.Legacy24Y;
        return has32Y ? MCU_HARDWARE_VARIANT.Dalbezo32Y : MCU_HARDWARE_VARIANT.Unknown;
    }

    // A family-agnostic x.tar name is not proof that it belongs on a particular PCB.
    // An unmarked filename is admitted only toward Legacy.
    private static bool IsFirmwareHardwareVariantUnmarked(string declaredVariant, string artifactLocation)
        => string.IsNullOrWhiteSpace(declaredVariant)
        && DetectFirmwareHardwareVariantFromArtifact(artifactLocation) == MCU_HARDWARE_VARIANT.Unknown;

    /// <summary>
    /// The automatic rule. The connected variant must be known, and an exact match is allowed. The
    /// only other case allowed is an unmarked image flashed onto a Legacy24Y board, and only when
    /// the caller vouches that the image is unmarked.
    /// </summary>
    private static bool IsAutomaticFirmwareHardwareVariantAllowed(
        MCU_HARDWARE_VARIANT connectedVariant,
        MCU_HARDWARE_VARIANT firmwareVariant,
        bool allowUnmarkedLegacyCompatibility)
    {
        if (connectedVariant == MCU_HARDWARE_VARIANT.Unknown)
            return false;
        if (firmwareVariant == connectedVariant)
            return true;
        return connectedVariant == MCU_HARDWARE_VARIANT.Legacy24Y
            && firmwareVariant == MCU_HARDWARE_VARIANT.Unknown
            && allowUnmarkedLegacyCompatibility;
    }

    // A successful parser only proves that a name or manifest claims a device class.
    // Unmarked or conflicting images are rejected; an explicit local-file operation
    // may confirm the extra risk of changing MCU hardware classes.
    private enum ManualFirmwareHardwareVariantPolicy
    {
        /// <summary>
        /// Firmware variant is unknown or conflicting; the flash is refused outright.
        /// </summary>
        Reject,
        /// <summary>
        /// Firmware is marked, but the connected MCU did not report its variant.
        /// </summary>
        ConfirmUnknownConnection,
        /// <summary>
        /// Both variants are known and they differ.
        /// </summary>
        ConfirmPhysicalHardwareMismatch,
        /// <summary>
        /// Both variants are known and they are equal.
        /// </summary>
        Allow
    }

    /// <summary>
    /// The firmware variant is checked first, so an unmarked image is rejected even when the
    /// connection is unknown.
    /// </summary>
    private static ManualFirmwareHardwareVariantPolicy EvaluateManualFirmwareHardwareVariantPolicy(
        MCU_HARDWARE_VARIANT connectedVariant,
        MCU_HARDWARE_VARIANT firmwareVariant)
    {
        if (firmwareVariant == MCU_HARDWARE_VARIANT.Unknown)
            return ManualFirmwareHardwareVariantPolicy.Reject;
        if (connectedVariant == MCU_HARDWARE_VARIANT.Unknown)
            return ManualFirmwareHardwareVariantPolicy.ConfirmUnknownConnection;
        return connectedVariant == firmwareVariant
            ? ManualFirmwareHardwareVariantPolicy.Allow
            : ManualFirmwareHardwareVariantPolicy.ConfirmPhysicalHardwareMismatch;
    }

    private void ShowFirmwareHardwareVariantError(string detail, string dialogTitle)
    {
        // The same message goes both to the status bar and to an error box.
        SetStatus(detail);
        AppMessageBox.Show(this, detail, dialogTitle, MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }

    /// <summary>
    /// Gate used before automatic flashing. On refusal it picks one of three messages: one for an
    /// unknown MCU, a dedicated one for 24Y firmware offered to a 32Y board, and a generic mismatch
    /// message that names both models.
    /// </summary>
    private bool EnsureAutomaticFirmwareHardwareVariantAllowed(
        string declaredVariant, string artifactLocation, string dialogTitle)
    {
        var firmwareVariant = DetectFirmwareHardwareVariant(declaredVariant, artifactLocation);
        // A missing serial manager counts as an unknown connected variant, which blocks automatic
        // flashing.
        var connectedVariant = serial?.McuHardwareVariant ?? MCU_HARDWARE_VARIANT.Unknown;
        // The unmarked check uses the raw inputs, not the merged result. A conflicting declaration
        // and filename therefore does not count as unmarked.
        var unmarkedLegacyCandidate = IsFirmwareHardwareVariantUnmarked(declaredVariant, artifactLocation);
        if (IsAutomaticFirmwareHardwareVariantAllowed(
                connectedVariant, firmwareVariant, unmarkedLegacyCandidate))
            return true;

        var detail = connectedVariant == MCU_HARDWARE_VARIANT.Unknown
            ? LocalText("无法确认当前MCU硬件型号，已禁止自动刷写。请使用文件名明确标记24Y或32Y的本地固件手动升级。",
                "The current MCU hardware model is unknown, so automatic flashing is blocked. Use a local firmware file explicitly marked 24Y or 32Y.")
            : connectedVariant == MCU_HARDWARE_VARIANT.Dalbezo32Y
            && firmwareVariant == MCU_HARDWARE_VARIANT.Legacy24Y
            ? LocalText(Model32YModel24YFirmwareBlockMessageZh, Model32YModel24YFirmwareBlockMessageEn)
            : LocalText($"MCU硬件型号为{SerialPortManager.GetHardwareModelName(connectedVariant)}，固件硬件型号为{SerialPortManager.GetHardwareModelName(firmwareVariant)}，已拒绝自动刷写。",
                $"MCU hardware is {SerialPortManager.GetHardwareModelName(connectedVariant)}, but the firmware is {SerialPortManager.GetHardwareModelName(firmwareVariant)}; automatic flashing was blocked.");
        ShowFirmwareHardwareVariantError(detail, dialogTitle);
        return false;
    }

    /// <summary>
    /// Gate used for manual local-file flashing. Reject always blocks. When confirmHardwareRisk is
    /// false, both confirmation policies pass without a prompt.
    /// </summary>
    private bool EnsureManualFirmwareHardwareVariantAllowed(
        string declaredVariant, string artifactLocation, string dialogTitle,
        bool confirmHardwareRisk)
    {
        var firmwareVariant = DetectFirmwareHardwareVariant(declaredVariant, artifactLocation);
        var connectedVariant = serial?.McuHardwareVariant ?? MCU_HARDWARE_VARIANT.Unknown;
        var policy = EvaluateManualFirmwareHardwareVariantPolicy(connectedVariant, firmwareVariant);
        if (policy == ManualFirmwareHardwareVariantPolicy.Reject)
        {
            var detail = LocalText(
                "固件文件名或manifest未明确标记24Y/32Y，或两者标记冲突，已拒绝刷写。",
                "The firmware filename or manifest does not explicitly identify 24Y/32Y, or the declarations conflict; flashing was blocked.");
            ShowFirmwareHardwareVariantError(detail, dialogTitle);
            return false;
        }
        if (policy == ManualFirmwareHardwareVariantPolicy.Allow || !confirmHardwareRisk)
            return true;

        var connectedVariantName = SerialPortManager.GetHardwareModelName(connectedVariant);
        var fileVariantName = SerialPortManager.GetHardwareModelName(firmwareVariant);
        // The mismatch warning is for boards whose PCB has been physically verified but that still
        // run old firmware. The unknown-connection warning covers the bootloader case, where the
        // model cannot be read.
        var warning = policy == ManualFirmwareHardwareVariantPolicy.ConfirmPhysicalHardwareMismatch
            ? LocalText(
                $"警告：当前MCU报告的硬件型号为{connectedVariantName}，所选本地固件明确标记为{fileVariantName}。\r\n\r\n此跨型号升级仅用于你已经通过PCB确认实际硬件型号为{fileVariantName}、但板上仍运行旧固件的首次迁移。选错物理PCB型号可能导致MCU无法运行。\r\n\r\n是否确认实际PCB为{fileVariantName}并继续？",
                $"Warning: the MCU currently reports {connectedVariantName}, while the selected local firmware is explicitly marked {fileVariantName}.\r\n\r\nThis cross-model update is only for first-time migration after physically confirming that the PCB is {fileVariantName} but is still running old firmware. Choosing the wrong physical PCB model may make the MCU unusable.\r\n\r\nHave you confirmed the physical PCB is {fileVariantName}, + do you want to continue?")
            : LocalText(
                $"警告：当前处于Bootloader或无法读取MCU硬件型号。所选文件明确标记为{fileVariantName}。选错物理PCB型号可能导致MCU无法运行。\r\n\r\n请先确认实际PCB硬件型号为{fileVariantName}。确认继续吗？",
                $"Warning: the MCU is in bootloader mode or its hardware model cannot be read. The selected file is explicitly marked {fileVariantName}. Choosing the wrong physical PCB model may make the MCU unusable.\r\n\r\nFirst confirm that the physical PCB is {fileVariantName}. Continue?");
        // No is the default button, so pressing Enter cancels the flash. Only an explicit Yes
        // returns true.
        return AppMessageBox.Show(this, warning,
            policy == ManualFirmwareHardwareVariantPolicy.ConfirmPhysicalHardwareMismatch
                ? LocalText("确认实体PCB硬件版本", "Confirm Physical PCB Variant")
                : dialogTitle,
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    /// <summary>
    /// Starts the bootloader-only update check only while the port is open and connected in
    /// bootloader mode and the application image is reported as explicitly invalid. A null or true
    /// validity does not start it.
    /// </summary>
    private void QueueBootloaderOnlyFirmwareUpdateCheck()
    {
        // The compare-exchange sets the running flag from 0 to 1, and the check starts only if the
        // flag was 0, so overlapping calls do not start a second check.
        if (serial?.IsPortOpen != true || !serial.IsConnected || !serial.IsBootloaderMode
            || serial.BootloaderApplicationValid != false
            || Interlocked.CompareExchange(ref _bootloaderOnlyUpdateCheckRunning, 1, 0) != 0)
            return;
        // The returned task is discarded on purpose, so the caller does not wait for the check to
        // finish.
        _ = RunBootloaderOnlyFirmwareUpdateCheckAsync();
    }
}
