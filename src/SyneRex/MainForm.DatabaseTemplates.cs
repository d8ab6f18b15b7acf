using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SyneRex;

// The controller window's part of the central database: per-machine configuration sections, the
// section templates (point matrix, data dictionary, motion parameter sections), the drafts that
// wait for a loaded workspace, and the blank-workspace rule for display names.
public partial class MainForm
{
    /// <summary>The configuration last put into the System Configuration tab (UpdateMotionSystemUi).</summary>
    private MotionSystemConfigModel? _shownMotionSystemConfig;

    /// <summary>
    /// Stores a section for this machine; without a machine id it is kept globally, and
    /// TryLoadMachineConfiguration moves it to the machine once the id is known.
    /// </summary>
    private void SaveMachineConfiguration<T>(string section, T value)
    {
        if (TryGetConfigurationOwnerId(out Guid ownerId))
            HostCentralDatabase.Shared.SaveOwnedConfiguration(ownerId, section, value);
        else
            HostCentralDatabase.Shared.SaveConfiguration(section, value);
    }

    private void DeleteMachineConfiguration(string section)
    {
        if (TryGetConfigurationOwnerId(out Guid ownerId))
            HostCentralDatabase.Shared.DeleteOwnedConfiguration(ownerId, section);
        else
            HostCentralDatabase.Shared.DeleteConfiguration(section);
    }

    /// <summary>
    /// Removes every display name that equals its default (an error code keeps only the texts that
    /// differ), so what is left are the names a user set.
    /// </summary>
    private static void PrepareWorkspaceDisplayNames(JsonObject actual, JsonObject? defaults)
    {
        if (defaults is null) return;
        foreach (var (key, value) in actual.ToArray())
        {
            if (value is JsonObject names && defaults[key] is JsonObject standard)
            {
                PrepareWorkspaceDisplayNames(names, standard);
                if (names.Count == 0) actual.Remove(key);
            }
            else if (defaults.ContainsKey(key) && ProgramMirrorData.Equivalent(value, defaults[key]))
                actual.Remove(key);
        }
    }

    /// <summary>
    /// Updates the workspace buttons and, once a machine's workspace is in the editor, settles the
    /// drafts the database holds for it (restored or discarded); a later call asks again when the
    /// user put that off.
    /// </summary>
    private async void RefreshWorkspaceEditingState()
    {
        UpdateWorkspaceActionStates();
        if (_draftsLoaded || !_serverEditorReady || _templateEditorMode || _editorServerBusy || _workspaceBusy || IsDisposed) return;
        _editorServerBusy = true;
        try
        {
            Guid machine = await ResolveEditorMachineAsync();
            await LoadAndResolveDraftsAsync(_hostMachineUserDataStore, machine);
        }
        catch (Exception ex)
        {
            SetEditorSaveStatus(LocalText("数据库草稿未读取：", "Database drafts not read: ") + ex.Message);
        }
        finally
        {
            _editorServerBusy = false;
            if (!IsDisposed) UpdateWorkspaceActionStates();
        }
    }

    private void btnProgramLoadSlotFromLocalClick() => _ = ViewServerProgramAsync();

    private void SavePointMatrixTemplate() =>
        SaveConfigurationTemplate(PointMatrixTemplateSection, LocalText("点阵模板", "Point template"), BuildProgramPointFileModel());

    /// <summary>Replaces the editor's point matrix with a stored template; nothing goes to the MCU.</summary>
    private void LoadPointMatrixTemplate()
    {
        if (!TryChooseConfigurationTemplate(PointMatrixTemplateSection, LocalText("加载点阵模板", "Load point template"), out ProgramPointFileModel? model, out string name))
            return;
        ReplaceProgramPoints(model.Points);
        LoadProgramPointsIntoUi();
        SetStatus(LocalText($"已加载点阵模板“{name}”：{_programPoints.Count} 点；尚未下载到 MCU",
            $"Point template \"{name}\" loaded: {_programPoints.Count} points; not downloaded to the MCU"));
    }

    private void SaveDisplayNameTemplate()
    {
        CommitSelectedDisplayName();
        SaveConfigurationTemplate(DisplayNameTemplateSection, LocalText("数据字典模板", "Dictionary template"), displayNames);
    }

    /// <summary>Replaces the editor's data dictionary with a stored template; nothing goes to the MCU.</summary>
    private void LoadDisplayNameTemplate()
    {
        if (!TryChooseConfigurationTemplate(DisplayNameTemplateSection, LocalText("加载字典模板", "Load dictionary template"), out DisplayNameConfig? names, out string name))
            return;
        displayNames = CloneDisplayNameConfig(names);
        ApplyDisplayNames();
        SetStatus(LocalText($"已加载字典模板“{name}”；尚未下发 MCU", $"Dictionary template \"{name}\" loaded; not sent to the MCU"));
    }

