/*
 * Loads, copies and stores the main form's display names, UI settings and a table of bilingual UI
 * text entries, keeping the settings and the text table as configuration sections in the shared
 * host central database. LoadUiTextResources builds the text table in a fixed order: built-in
 * entries first, then stored entries overriding them by key, then migration, control defaults,
 * button text, translation repair, and finally a save. LoadUiSettings picks the language and the
 * follow-execution flag, applies the language and saves at once. Display names are reset to
 * defaults on load rather than read from storage.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows.Forms;
using Dalbezo.Data;
using Microsoft.Data.Sqlite;
using Npgsql;
using OpenCvSharp;

namespace SyneRex;

public partial class MainForm : Form
{
    /// <summary>
    /// Deep-copies a display name config so that edits to the copy leave the source untouched.
    /// Every map is rebuilt with case-insensitive keys, so a source map holding keys that differ
    /// only in case, such as "X1" and "x1", makes the copy constructor throw.
    /// </summary>
    private static DisplayNameConfig CloneDisplayNameConfig(DisplayNameConfig source)
    {
        // Null base maps become empty, while null En maps stay null, so a missing English map
        // remains distinguishable from an empty one.
        var clone = new DisplayNameConfig
        {
            X = new Dictionary<string, string>(source.X ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
            Y = new Dictionary<string, string>(source.Y ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
            M = new Dictionary<string, string>(source.M ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
            UART = new Dictionary<string, string>(source.UART ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
            Programs = new Dictionary<string, string>(source.Programs ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
            Variables = new Dictionary<string, string>(source.Variables ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase),
            XEn = source.XEn == null ? null : new Dictionary<string, string>(source.XEn, StringComparer.OrdinalIgnoreCase),
            YEn = source.YEn == null ? null : new Dictionary<string, string>(source.YEn, StringComparer.OrdinalIgnoreCase),
            MEn = source.MEn == null ? null : new Dictionary<string, string>(source.MEn, StringComparer.OrdinalIgnoreCase),
            UARTEn = source.UARTEn == null ? null : new Dictionary<string, string>(source.UARTEn, StringComparer.OrdinalIgnoreCase),
            ProgramsEn = source.ProgramsEn == null ? null : new Dictionary<string, string>(source.ProgramsEn, StringComparer.OrdinalIgnoreCase),
            VariablesEn = source.VariablesEn == null ? null : new Dictionary<string, string>(source.VariablesEn, StringComparer.OrdinalIgnoreCase)
        };
        // Each error text is copied through its own Clone, and a null value becomes a new empty
        // LocalizedErrorText.
        clone.ErrorCodes = (source.ErrorCodes ?? new Dictionary<string, LocalizedErrorText>())
            .ToDictionary(item => item.Key, item => item.Value?.Clone() ?? new LocalizedErrorText(), StringComparer.OrdinalIgnoreCase);
        // Runs the same default filling as SaveDisplayNames on the copy before returning it.
        EnsureDisplayNameDefaults(clone);
        return clone;
    }

    private void LoadDisplayNames()
    {
        displayNames = DisplayNameConfig.CreateDefault();
    }

    /// <summary>
    /// Localizes a built-in group only while its stored name still matches one of the known default
    /// names. For example, Id "vision" with Name "Vision" gives LocalText("视觉", "Vision"), but Name
    /// "Camera" is returned unchanged.
    /// </summary>
    private string GetOperationGroupDisplayName(OperationGroupDefinition group)
    {
        return group.Id switch
        {
            "motion" when group.Name is "运动" or "运动和轨迹" or "Motion" or "Motion & Trajectory" => LocalText("运动", "Motion"),
            "vision" when group.Name is "视觉" or "Vision" => LocalText("视觉", "Vision"),
            "homing" when group.Name is "回零与初始化" or "Homing & Initialization" => LocalText("回零与初始化", "Homing & Initialization"),
            "speed" when group.Name is "速度与电机" or "Speed & Motors" => LocalText("速度与电机", "Speed & Motors"),
            "io_timing" when group.Name is "IO与定时器" or "IO与延时" or "I/O & Timers" or "I/O & Delay" => LocalText("IO与定时器", "I/O & Timers"),
            "flow" when group.Name is "变量与流程" or "Variables & Flow" => LocalText("变量与流程", "Variables & Flow"),
            "unassigned" when group.Name is "未分组" or "Unassigned" => LocalText("未分组", "Unassigned"),
            _ => group.Name
        };
    }

    /// <summary>
    /// Only fills defaults in memory; nothing is written to the database here.
    /// </summary>
    private void SaveDisplayNames()
    {
        EnsureDisplayNameDefaults(displayNames);
    }

    private void LoadUiSettings()
    {
        _uiLanguage = AppLocalization.CurrentLanguage == AppUiLanguage.English ? UiLanguage.English : UiLanguage.Chinese;
        // The return value is not checked; the null test below handles an absent section.
        HostCentralDatabase.Shared.TryLoadConfiguration<UiSettingsConfig>(UiSettingsDatabaseSection, out var config);
        try
        {
            if (config != null)
            {
                // A stored language applies only when no user is signed in; otherwise the app-wide
                // language read above is kept.
                if (HostAccountContext.CurrentUser == null
                    && TryParseUiLanguage(config.Language, out var language))
                {
                    _uiLanguage = language;
                }
                checkBoxFollowProgramExecution.Checked = config.FollowProgramExecution;
            }
        }
        catch
        {
            // On an exception, anonymous use falls back to Chinese, and following program
            // execution is switched on.
            if (HostAccountContext.CurrentUser == null)
            {
                _uiLanguage = UiLanguage.Chinese;
            }
            checkBoxFollowProgramExecution.Checked = true;
        }

        AppLocalization.SetLanguageCode(UiLanguageToCode(_uiLanguage), false);
        // Saving right after loading writes the resolved values back, creating the section if it
        // was missing.
        SaveUiSettings();
    }

    private void SaveUiSettings()
    {
        var config = new UiSettingsConfig
        {
            Language = HostAccountContext.CurrentUser == null ? UiLanguageToCode(_uiLanguage) : "zh-CN",
            FollowProgramExecution = checkBoxFollowProgramExecution.Checked
        };
        HostCentralDatabase.Shared.SaveConfiguration(UiSettingsDatabaseSection, config);
        HostAccountContext.SaveLanguagePreference(_uiLanguage == UiLanguage.English ? AppUiLanguage.English : AppUiLanguage.Chinese);
    }

    private void LoadUiTextResources()
    {
        // Keys here are compared ordinally, so they are case-sensitive, unlike the display name
        // maps.
        uiTextResources = new Dictionary<string, UiTextEntry>(StringComparer.Ordinal);
        EnsureBuiltInUiTextResources();
        // Stored entries replace built-in ones that have the same key; built-in keys missing from
        // storage remain.
        if (HostCentralDatabase.Shared.TryLoadConfiguration<Dictionary<string, UiTextEntry>>(UiTextDatabaseSection, out var loaded))
        {
            MergeUiTextResources(loaded);
        }

        MigrateUiTextResources();
        EnsureUiTextDefaultsFromControl(this);
        EnforceCurrentTaskButtonUiText();
        RepairIncompleteUiTextTranslations();
        SaveUiTextResources();
    }

    /// <summary>
    /// Fills English for entries that have Chinese text when the English is blank or still contains
    /// CJK characters. If translation fails, the English is left as it was.
    /// </summary>
    private void RepairIncompleteUiTextTranslations()
    {
        foreach (var pair in uiTextResources)
        {
            var entry = pair.Value;
            var sourceText = entry.Zh ?? string.Empty;
            if (string.IsNullOrWhiteSpace(sourceText))
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(entry.En) || ContainsCjk(entry.En))
            {
                if (AppLocalization.TryTranslateChinese(sourceText, AppUiLanguage.English, out var translated))
                {
                    entry.En = translated;
                }
            }
        }
    }

    private void MergeUiTextResources(IReadOnlyDictionary<string, UiTextEntry> loaded)
    {
        foreach (var pair in loaded)
        {
            // Blank keys and null values are skipped, and the copied fields turn nulls into empty
            // strings for later readers.
            if (string.IsNullOrWhiteSpace(pair.Key) || pair.Value == null)
            {
                continue;
            }

            uiTextResources[pair.Key] = new UiTextEntry
            {
                Name = pair.Value.Name ?? string.Empty,
                Zh = pair.Value.Zh ?? string.Empty,
                En = pair.Value.En ?? string.Empty
            };
        }
    }

    private void SaveUiTextResources()
    {
        // Entries are inserted in ordinal key order so the saved section follows that order, and
        // each Name is recomputed from the texts.
        var ordered = uiTextResources
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .ToDictionary(pair => pair.Key, pair => new UiTextEntry
            {
                Name = GetUiTextEntryName(pair.Value),
                Zh = pair.Value.Zh ?? string.Empty,
                En = pair.Value.En ?? string.Empty
            }, StringComparer.Ordinal);
        HostCentralDatabase.Shared.SaveConfiguration(UiTextDatabaseSection, ordered);
    }

    /// <summary>
    /// Returns the Chinese text if it is not blank, otherwise the English, otherwise empty. For
    /// example, Zh "" and En "Start" give "Start".
    /// </summary>
    private static string GetUiTextEntryName(UiTextEntry entry)
    {
        if (entry == null)
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(entry.Zh))
        {
            return entry.Zh;
        }

        return entry.En ?? string.Empty;
    }

    private void EnsureBuiltInUiTextResources()
    {
        foreach (var source in UiTextZh)
        {
            // A key missing from UiTextEn falls back to the Chinese text itself, which the CJK
            // check below then tries to translate from the Chinese source.
            var en = UiTextEn.TryGetValue(source.Key, out var translatedEn) ? translatedEn : source.Value;
            if (ContainsCjk(en) && AppLocalization.TryTranslateChinese(source.Value, AppUiLanguage.English, out var translated))
            {
                en = translated;
            }

            AddUiTextDefault(source.Key, source.Value, en);
        }
    }
}
