/*
 * Keeps the pixel-to-pulse calibration ratio, edits the controller's data dictionary (display
 * names for inputs, outputs, motors, UART ports, program slots, variables and error codes),
 * formats test-precision result payloads and builds default motion settings. The ratio lives in
 * `pixelPulseRatio`: it can be read from the two ratio text boxes, applied from a machine
 * template, shown back in those boxes and saved to the database together with the ROI and affine
 * settings. Display names live in `displayNames`, are shown in `treeDisplayNames` and are edited
 * one node at a time through `txtSelectedDisplayName`. When a node is selected, BeforeSelect first
 * commits the old node's text and AfterSelect then loads the new node. The flags
 * `_rebuildingDisplayNameTree` and `_displayNameSelectionLoading` stop that commit from running
 * while the tree is rebuilt or a node is loaded. Saving applies the names and, if the serial link
 * is connected, writes them to the MCU.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text.Json;
using OpenCvSharp;

namespace SyneRex;

/// <summary>
/// Main form for SyneRex.
/// </summary>
public partial class MainForm : Form
{
    #region Pixel Pulse Ratio

    /// <summary>
    /// Builds a new ratio snapshot and never changes the model. Both text boxes must parse to
    /// positive numbers, or neither is used and the current model values are kept. For example,
    /// "10" and "-2" leave both the pixel and the pulse base unchanged. The default
    /// `double.TryParse` overload uses the current culture's number format.
    /// </summary>
    private PixelPulseRatioConfig CapturePixelPulseRatioConfiguration()
    {
        var pixels = pixelPulseRatio.PixelBase;
        var pulses = pixelPulseRatio.PulseBase;
        if (txtRatioPixels is not null &&
            txtRatioPulses is not null &&
            double.TryParse(txtRatioPixels.Text.Trim(), out var parsedPixels) &&
            double.TryParse(txtRatioPulses.Text.Trim(), out var parsedPulses) &&
            parsedPixels > 0 &&
            parsedPulses > 0)
        {
            pixels = parsedPixels;
            pulses = parsedPulses;
        }

        return new PixelPulseRatioConfig
        {
            PixelBase = pixels,
            PulseBase = pulses
        };
    }

    /// <summary>
    /// Stores a new copy, so the caller's object is not shared with the model. Zero or negative
    /// bases throw `InvalidDataException` before any state changes, and the model and the text
    /// boxes are left as they were.
    /// </summary>
    private void ApplyPixelPulseRatioConfiguration(PixelPulseRatioConfig configuration)
    {
        if (configuration.PixelBase <= 0 || configuration.PulseBase <= 0)
        {
            throw new InvalidDataException("整机模板中的像素脉冲比例无效。");
        }

        pixelPulseRatio = new PixelPulseRatioConfig
        {
            PixelBase = configuration.PixelBase,
            PulseBase = configuration.PulseBase
        };
        UpdateRatioUiFromModel();
    }

    /// <summary>
    /// Returns at once while a workspace save is running, so nothing is written during that save.
    /// The ratio and affine data are captured into their fields before they are saved, so the
    /// fields match what was stored. The ROI is captured and saved without being kept in a field.
    /// </summary>
    private void SaveHostMachineConfigurationToDatabase()
    {
        if (_workspaceSaveInProgress)
        {
            return;
        }

        pixelPulseRatio = CapturePixelPulseRatioConfiguration();
        SavePixelPulseRatio();

        var roi = CaptureRoiConfiguration();
        SaveMachineConfiguration(RoiDatabaseSection, roi);

        affineData = CaptureAffineConfiguration();
        SaveMachineConfiguration(AffineDatabaseSection, affineData);
    }

    /// <summary>
    /// Each control is checked for null because `InitPixelPulseRatioUi` creates the ratio controls
    /// later. The bases are written with four decimals, so a later capture re-reads the rounded
    /// text. For example, 1.23456 is shown as "1.2346" and comes back as 1.2346.
    /// </summary>
    private void UpdateRatioUiFromModel()
    {
        if (txtRatioPixels is not null)
            txtRatioPixels.Text = pixelPulseRatio.PixelBase.ToString("F4");
        if (txtRatioPulses is not null)
            txtRatioPulses.Text = pixelPulseRatio.PulseBase.ToString("F4");
        if (lblPulsePerPixelValue is not null)
            lblPulsePerPixelValue.Text = GetPulsePerPixelRatio().ToString("F6");
    }

    /// <summary>
    /// Unlike the capture path, invalid input shows a message and leaves the model untouched. Valid
    /// values are written into the existing `pixelPulseRatio` object and are not replaced by a
    /// copy. They are saved only when `saveToFile` is true, and the status line then shows pulses
    /// over pixels.
    /// </summary>
    private void ApplyPixelPulseRatioFromUi(bool saveToFile)
    {
        if (txtRatioPixels is null || txtRatioPulses is null)
            return;

        if (!double.TryParse(txtRatioPixels.Text.Trim(), out var pixels) ||
            !double.TryParse(txtRatioPulses.Text.Trim(), out var pulses) ||
            pixels <= 0 || pulses <= 0)
        {
            AppMessageBox.Show("Pixel/Pulse 基准值必须是大于0的数字");
            return;
        }

        pixelPulseRatio.PixelBase = pixels;
        pixelPulseRatio.PulseBase = pulses;
        UpdateRatioUiFromModel();

        if (saveToFile)
        {
            SavePixelPulseRatio();
            SetStatus($"Ratio saved: {pulses:F4}/{pixels:F4} pulse/px");
        }
    }

    #endregion

    #region Display Names

    /// <summary>
    /// Each handler is removed before it is added, so calling this more than once never subscribes
    /// a handler twice. The tree is filled last, once its selection handlers are attached.
    /// </summary>
    private void InitDisplayNameUi()
    {
        btnReloadDisplayNames.Click -= btnReloadDisplayNames_Click;
        btnReloadDisplayNames.Click += btnReloadDisplayNames_Click;

        btnSaveDisplayNames.Click -= btnSaveDisplayNames_Click;
        btnSaveDisplayNames.Click += btnSaveDisplayNames_Click;
        InitializeErrorCodeButtons();

        treeDisplayNames.BeforeSelect -= treeDisplayNames_BeforeSelect;
        treeDisplayNames.BeforeSelect += treeDisplayNames_BeforeSelect;
        treeDisplayNames.AfterSelect -= treeDisplayNames_AfterSelect;
        treeDisplayNames.AfterSelect += treeDisplayNames_AfterSelect;

        PopulateDisplayNameTree();
    }

    private void btnReloadDisplayNames_Click(object? sender, EventArgs e)
    {
        LoadDisplayNameTemplate();
    }

    /// <summary>
    /// Needs a connected serial link. Only after the dictionary has been read and applied is a
    /// cloned copy of `displayNames` recorded as the MCU backup, with no mirror write, so later
    /// edits do not change that backup.
    /// </summary>
    private void ReadDisplayNamesFromMcu()
    {
        if (serial == null || !serial.IsConnected)
        {
            AppMessageBox.Show(this, LocalText("请先连接 MCU", "Connect to MCU first"));
            return;
        }

        if (!TryReadAndApplyDataDictionaryMetadata(out var error))
        {
            AppMessageBox.Show(this, error, LocalText("读取数据字典失败", "Dictionary read failed"));
            return;
        }

        RecordMcuBackup("DisplayNames", CloneDisplayNameConfig(displayNames), writeMirror: false);
        SetStatus(LocalText("数据字典已从 MCU 读取", "Dictionary read from MCU"));
    }

    private void btnSaveDisplayNames_Click(object? sender, EventArgs e)
    {
        SaveDisplayNamesFromTree();
    }

    /// <summary>
    /// Sets the rebuild flag so that selection events raised while nodes are cleared and reselected
    /// do not commit stale text into the model. The `finally` block clears the flag even if the
    /// rebuild throws.
    /// </summary>
    private void PopulateDisplayNameTree()
    {
        _rebuildingDisplayNameTree = true;
        try
        {
            PopulateDisplayNameTreeCore();
        }
        finally
        {
            _rebuildingDisplayNameTree = false;
        }
    }

    /// <summary>
    /// Remembers the selected node's tag before clearing the tree, so the same category and key can
    /// be selected again after the rebuild.
    /// </summary>
    private void PopulateDisplayNameTreeCore()
    {
        if (treeDisplayNames == null)
            return;

        var selectedTag = treeDisplayNames.SelectedNode?.Tag as DisplayNameRowTag;

        treeDisplayNames.BeginUpdate();
        treeDisplayNames.Nodes.Clear();
        AddDisplayNameTreeGroup(T("DisplayNames.XInputs"), "X", displayNames.X, displayNames.XEn, DisplayXNameCount);
        // The output group always has 32 entries. The UART group is numbered from 1, and every
        // other group is numbered from 0.
        AddDisplayNameTreeGroup(T("DisplayNames.YOutputs"), "Y", displayNames.Y, displayNames.YEn, 32);
        AddDisplayNameTreeGroup(T("DisplayNames.Motors"), "M", displayNames.M, displayNames.MEn, DisplayMotorNameCount);
        AddDisplayNameTreeGroup(T("DisplayNames.UartPorts"), "UART", displayNames.UART, displayNames.UARTEn, DisplayUartPortCount, firstIndex: 1);
        AddDisplayNameTreeGroup(T("DisplayNames.Programs"), "Program", displayNames.Programs, displayNames.ProgramsEn, ProgramSlotCount);
        AddDisplayNameTreeGroup(T("DisplayNames.Variables"), "Variable", displayNames.Variables, displayNames.VariablesEn, ProgramVariableCount);
        AddErrorCodeTreeGroup();
        treeDisplayNames.CollapseAll();

        treeDisplayNames.EndUpdate();

        // If the old node is not found, the first top-level group is selected instead. That group
        // node has no tag, so AfterSelect shows the "select an ID" placeholder. An empty tree
        // raises no AfterSelect, so the placeholder is loaded directly.
        if (selectedTag is not null && TrySelectDisplayNameNode(selectedTag))
            return;

        if (treeDisplayNames.Nodes.Count > 0)
            treeDisplayNames.SelectedNode = treeDisplayNames.Nodes[0];
        else
            LoadSelectedDisplayNameNode();
    }

    /// <summary>
    /// Adds one child node for each of the `count` slots, with keys starting at `firstIndex`. For
    /// example, prefix "UART", firstIndex 1 and count 3 give the keys UART1, UART2 and UART3. Each
    /// node's `Name` and `Tag` carry the raw key, while its text uses the localized visible key.
    /// </summary>
    private void AddDisplayNameTreeGroup(
        string groupText,
        string keyPrefix,
        Dictionary<string, string> chineseNames,
        Dictionary<string, string> englishNames,
        int count,
        int firstIndex = 0)
    {
        if (treeDisplayNames is null)
            return;

        TreeNode group = new TreeNode(groupText);

        for (var visibleIndex = 0; visibleIndex < count; visibleIndex++)
        {
            var index = firstIndex + visibleIndex;
            var key = $"{keyPrefix}{index}";
            var visibleKey = GetDisplayVisibleKey(keyPrefix, index);
            var name = GetLocalizedConfiguredDisplayName(chineseNames, englishNames, key);
            // The motion-mode variable always shows a fixed description instead of a user name. A
            // program slot that still has its default name is shown blank.
            if (string.Equals(keyPrefix, "Variable", StringComparison.Ordinal) && index == ProgramMotionModeVariableIndex)
                name = T("ProgramVariable.MotionMode.Description");
            if (string.Equals(keyPrefix, "Program", StringComparison.Ordinal) && IsDefaultProgramSlotDisplayName(index, name))
                name = string.Empty;

            TreeNode node = new TreeNode(ComposeDisplayText(visibleKey, name))
            {
                Name = key,
                Tag = new DisplayNameRowTag(keyPrefix, key)
            };

            group.Nodes.Add(node);
        }

        treeDisplayNames.Nodes.Add(group);
    }

    /// <summary>
    /// Groups error codes under one parent node. Entries are sorted by numeric code, keys that
    /// cannot be parsed sort last and are then skipped. Codes 128 to 255 go under the user group
    /// and every other parsed code goes under the system group.
    /// </summary>
    private void AddErrorCodeTreeGroup()
    {
        var systemGroup = new TreeNode(LocalText("系统定义", "System Codes"));
        var userGroup = new TreeNode(LocalText("用户定义", "User Codes"));
        var codes = displayNames.ErrorCodes
            .OrderBy(item => TryParseErrorCodeText(item.Key, out var parsedCode) ? parsedCode : ushort.MaxValue);

        foreach (var item in codes)
        {
            if (!TryParseErrorCodeText(item.Key, out var parsedCode))
                continue;

            var node = new TreeNode(ComposeDisplayText(item.Key, GetLocalizedErrorText(item.Key, item.Value)))
            {
                Name = item.Key,
                Tag = new DisplayNameRowTag("ErrorCode", item.Key)
            };
            (parsedCode is >= 128 and <= 255 ? userGroup : systemGroup).Nodes.Add(node);
        }

        var group = new TreeNode(T("DisplayNames.ErrorCodes"));
        group.Nodes.Add(systemGroup);
        group.Nodes.Add(userGroup);
        treeDisplayNames.Nodes.Add(group);
    }

    /// <summary>
    /// Commits the text being edited first, because the selection has not changed and no
    /// BeforeSelect has stored it. Then the names are applied. Without a connection the edits stay
    /// only in the editor and a status explains this. Otherwise the dictionary is written to the
    /// MCU, and any failure is shown both in the status line and in a message box.
    /// </summary>
    private void SaveDisplayNamesFromTree()
    {
        CommitSelectedDisplayName();
        ApplyDisplayNames();

        if (serial == null || !serial.IsConnected)
        {
            SetEditorSaveStatus("字典修改仅保留在编辑区；退出编辑模式时可选择保存数据库草稿");
            return;
        }

        if (!TryWriteDataDictionaryMetadata(out var error))
        {
            SetStatus("Data save failed: " + error);
            AppMessageBox.Show(this, error, "字典下发失败");
            return;
        }
        SetStatus("MCU data saved");
    }

    /// <summary>
    /// Runs before the selection moves, so the text typed for the old node is stored before
    /// AfterSelect replaces the text box contents.
    /// </summary>
    private void treeDisplayNames_BeforeSelect(object? sender, TreeViewCancelEventArgs e)
    {
        CommitSelectedDisplayName();
    }

    /// <summary>
    /// The error-code buttons are refreshed after each load, so they match the newly selected node.
    /// </summary>
    private void treeDisplayNames_AfterSelect(object? sender, TreeViewEventArgs e)
    {
        LoadSelectedDisplayNameNode();
        InitializeErrorCodeButtons();
    }

    /// <summary>
    /// Nothing is committed during a rebuild or a node load, or when the selected node is a group
    /// node without a tag. Nothing is committed either when configuration data cannot be edited.
    /// </summary>
    private void CommitSelectedDisplayName()
    {
        if (_rebuildingDisplayNameTree
            || _displayNameSelectionLoading
            || treeDisplayNames?.SelectedNode?.Tag is not DisplayNameRowTag tag)
        {
            return;
        }

        if (!CanEditConfigurationData())
            return;

        // The motion-mode variable is never stored; its node text is only refreshed from the fixed
        // description.
        if (IsMotionModeDisplayNameTag(tag))
        {
            treeDisplayNames!.SelectedNode.Text = GetProgramVariableDisplayText(ProgramMotionModeVariableIndex);
            return;
        }

        // Stores the trimmed text, which can be empty, and then rebuilds the node text from the
        // stored value, so the tree shows what the model now holds.
        var name = txtSelectedDisplayName.Text.Trim();

        SetDisplayNameByTag(tag, name);

        var updatedName = GetDisplayNameByTag(tag);
        treeDisplayNames!.SelectedNode.Text = ComposeDisplayText(GetDisplayVisibleKey(tag), updatedName);
    }

    /// <summary>
    /// The loading flag stays set while the text box is filled, so any commit raised during the
    /// load is ignored. The flag is cleared in `finally`.
    /// </summary>
    private void LoadSelectedDisplayNameNode()
    {
        _displayNameSelectionLoading = true;
        try
        {
            if (treeDisplayNames?.SelectedNode?.Tag is not DisplayNameRowTag tag)
            {
                lblSelectedDisplayKey.Text = T("DisplayNames.SelectId");
                txtSelectedDisplayName.Text = string.Empty;
                txtSelectedDisplayName.Enabled = false;
                return;
            }

            lblSelectedDisplayKey.Text = GetDisplayVisibleKey(tag) + " — " + LocalText("当前界面语言", "Current UI language");
            txtSelectedDisplayName.Text = GetDisplayNameByTag(tag);
            // Editing is allowed only when configuration data may be changed and the node is not
            // the fixed motion-mode variable.
            txtSelectedDisplayName.Enabled = CanEditConfigurationData() && !IsMotionModeDisplayNameTag(tag);
        }
        finally
        {
            _displayNameSelectionLoading = false;
        }
    }

    /// <summary>
    /// Looks for the first node whose tag has the same category and key. Because the tree was just
    /// collapsed, each ancestor is expanded so the found node is visible. Selecting the node raises
    /// the normal selection events.
    /// </summary>
    private bool TrySelectDisplayNameNode(DisplayNameRowTag tag)
    {
        foreach (TreeNode node in EnumerateTreeNodes(treeDisplayNames.Nodes))
        {
            if (node.Tag is DisplayNameRowTag nodeTag &&
                nodeTag.Category == tag.Category &&
                nodeTag.Key == tag.Key)
            {
                for (var parent = node.Parent; parent is not null; parent = parent.Parent)
                    parent.Expand();

                treeDisplayNames.SelectedNode = node;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reads the name in the current UI language. For a program key such as "Program3", the slot
    /// index 3 is parsed from the key, and a default slot name is returned as an empty string. If
    /// the index cannot be parsed, the switch below returns the stored name as it is. Unknown
    /// categories give an empty string.
    /// </summary>
    private string GetDisplayNameByTag(DisplayNameRowTag tag)
    {
        if (IsMotionModeDisplayNameTag(tag))
            return T("ProgramVariable.MotionMode.Description");

        if (string.Equals(tag.Category, "Program", StringComparison.Ordinal) &&
            tag.Key.StartsWith("Program", StringComparison.Ordinal) &&
            int.TryParse(
                tag.Key["Program".Length..],
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var programIndex))
        {
            var text = GetLocalizedConfiguredDisplayName(displayNames.Programs, displayNames.ProgramsEn, tag.Key);
            return IsDefaultProgramSlotDisplayName(programIndex, text) ? string.Empty : text;
        }

        return tag.Category switch
        {
            "X" => GetLocalizedConfiguredDisplayName(displayNames.X, displayNames.XEn, tag.Key),
            "Y" => GetLocalizedConfiguredDisplayName(displayNames.Y, displayNames.YEn, tag.Key),
            "M" => GetLocalizedConfiguredDisplayName(displayNames.M, displayNames.MEn, tag.Key),
            "UART" => GetLocalizedConfiguredDisplayName(displayNames.UART, displayNames.UARTEn, tag.Key),
            "Program" => GetLocalizedConfiguredDisplayName(displayNames.Programs, displayNames.ProgramsEn, tag.Key),
            "Variable" => GetLocalizedConfiguredDisplayName(displayNames.Variables, displayNames.VariablesEn, tag.Key),
            "ErrorCode" => GetErrorTextForCurrentLanguage(tag.Key),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Writes only to the dictionary for the current UI language, so the name in the other language
    /// stays unchanged. An empty name is stored and does not remove the entry. Unknown categories
    /// and the motion-mode variable are ignored.
    /// </summary>
    private void SetDisplayNameByTag(DisplayNameRowTag tag, string name)
    {
        if (IsMotionModeDisplayNameTag(tag))
            return;

        switch (tag.Category)
        {
            case "X":
                GetCurrentDisplayNameDictionary(displayNames.X, displayNames.XEn)[tag.Key] = name;
                return;
            case "Y":
                GetCurrentDisplayNameDictionary(displayNames.Y, displayNames.YEn)[tag.Key] = name;
                return;
            case "M":
                GetCurrentDisplayNameDictionary(displayNames.M, displayNames.MEn)[tag.Key] = name;
                return;
            case "UART":
                GetCurrentDisplayNameDictionary(displayNames.UART, displayNames.UARTEn)[tag.Key] = name;
                return;
            case "Program":
                GetCurrentDisplayNameDictionary(displayNames.Programs, displayNames.ProgramsEn)[tag.Key] = name;
                return;
            case "Variable":
                GetCurrentDisplayNameDictionary(displayNames.Variables, displayNames.VariablesEn)[tag.Key] = name;
                return;
            case "ErrorCode":
                SetErrorTextForCurrentLanguage(tag.Key, name);
                return;
        }
    }

    /// <summary>
    /// A missing entry returns the raw key and does not create an entry; only the setter adds new
    /// error codes.
    /// </summary>
    private string GetErrorTextForCurrentLanguage(string key)
    {
        if (!displayNames.ErrorCodes.TryGetValue(key, out var text))
            return key;

        return GetLocalizedErrorText(key, text);
    }

    /// <summary>
    /// Fallback order: the current language's text, then the English text, then the Chinese text,
    /// then a generated label. Blank or whitespace text counts as missing. A hexadecimal key is
    /// upper-cased whole, so "0x1a" becomes "Error 0X1A".
    /// </summary>
    private string GetLocalizedErrorText(string key, LocalizedErrorText text)
    {
        var currentValue = _uiLanguage == UiLanguage.English ? text.En : text.Zh;
        if (!string.IsNullOrWhiteSpace(currentValue))
            return currentValue;

        if (!string.IsNullOrWhiteSpace(text.En))
            return text.En;
        if (!string.IsNullOrWhiteSpace(text.Zh))
            return text.Zh;

        return key.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? "Error " + key.ToUpperInvariant()
            : "Error " + key;
    }

    /// <summary>
    /// Builds the key from the numeric code. A code without an entry gives "Error " plus that key,
    /// without upper-casing it.
    /// </summary>
    private string GetLocalizedErrorText(ushort code)
    {
        var key = FormatErrorCodeKey(code);
        if (!displayNames.ErrorCodes.TryGetValue(key, out var text))
            return "Error " + key;

        return GetLocalizedErrorText(key, text);
    }

    /// <summary>
    /// Creates an empty entry when the key is new, then sets only the field for the current UI
    /// language on the object the dictionary holds.
    /// </summary>
    private void SetErrorTextForCurrentLanguage(string key, string value)
    {
        if (!displayNames.ErrorCodes.TryGetValue(key, out var text))
        {
            text = new LocalizedErrorText();
            displayNames.ErrorCodes[key] = text;
        }

        if (_uiLanguage == UiLanguage.English)
            text.En = value;
        else
            text.Zh = value;
    }

    /// <summary>
    /// The category must match exactly, but the key is compared without regard to case.
    /// </summary>
    private static bool IsMotionModeDisplayNameTag(DisplayNameRowTag tag)
    {
        return string.Equals(tag.Category, "Variable", StringComparison.Ordinal) &&
            string.Equals(tag.Key, $"Variable{ProgramMotionModeVariableIndex}", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Program slots show either the instruction-test label or the localized program format with
    /// the index. Variables use the localized variable format. Every other prefix is shown as
    /// prefix plus index, for example "M2".
    /// </summary>
    private string GetDisplayVisibleKey(string keyPrefix, int index)
    {
        if (string.Equals(keyPrefix, "Program", StringComparison.Ordinal))
        {
            return IsProgramTestSlot(index)
                ? T("Program.InstructionTest")
                : string.Format(CultureInfo.InvariantCulture, T("DisplayNames.ProgramFormat"), index);
        }

        if (string.Equals(keyPrefix, "Variable", StringComparison.Ordinal))
            return string.Format(CultureInfo.InvariantCulture, T("DisplayNames.VariableFormat"), index);

        return $"{keyPrefix}{index}";
    }

    /// <summary>
    /// Works the same way for an existing tag by removing the prefix from the key. A program key
    /// whose index cannot be parsed is still formatted, using the text left after removing the
    /// prefix. Error codes and all other categories show the raw key.
    /// </summary>
    private string GetDisplayVisibleKey(DisplayNameRowTag tag)
    {
        if (string.Equals(tag.Category, "Program", StringComparison.Ordinal))
        {
            var index = tag.Key.StartsWith("Program", StringComparison.Ordinal)
                ? tag.Key["Program".Length..]
                : tag.Key;
            return int.TryParse(
                       index,
                       NumberStyles.Integer,
                       CultureInfo.InvariantCulture,
                       out var programIndex) &&
                   IsProgramTestSlot(programIndex)
                ? T("Program.InstructionTest")
                : string.Format(CultureInfo.InvariantCulture, T("DisplayNames.ProgramFormat"), index);
        }

        if (string.Equals(tag.Category, "Variable", StringComparison.Ordinal))
        {
            var index = tag.Key.StartsWith("Variable", StringComparison.Ordinal)
                ? tag.Key["Variable".Length..]
                : tag.Key;
            return string.Format(CultureInfo.InvariantCulture, T("DisplayNames.VariableFormat"), index);
        }

        if (string.Equals(tag.Category, "ErrorCode", StringComparison.Ordinal))
            return tag.Key;

        return tag.Key;
    }

    #endregion

    #region Pixel Pulse Ratio UI

    /// <summary>
    /// Builds the ratio group box at a fixed position on the calibration tab, anchored to the top
    /// right. It assigns the text box and label fields that the ratio methods check for null.
    /// `BringToFront` keeps the box above any control it overlaps. It then fills the boxes from the
    /// current model.
    /// </summary>
    private void InitPixelPulseRatioUi()
    {
        // ---------- Pixel Pulse Ratio UI (two independent base values) ----------
        ratioGroupBox = new GroupBox
        {
            Name = "groupPixelPulseRatio",
            Text = "Pixel-Pulse Ratio",
            Size = new System.Drawing.Size(340, 165),
            Location = new System.Drawing.Point(565, 20),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };

        var lblPixels = new Label
        {
            AutoSize = true,
            Location = new System.Drawing.Point(10, 28),
            Text = "Pixel Base"
        };

        txtRatioPixels = new TextBox
        {
            Name = "txtRatioPixels",
            Location = new System.Drawing.Point(90, 25),
            Size = new System.Drawing.Size(110, 23)
        };

        var lblPulses = new Label
        {
            AutoSize = true,
            Location = new System.Drawing.Point(10, 58),
            Text = "Pulse Base"
        };

        txtRatioPulses = new TextBox
        {
            Name = "txtRatioPulses",
            Location = new System.Drawing.Point(90, 55),
            Size = new System.Drawing.Size(110, 23)
        };

        var lblPulsePerPixel = new Label
        {
            AutoSize = true,
            Location = new System.Drawing.Point(10, 90),
            Text = "Pulse/Pixel"
        };

        lblPulsePerPixelValue = new Label
        {
            AutoSize = true,
            Location = new System.Drawing.Point(90, 90),
            Text = "0"
        };

        var btnSaveRatio = new Button
        {
            Name = "btnApplyPixelPulseRatio",
            Text = "应用并保存",
            Size = new System.Drawing.Size(80, 25),
            Location = new System.Drawing.Point(120, 87)
        };
        // The button validates the input, applies it to the model and saves it. Invalid input only
        // shows the validation message.
        btnSaveRatio.Click += (_, _) => ApplyPixelPulseRatioFromUi(saveToFile: true);

        ratioGroupBox.Controls.Add(lblPixels);
        ratioGroupBox.Controls.Add(txtRatioPixels);
        ratioGroupBox.Controls.Add(lblPulses);
        ratioGroupBox.Controls.Add(txtRatioPulses);
        ratioGroupBox.Controls.Add(lblPulsePerPixel);
        ratioGroupBox.Controls.Add(lblPulsePerPixelValue);
        ratioGroupBox.Controls.Add(btnSaveRatio);

        tabpageCalib.Controls.Add(ratioGroupBox);
        ratioGroupBox.BringToFront();
        UpdateRatioUiFromModel();
    }

    #endregion

    #region Test Precision Helpers

    /// <summary>
    /// Byte 0 is the motor index. A payload of 32 bytes or more is read as cycle statistics, and
    /// its byte 1 is not read. A payload of 14 to 31 bytes is read as a homing result: byte 1 is
    /// the found flag, bytes 2–5 the limit, bytes 6–9 the pulses used and bytes 10–13 a signed
    /// error. Payloads of fewer than 14 bytes return false. All multi-byte fields are big-endian.
    /// </summary>
    private bool TryFormatTestPrecisionResult(byte[] payload, out string message)
    {
        message = string.Empty;
        if (payload is null || payload.Length < 2)
            return false;

        var motorIndex = (int)payload[0];
        // In multi-axis mode the index selects a Y-direction axis name, with "Axis" plus the index
        // when it is out of range. Otherwise the name is "M" plus the index.
        var axisName = IsMultiAxisInterpolationMode()
            ? motorIndex >= 0 && motorIndex < YDirectionAxisNames.Length
                ? YDirectionAxisNames[motorIndex]
                : $"Axis{motorIndex}"
            : $"M{motorIndex}";

        if (payload.Length >= 32)
        {
            // Statistics layout: bytes 2–3 configured cycles, 4–5 completed cycles, 6–9 test
            // pulses, then for early, compensated and exact hits a 16-bit count. The early and
            // compensated counts are each followed by a 32-bit average and a 32-bit maximum error.
            var configuredCycles = ParseUInt16Be(payload[2], payload[3]);
            var completedCycles = ParseUInt16Be(payload[4], payload[5]);
            var testRuntimePulses = ParseUInt32Be(payload[6], payload[7], payload[8], payload[9]);
            var earlyHitCount = ParseUInt16Be(payload[10], payload[11]);
            var earlyAverageError = ParseUInt32Be(payload[12], payload[13], payload[14], payload[15]);
            var earlyMaximumError = ParseUInt32Be(payload[16], payload[17], payload[18], payload[19]);
            var compensatedHitCount = ParseUInt16Be(payload[20], payload[21]);
            var compensatedAverageError = ParseUInt32Be(payload[22], payload[23], payload[24], payload[25]);
            var compensatedMaximumError = ParseUInt32Be(payload[26], payload[27], payload[28], payload[29]);
            var exactHitCount = ParseUInt16Be(payload[30], payload[31]);
            message = LocalText(
                $"轴：{axisName}\r\n次数：{completedCycles}/{configuredCycles}\r\n测试脉冲：{testRuntimePulses}\r\n\r\n提前触发：{earlyHitCount} 次，平均 {earlyAverageError}，最大 {earlyMaximumError}\r\n补偿触发：{compensatedHitCount} 次，平均 {compensatedAverageError}，最大 {compensatedMaximumError}\r\n正点触发：{exactHitCount} 次",
                $"Axis: {axisName}\r\nCycles: {completedCycles}/{configuredCycles}\r\nTest pulses: {testRuntimePulses}\r\n\r\nEarly hits: {earlyHitCount}, avg {earlyAverageError}, max {earlyMaximumError}\r\nCompensated hits: {compensatedHitCount}, avg {compensatedAverageError}, max {compensatedMaximumError}\r\nExact hits: {exactHitCount}");
            return true;
        }

        if (payload.Length >= 14)
        {
            var found = payload[1] != 0;
            var limit = ParseUInt32Be(payload[2], payload[3], payload[4], payload[5]);
            var used = ParseUInt32Be(payload[6], payload[7], payload[8], payload[9]);
            var errorPulses = ParseInt32Be(payload[10], payload[11], payload[12], payload[13]);

            // When the sensor was not found, the message reports the pulses used against the
            // limit, and the error field is not read.
            if (!found)
            {
                message = LocalText(
                    $"{axisName}回程 {used}/{limit} 脉冲未触发原点",
                    $"{axisName}: home sensor not reached after {used}/{limit} pulses");
                return true;
            }

            message = LocalText(
                $"{axisName}触发原点: {used}/{limit}, 误差 {errorPulses} 脉冲",
                $"{axisName}: home sensor reached at {used}/{limit}, error {errorPulses} pulses");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Combines two bytes with the high byte first. For example, 0x01 and 0x2C give 256 + 44 = 300.
    /// </summary>
    private static ushort ParseUInt16Be(byte highByte, byte lowByte)
    {
        return (ushort)((highByte << 8) | lowByte);
    }

    #endregion

    #region Multi-Axis/CNC UI Helpers

    /// <summary>
    /// Each array is created new on every call, so configs returned by different calls share no
    /// arrays.
    /// </summary>
    private MotionSystemConfigModel CreateDefaultMotionSystemConfig()
    {
        return new MotionSystemConfigModel
        {
            StartRateHz = DefaultMotorStartRateHz,
            EndRateHz = DefaultMotorEndRateHz,
            AccelerationStepsPerS2 = DefaultMotorAccelerationStepsPerS2,
            PauseDecelerationStepsPerS2 = DefaultPauseDecelerationStepsPerS2,
            HomeSearchRateHz = DefaultHomeSearchRateHz,
            HomeBackoffRateHz = DefaultHomeBackoffRateHz,
            HomeLatchRateHz = DefaultHomeLatchRateHz,
            ResetRateHz = 0,
            AxisHomeStageRateHz = Enumerable.Range(0, 4)
                .SelectMany(_ => new[] { DefaultHomeSearchRateHz, DefaultHomeBackoffRateHz, DefaultHomeLatchRateHz })
                .ToArray(),
            HomeResetOrder = 9,
            AxisHomeBackoffPulses = new uint[4],
            HomeInitEnabled = DefaultHomeInitEnabled,
            HomeInitX = DefaultHomeInitX,
            HomeInitY = DefaultHomeInitY,
            HomeInitZ = DefaultHomeInitZ,
            HomeInitR = DefaultHomeInitR,
            RunEndEnabled = DefaultRunEndEnabled,
            RunEndX = DefaultRunEndX,
            RunEndY = DefaultRunEndY,
            RunEndZ = DefaultRunEndZ,
            RunEndR = DefaultRunEndR,
            AxisMaxX = DefaultAxisMaxX,
            AxisMaxY = DefaultAxisMaxY,
            AxisMaxZ = DefaultAxisMaxZ,
            AxisMaxR = DefaultAxisMaxR,
            VisionEnabled = DefaultVisionEnabled,
            ArcAccelerationStepsPerS2 = DefaultArcAccelerationStepsPerS2,
            ArcMaxRateHz = DefaultArcMaxRateHz,
            AxisMaxRateX = DefaultAxisMaxRateX,
            AxisMaxRateY = DefaultAxisMaxRateY,
            AxisMaxRateZ = DefaultAxisMaxRateZ,
            AxisMaxRateR = DefaultAxisMaxRateR,
            CncInterpolationEnabled = DefaultCncInterpolationEnabled,
            RAxisEnabled = DefaultRAxisEnabled,
            RAxisLimitEnabled = DefaultRAxisLimitEnabled,
            AutoMultiAxisResetAfterSystemReset = DefaultAutoMultiAxisResetAfterSystemReset,
            ProtocolPort = DefaultProtocolPort,
            TracePort = DefaultTracePort,
            PulseEquivalentNm = DefaultPulseEquivalentNm,
            RAnglePulseEquivalentX1000 = DefaultRAnglePulseEquivalentX1000,
            Motor0DefaultRateHz = MotorDefaultRateHz,
            Motor1DefaultRateHz = MotorDefaultRateHz,
            Motor2DefaultRateHz = MotorDefaultRateHz,
            Motor3DefaultRateHz = MotorDefaultRateHz,
            Motor4DefaultRateHz = MotorDefaultRateHz,
            Motor5DefaultRateHz = MotorDefaultRateHz,
            Motor6DefaultRateHz = MotorDefaultRateHz,
            Motor7DefaultRateHz = MotorDefaultRateHz,
            MultiAxisAuxMotorDefaultRateHz = [0, 0, 0, 0, MotorDefaultRateHz, MotorDefaultRateHz, MotorDefaultRateHz, MotorDefaultRateHz],
            MotorHomeEnabled = new bool[8],
            MotorHomeRateHz = new uint[8],
            MotorHomeMaxTravel = new uint[8],
            MotorPostResetPosition = new uint[8],
            MultiAxisAuxMotorHomeEnabled = new bool[8],
            MultiAxisAuxMotorHomeRateHz = new uint[8],
            MultiAxisAuxMotorHomeMaxTravel = new uint[8],
            MultiAxisAuxMotorPostResetPosition = new uint[8],
            PhysicalRunResumeEnabled = false,
            PhysicalRunResumeInput = uint.MaxValue,
            PhysicalPauseEnabled = false,
            PhysicalPauseInput = uint.MaxValue,
            PhysicalEmergencyResetEnabled = false,
            PhysicalEmergencyResetInput = uint.MaxValue,
            PhysicalButtonInputs = NormalizePhysicalButtonInputs(null),
            PhysicalButtonTypes = NormalizePhysicalButtonTypes(null)
        };
    }

    /// <summary>
    /// Maps motor indexes 0 to 7 onto their rate properties. Any other index returns 0.
    /// </summary>
    private static uint GetMotorDefaultRateHz(MotionSystemConfigModel config, int motorIndex)
    {
        return motorIndex switch
        {
            0 => config.Motor0DefaultRateHz,
            1 => config.Motor1DefaultRateHz,
            2 => config.Motor2DefaultRateHz,
            3 => config.Motor3DefaultRateHz,
            4 => config.Motor4DefaultRateHz,
            5 => config.Motor5DefaultRateHz,
            6 => config.Motor6DefaultRateHz,
            7 => config.Motor7DefaultRateHz,
            _ => 0
        };
    }

    /// <summary>
    /// Takes the model by `ref`, so the write reaches the caller's variable even if the model is a
    /// value type. An index outside 0 to 7 changes nothing.
    /// </summary>
    private static void SetMotorDefaultRateHz(ref MotionSystemConfigModel config, int motorIndex, uint rateHz)
    {
        switch (motorIndex)
        {
            case 0:
                config.Motor0DefaultRateHz = rateHz;
                break;
            case 1:
                config.Motor1DefaultRateHz = rateHz;
                break;
            case 2:
                config.Motor2DefaultRateHz = rateHz;
                break;
            case 3:
                config.Motor3DefaultRateHz = rateHz;
                break;
            case 4:
                config.Motor4DefaultRateHz = rateHz;
                break;
            case 5:
                config.Motor5DefaultRateHz = rateHz;
                break;
            case 6:
                config.Motor6DefaultRateHz = rateHz;
                break;
            case 7:
                config.Motor7DefaultRateHz = rateHz;
                break;
        }
    }

    #endregion
}