    /// <summary>The parameter section on the System Configuration page's current tab, with its fields.</summary>
    private (string Section, string[] Fields, string Title) SelectedMotionSection() =>
        tabControlSystemModeSettings.SelectedTab == tabPageMultiAxisModeSettings
            ? (InterpolationMotionTemplateSection, InterpolationMotionTemplateFields, LocalText("插补参数区模板", "Interpolation section template"))
            : tabControlSystemModeSettings.SelectedTab == tabPageGeneralModeSettings
                ? (NonInterpolationMotionTemplateSection, NonInterpolationMotionTemplateFields, LocalText("非插补参数区模板", "Non-interpolation section template"))
                : (CommonMotionTemplateSection, CommonMotionTemplateFields, LocalText("通用参数区模板", "Common section template"));

    private void SaveSelectedMotionSectionTemplate()
    {
        var (section, fields, title) = SelectedMotionSection();
        if (!TryReadMotionSystemConfigInputs(out MotionSystemConfigModel config, out string error))
        {
            AppMessageBox.Show(this, error, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        JsonObject all = JsonSerializer.SerializeToNode(config, ConfigurationTemplateJsonOptions)!.AsObject();
        JsonObject part = new();
        foreach (string field in fields)
            part[field] = all[field]?.DeepClone();
        SaveConfigurationTemplate(section, title, part);
    }

    /// <summary>
    /// Puts a stored section's values into the System Configuration page, leaving the other
    /// sections and the system mode as they are (the mode changes only through the mode switch);
    /// the page shows them as changed until they are saved.
    /// </summary>
    private void LoadSelectedMotionSectionTemplate()
    {
        var (section, fields, title) = SelectedMotionSection();
        if (!TryReadMotionSystemConfigInputs(out MotionSystemConfigModel config, out string error))
        {
            AppMessageBox.Show(this, error, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (!TryChooseConfigurationTemplate(section, title, out JsonObject? part, out string name))
            return;
        JsonObject all = JsonSerializer.SerializeToNode(config, ConfigurationTemplateJsonOptions)!.AsObject();
        foreach (string field in fields)
        {
            if (field != nameof(MotionSystemConfigModel.CncInterpolationEnabled) && part.ContainsKey(field))
                all[field] = part[field]?.DeepClone();
        }
        UpdateMotionSystemUi(all.Deserialize<MotionSystemConfigModel>(ConfigurationTemplateJsonOptions), false);
        SetStatus(LocalText($"已加载{title}“{name}”；尚未下发 MCU", $"{title} \"{name}\" loaded; not sent to the MCU"));
    }

    /// <summary>Asks a name and a description and stores the value as a template of the section.</summary>
    private bool SaveConfigurationTemplate<T>(string section, string title, T value)
    {
        using ProgramTemplateSaveDialog dialog = new($"{_connectedMachineDisplayName}-{title}-{DateTime.Now:yyyyMMdd}", false,
            LocalText("保存", "Save ") + title);
        if (dialog.ShowDialog(this) != DialogResult.OK) return false;
        try
        {
            using JsonDocument document = JsonDocument.Parse(JsonSerializer.Serialize(value, ConfigurationTemplateJsonOptions));
            HostConfigurationTemplate saved = HostCentralDatabase.Shared.SaveConfigurationTemplate(section, dialog.TemplateName, dialog.Description,
                document.RootElement.Clone());
            SetStatus(LocalText($"{title}已保存到本机数据库：{saved.Name}", $"{title} saved to the local database: {saved.Name}"));
            return true;
        }
        catch (Exception ex)
        {
            SetStatus(LocalText($"保存{title}失败", $"Saving the {title} failed"));
            AppMessageBox.Show(this, ex.Message, LocalText("保存", "Save ") + title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>Lets the user pick one stored template of the section and reads its value.</summary>
    private bool TryChooseConfigurationTemplate<T>(string section, string title, [NotNullWhen(true)] out T? value, out string name) where T : class
    {
        value = null;
        name = string.Empty;
        try
        {
            IReadOnlyList<HostConfigurationTemplate> templates = HostCentralDatabase.Shared.LoadConfigurationTemplates(section);
            using ProgramTemplateSaveDialog dialog = new(templates.Select(template => new WorkspaceTemplateChoice(template.TemplateId, template.Name,
                section, template.CreatedAtUtc, template.Description, section)).ToList(), title);
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.SelectedChoice is not { } choice) return false;
            HostConfigurationTemplate chosen = templates.First(template => template.TemplateId == choice.Id);
            value = JsonSerializer.Deserialize<T>(chosen.Data.GetRawText(), ConfigurationTemplateJsonOptions)
                ?? throw new InvalidDataException(LocalText("模板内容无效。", "The template's content is invalid."));
            name = chosen.Name;
            return true;
        }
        catch (Exception ex)
        {
            value = null;
            SetStatus(title + ": " + ex.Message);
            AppMessageBox.Show(this, ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }
}
