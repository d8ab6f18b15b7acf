/*
 * Swaps WinForms UI text between Chinese and English at run time by walking open forms, their
 * child controls, tool strips, tree nodes, grid columns and list items, and replacing each string
 * found in the catalog with its counterpart in the current language. The static constructor builds
 * an exact lookup keyed by both language variants, plus a list of placeholder templates. Translate
 * tries the exact table first and then the templates. Initialize restores the saved language and
 * then binds each newly opened form once, from both Application.Idle and a 500 ms timer. Changing
 * the language re-applies text to every bound form. Weak tables remember which catalog entry an
 * owner's text came from, and mark owners that callers have opted out. A shared _applying flag
 * keeps the TextChanged and ControlAdded handlers from re-entering while a pass runs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace SyneRex;

internal static class AppLocalization
{
    private const string UiSettingsSection = "Ui.Settings";
    private static readonly object Sync = new();
    /// <summary>
    /// Forms that have already been walked once, guarded by Sync. A form is removed when it closes,
    /// or when it is found disposed during a refresh.
    /// </summary>
    private static readonly HashSet<Form> BoundForms = [];
    /// <summary>
    /// Maps both the Chinese and the English text of each entry to that entry, so text in either
    /// language resolves to the same pair. Text with placeholders is never stored here.
    /// </summary>
    private static readonly Dictionary<string, AppTranslation> Exact = new(StringComparer.Ordinal);
    /// <summary>
    /// Texts claimed by two entries whose Chinese differs. They stay listed so that later catalog
    /// entries cannot add them back to Exact.
    /// </summary>
    private static readonly HashSet<string> AmbiguousExact = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-owner memory of the entry last matched by exact lookup, so an owner flips between the
    /// same pair even when its text is ambiguous. Weak keys do not keep controls, nodes or items
    /// alive.
    /// </summary>
    private static readonly ConditionalWeakTable<object, LocalizedTextState> TextStates = new();
    private static readonly ConditionalWeakTable<object, Dictionary<string, LocalizedTextState>> PropertyTextStates =
        new();
    /// <summary>
    /// In the exclusion tables only the presence of a key matters; the stored object is a
    /// placeholder marker.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> TextExclusions = new();
    private static readonly ConditionalWeakTable<TreeNode, object> NodeTextExclusions = new();
    private static readonly ConditionalWeakTable<ToolStripItem, object> ItemTextExclusions = new();
    private static readonly ConditionalWeakTable<DataGridViewColumn, object> CellTextExclusions = new();
    /// <summary>
    /// Marks list controls whose Format event is hooked, so the handler is attached only once and
    /// can be detached later.
    /// </summary>
    private static readonly ConditionalWeakTable<ListControl, object> LocalizedLists = new();
    /// <summary>
    /// Kept in descending specificity order, so the template with the most literal text is tried
    /// first.
    /// </summary>
    private static readonly List<TemplateTranslation> Templates = [];
    private static System.Windows.Forms.Timer? _refreshTimer;
    /// <summary>
    /// Not locked. It is read and written only from the event handlers and passes below.
    /// </summary>
    private static bool _applying;

    internal static AppUiLanguage CurrentLanguage { get; private set; } = AppUiLanguage.Chinese;
    /// <summary>
    /// Raised with a null sender, only when the language really changes and the caller asked for
    /// it.
    /// </summary>
    internal static event EventHandler? LanguageChanged;

    static AppLocalization()
    {
        foreach (AppTranslation translation in AppLocalizationCatalog.Entries)
        {
            AddExact(translation.Zh, translation);
            AddExact(translation.En, translation);
            // Only the Chinese side decides whether an entry becomes a template. Both sides are
            // still turned into matchers.
            if (ContainsPlaceholder(translation.Zh))
            {
                Templates.Add(new TemplateTranslation(translation));
            }
        }

        // For example, a template whose Chinese text has 6 characters outside its placeholders is
        // tried before one with 2, so a looser pattern cannot claim the text first.
        Templates.Sort((left, right) => right.Specificity.CompareTo(left.Specificity));
    }

    internal static void Initialize()
    {
        // The language is applied only when loading succeeds and yields settings. No event is
        // raised on this path.
        if (HostCentralDatabase.Shared.TryLoadConfiguration(
            UiSettingsSection,
            out AppLanguageSettings? settings) && settings != null)
        {
            SetLanguageCode(settings.Language, raiseEvent: false);
        }

        // Application.Idle and the timer both call BindOpenForms. Forms already bound are skipped,
        // so repeated calls only enumerate the open forms.
        System.Windows.Forms.Application.Idle += (_, _) => BindOpenForms();
        _refreshTimer = new System.Windows.Forms.Timer { Interval = 500 };
        _refreshTimer.Tick += (_, _) => BindOpenForms();
        _refreshTimer.Start();
    }

    /// <summary>
    /// With persist the language is also stored in "Ui.Settings", which Initialize reads, so the
    /// next start shows the windows before login in it.
    /// </summary>
    internal static void SetLanguageCode(string? code, bool raiseEvent = true, bool persist = false)
    {
        // Persisting reads CurrentLanguage after parsing, so an unrecognised code is stored as
        // "zh-CN".
        SetLanguage(ParseLanguageCode(code), raiseEvent);
        if (persist)
        {
            HostCentralDatabase.Shared.SaveConfiguration(
                UiSettingsSection,
                new AppLanguageSettings { Language = CurrentLanguage == AppUiLanguage.English ? "en-US" : "zh-CN" });
        }
    }

    /// <summary>
    /// Re-applies text to every bound form except excludedForm. The language and the event are
    /// handled as in SetLanguage.
    /// </summary>
    internal static void SetLanguageCodeExcept(string? code, Form excludedForm, bool raiseEvent = true)
    {
        ArgumentNullException.ThrowIfNull(excludedForm);
        SetLanguageCore(ParseLanguageCode(code), raiseEvent, excludedForm);
    }

    private static AppUiLanguage ParseLanguageCode(string? code)
    {
        // Only "en", "en-US" or "English", trimmed and matched case-insensitively, select English.
        // Null, empty, "zh-CN" or any other code selects Chinese.
        string language = (code ?? string.Empty).Trim();
        return language.Equals("en", StringComparison.OrdinalIgnoreCase)
            || language.Equals("en-US", StringComparison.OrdinalIgnoreCase)
            || language.Equals("English", StringComparison.OrdinalIgnoreCase)
                ? AppUiLanguage.English
                : AppUiLanguage.Chinese;
    }

    internal static void SetLanguage(AppUiLanguage language, bool raiseEvent = true)
    {
        SetLanguageCore(language, raiseEvent, excludedForm: null);
    }

    private static void SetLanguageCore(
        AppUiLanguage language,
        bool raiseEvent,
        Form? excludedForm)
    {
        // The bound forms are refreshed even when the language is unchanged. Only the event
        // depends on a change.
        bool changed = CurrentLanguage != language;
        CurrentLanguage = language;
        RefreshBoundForms(excludedForm);
        if (raiseEvent && changed)
        {
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Picks between two literals given by the caller, without consulting the catalog.
    /// </summary>
    internal static string Text(string zh, string en)
    {
        return CurrentLanguage == AppUiLanguage.English ? en : zh;
    }

    /// <summary>
    /// Replaces the whole word "and", in any case, with "+". For example, "Save and Close" becomes
    /// "Save + Close", while "Android" or "brand" stays unchanged because of the word boundaries.
    /// </summary>
    internal static string CompactEnglishText(string text)
    {
        return Regex.Replace(
            text,
            @"\band\b",
            "+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Null becomes empty. An exact match wins over templates, the first matching template wins,
    /// and unknown text is returned unchanged.
    /// </summary>
    internal static string Translate(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        if (Exact.TryGetValue(text, out AppTranslation translation))
        {
            return Select(translation);
        }

        foreach (TemplateTranslation template in Templates)
        {
            if (template.TryTranslate(text, CurrentLanguage, out string translated))
            {
                return translated;
            }
        }

        return text;
    }

    /// <summary>
    /// Exact holds both variants, so the input may be text in either language. Returns false for
    /// blank input, no match, a blank result, or a template whose formatting fails.
    /// </summary>
    internal static bool TryTranslateChinese(string? chinese, AppUiLanguage language, out string translated)
    {
        translated = chinese ?? string.Empty;
        if (string.IsNullOrWhiteSpace(chinese))
        {
            return false;
        }

        if (Exact.TryGetValue(chinese, out AppTranslation translation))
        {
            translated = language == AppUiLanguage.English ? translation.En : translation.Zh;
            return !string.IsNullOrWhiteSpace(translated);
        }

        foreach (TemplateTranslation template in Templates)
        {
            if (template.TryTranslate(chinese, language, out translated))
            {
                return !string.IsNullOrWhiteSpace(translated);
            }
        }

        return false;
    }

    private static string Select(AppTranslation translation)
    {
        return CurrentLanguage == AppUiLanguage.English ? translation.En : translation.Zh;
    }

    /// <summary>
    /// Blank text, placeholder text and text already marked ambiguous are skipped. If the text
    /// already maps to an entry with different Chinese, it is dropped and marked ambiguous, so
    /// neither entry translates it. An entry with the same Chinese simply overwrites the old one.
    /// </summary>
    private static void AddExact(string text, AppTranslation translation)
    {
        if (string.IsNullOrWhiteSpace(text) || ContainsPlaceholder(text)
            || AmbiguousExact.Contains(text))
        {
            return;
        }

        if (Exact.TryGetValue(text, out AppTranslation existing)
            && !string.Equals(existing.Zh, translation.Zh, StringComparison.Ordinal))
        {
            Exact.Remove(text);
            AmbiguousExact.Add(text);
            return;
        }

        Exact[text] = translation;

    }

    /// <summary>
    /// Looks up the owner's remembered entry first. If the current text is either side of it, that
    /// pair is used, even when another entry also uses the text. Otherwise an exact match is
    /// recorded for the owner, and template matches fall through to Translate without being
    /// recorded.
    /// </summary>
    private static string TranslateOwnedText(object owner, string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        if (TextStates.TryGetValue(owner, out LocalizedTextState? state)
            && IsTranslationVariant(state.Translation, text))
        {
            return Select(state.Translation);
        }

        if (Exact.TryGetValue(text, out AppTranslation translation))
        {
            // ConditionalWeakTable.Add throws when the key already exists, so any old state is
            // removed first.
            TextStates.Remove(owner);
            TextStates.Add(owner, new LocalizedTextState(translation));
            return Select(translation);
        }

        return Translate(text);
    }

    private static string TranslateOwnedPropertyText(object owner, string propertyName, string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        // Creates an empty per-property dictionary for the owner on first use, even when nothing
        // is recorded in it later.
        Dictionary<string, LocalizedTextState> states = PropertyTextStates.GetOrCreateValue(owner);
        if (states.TryGetValue(propertyName, out LocalizedTextState? state)
            && IsTranslationVariant(state.Translation, text))
        {
            return Select(state.Translation);
        }

        if (Exact.TryGetValue(text, out AppTranslation translation))
        {
            states[propertyName] = new LocalizedTextState(translation);
            return Select(translation);
        }

        return Translate(text);
    }

    private static bool IsTranslationVariant(AppTranslation translation, string text)
    {
        return string.Equals(translation.Zh, text, StringComparison.Ordinal)
            || string.Equals(translation.En, text, StringComparison.Ordinal);
    }

    private static bool ContainsPlaceholder(string text)
    {
        // Matches numeric placeholders such as "{0}" or "{12}", but not named ones such as
        // "{name}".
        return Regex.IsMatch(text, @"\{\d+\}", RegexOptions.CultureInvariant);
    }

    private static void BindOpenForms()
    {
        // Binding is skipped during a pass. A later Idle event or timer tick retries.
        if (_applying)
        {
            return;
        }
        // Works on a snapshot, so forms opening or closing while Apply runs do not disturb the
        // enumeration.
        foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToArray())
        {
            lock (Sync)
            {
                if (!BoundForms.Add(form))
                {
                    continue;
                }
            }

            form.FormClosed += (_, _) =>
            {
                lock (Sync)
                {
                    BoundForms.Remove(form);
                }
            };
            Apply(form);
        }
    }

    private static void RefreshBoundForms(Form? excludedForm = null)
    {
        Form[] forms;
        // The form list is copied under the lock and applied outside it, so Apply never runs while
        // the lock is held.
        lock (Sync)
        {
            forms = BoundForms
                .Where(form => !form.IsDisposed && form != excludedForm)
                .ToArray();
            BoundForms.RemoveWhere(form => form.IsDisposed);
        }

        foreach (Form form in forms)
        {
            Apply(form);
        }
    }

    /// <summary>
    /// Entry point for a whole tree. The flag stays set for the entire walk, so the TextChanged and
    /// ControlAdded events raised by our own assignments are ignored. finally clears the flag even
    /// if a step throws. A call made during a running pass does nothing.
    /// </summary>
    internal static void Apply(Control root)
    {
        if (root.IsDisposed || _applying)
        {
            return;
        }

        try
        {
            _applying = true;
            ApplyControl(root);
        }
        finally
        {
            _applying = false;
        }
    }

    /// <summary>
    /// Leaves the current text as it is, forgets the remembered entry, and unhooks the text
    /// handler. Later passes do not hook the handler again because the control counts as excluded.
    /// </summary>
    internal static void ExcludeText(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        _ = TextExclusions.GetValue(control, _ => new object());
        TextStates.Remove(control);
        control.TextChanged -= ControlTextChanged;
    }

    internal static void ExcludeCellText(DataGridViewColumn column)
    {
        ArgumentNullException.ThrowIfNull(column);
        _ = CellTextExclusions.GetValue(column, _ => new object());
    }

    /// <summary>
    /// Only the node's own text and tooltip are left alone. ApplyTreeNodes still walks its
    /// children.
    /// </summary>
    internal static void ExcludeNodeText(TreeNode node)
    {
        _ = NodeTextExclusions.GetValue(node, _ => new object());
        TextStates.Remove(node);
        PropertyTextStates.Remove(node);
    }

    internal static void ExcludeItemText(ToolStripItem item)
    {
        _ = ItemTextExclusions.GetValue(item, _ => new object());
        TextStates.Remove(item);
    }

    internal static bool IsCellTextExcluded(DataGridViewColumn column)
    {
        return CellTextExclusions.TryGetValue(column, out _);
    }

    internal static bool IsTextExcluded(Control control)
    {
        return TextExclusions.TryGetValue(control, out _);
    }

    /// <summary>
    /// A control's text is skipped when it is explicitly excluded, when it is an editable text box
    /// holding user input, or when it is any ListControl, whose items are handled through Format
    /// instead. Handlers are removed before being added, so repeated passes never attach them
    /// twice.
    /// </summary>
    private static void ApplyControl(Control control)
    {
        bool textExcluded = IsTextExcluded(control)
            || (control is TextBoxBase { ReadOnly: false })
            || control is ListControl;
        control.TextChanged -= ControlTextChanged;
        if (!textExcluded)
        {
            control.TextChanged += ControlTextChanged;
        }
        control.ControlAdded -= ControlAdded;
        control.ControlAdded += ControlAdded;

        if (!textExcluded)
        {
            string translatedText = TranslateOwnedText(control, control.Text);
            if (!string.Equals(control.Text, translatedText, StringComparison.Ordinal))
            {
                control.Text = translatedText;
            }
        }

        if (control is TextBox textBox && !string.IsNullOrWhiteSpace(textBox.PlaceholderText))
        {
            textBox.PlaceholderText = TranslateOwnedPropertyText(
                textBox,
                "PlaceholderText",
                textBox.PlaceholderText);
        }

        // Column headers and tooltips are translated now. Cell values are translated on display by
        // CellFormatting, and Invalidate repaints them in the new language.
        if (control is DataGridView grid)
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.HeaderText = TranslateOwnedText(column, column.HeaderText);
                column.ToolTipText = TranslateOwnedPropertyText(
                    column,
                    nameof(DataGridViewColumn.ToolTipText),
                    column.ToolTipText);
            }

            grid.CellFormatting -= GridCellFormatting;
            grid.CellFormatting += GridCellFormatting;
            grid.Invalidate();
        }

        // Only nodes that exist now are translated. AfterExpand covers children that are added or
        // shown later.
        if (control is TreeView tree)
        {
            ApplyTreeNodes(tree.Nodes);
            tree.AfterExpand -= TreeAfterExpand;
            tree.AfterExpand += TreeAfterExpand;
        }

        if (control is ListView listView)
        {
            foreach (ColumnHeader header in listView.Columns)
            {
                header.Text = TranslateOwnedText(header, header.Text);
            }
        }

        if (control is ListControl listControl)
        {
            // Only non-excluded list controls are hooked, and only those that are not ComboBoxes
            // or whose ComboBox style is DropDownList. Combo boxes whose text can be typed are
            // left alone. A control hooked earlier that no longer qualifies is unhooked in the
            // else branch.
            if (!TextExclusions.TryGetValue(listControl, out _) &&
                (listControl is not ComboBox comboBox
                 || comboBox.DropDownStyle == ComboBoxStyle.DropDownList))
            {
                if (LocalizedLists.TryGetValue(listControl, out _))
                {
                    listControl.Format -= ListFormat;
                }
                listControl.Format += ListFormat;
                _ = LocalizedLists.GetValue(listControl, _ => new object());
                // WinForms raises Format only when FormattingEnabled is true.
                listControl.FormattingEnabled = true;
            }
            else if (LocalizedLists.Remove(listControl))
            {
                listControl.Format -= ListFormat;
            }
        }

        if (control is ToolStrip toolStrip)
        {
            ApplyToolStripItems(toolStrip.Items);
        }

        // A control's context menu is not in its Controls collection, so its items are walked
        // here.
        if (control.ContextMenuStrip != null)
        {
            ApplyToolStripItems(control.ContextMenuStrip.Items);
        }

        foreach (Control child in control.Controls)
        {
            ApplyControl(child);
        }
    }

    /// <summary>
    /// Catches text that code assigns to a control after it was bound. Setting the flag keeps our
    /// own assignment from triggering this handler again.
    /// </summary>
    private static void ControlTextChanged(object? sender, EventArgs e)
    {
        if (_applying
            || sender is not Control control)
        {
            return;
        }

        try
        {
            _applying = true;
            string translated = TranslateOwnedText(control, control.Text);
            if (!string.Equals(control.Text, translated, StringComparison.Ordinal))
            {
                control.Text = translated;
            }
        }
        finally
        {
            _applying = false;
        }
    }

    private static void ControlAdded(object? sender, ControlEventArgs e)
    {
        // During a pass the recursive walk already reaches new children, so only additions made
        // outside a pass start their own Apply.
        if (!_applying && e.Control != null)
        {
            Apply(e.Control);
        }
    }

    /// <summary>
    /// Header cells arrive with ColumnIndex -1 and skip the exclusion check. Cells have no
    /// remembered owner state, so plain Translate is used. FormattingApplied is set only when the
    /// text actually changed.
    /// </summary>
    private static void GridCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (sender is DataGridView grid && e.ColumnIndex >= 0
            && IsCellTextExcluded(grid.Columns[e.ColumnIndex]))
        {
            return;
        }

        if (e.Value is string text)
        {
            string translated = Translate(text);
            if (!string.Equals(text, translated, StringComparison.Ordinal))
            {
                e.Value = translated;
                e.FormattingApplied = true;
            }
        }
    }

    /// <summary>
    /// Display text is taken from three sources, first one that is not empty wins: a string
    /// e.Value, the DisplayMember property read by reflection from the item, then the item itself
    /// as a string or via ToString. If all are empty, e.Value is left untouched.
    /// </summary>
    private static void ListFormat(object? sender, ListControlConvertEventArgs e)
    {
        string text = e.Value as string ?? string.Empty;
        if (text.Length == 0 && e.ListItem != null
            && sender is ListControl owner
            && !string.IsNullOrWhiteSpace(owner.DisplayMember))
        {
            text = System.Convert.ToString(
                e.ListItem.GetType().GetProperty(owner.DisplayMember)?.GetValue(e.ListItem),
                CultureInfo.CurrentCulture)
                ?? string.Empty;
        }

        if (text.Length == 0)
        {
            text = e.ListItem as string ?? e.ListItem?.ToString() ?? string.Empty;
        }

        if (text.Length > 0)
        {
            e.Value = Translate(text);
        }
    }

    private static void TreeAfterExpand(object? sender, TreeViewEventArgs e)
    {
        ApplyTreeNodes(e.Node.Nodes);
    }

    private static void ApplyTreeNodes(TreeNodeCollection nodes)
    {
        foreach (TreeNode node in nodes)
        {
            // An excluded node keeps its own text, but its children are still translated.
            if (NodeTextExclusions.TryGetValue(node, out _))
            {
                ApplyTreeNodes(node.Nodes);
                continue;
            }

            node.Text = TranslateOwnedText(node, node.Text);
            node.ToolTipText = TranslateOwnedPropertyText(
                node,
                nameof(TreeNode.ToolTipText),
                node.ToolTipText);
            ApplyTreeNodes(node.Nodes);
        }
    }

    private static void ApplyToolStripItems(ToolStripItemCollection items)
    {
        foreach (ToolStripItem item in items)
        {
            // Unlike tree nodes, an excluded tool strip item is skipped together with its whole
            // drop-down.
            if (ItemTextExclusions.TryGetValue(item, out _))
            {
                continue;
            }

            item.TextChanged -= ToolStripItemTextChanged;
            item.TextChanged += ToolStripItemTextChanged;
            string translated = TranslateOwnedText(item, item.Text);
            if (!string.Equals(item.Text, translated, StringComparison.Ordinal))
            {
                item.Text = translated;
            }

            // The tooltip is always reassigned, with the value unchanged when no translation
            // applies.
            item.ToolTipText = TranslateOwnedPropertyText(
                item,
                nameof(ToolStripItem.ToolTipText),
                item.ToolTipText);
            if (item is ToolStripDropDownItem dropDownItem)
            {
                ApplyToolStripItems(dropDownItem.DropDownItems);
            }
        }
    }

    /// <summary>
    /// Same guard as ControlTextChanged, for tool strip items, which raise their own TextChanged.
    /// </summary>
    private static void ToolStripItemTextChanged(object? sender, EventArgs e)
    {
        if (_applying || sender is not ToolStripItem item)
        {
            return;
        }

        try
        {
            _applying = true;
            string translated = TranslateOwnedText(item, item.Text);
            if (!string.Equals(item.Text, translated, StringComparison.Ordinal))
            {
                item.Text = translated;
            }
        }
        finally
        {
            _applying = false;
        }
    }

    /// <summary>
    /// Shape saved under "Ui.Settings". A missing value defaults to Chinese.
    /// </summary>
    private sealed class AppLanguageSettings
    {
        public string Language { get; set; } = "zh-CN";
    }

    private sealed class LocalizedTextState
    {
        internal LocalizedTextState(AppTranslation translation)
        {
            Translation = translation;
        }

        internal AppTranslation Translation { get; }
    }

    /// <summary>
    /// Matches input against the Chinese pattern and then the English one. The first successful
    /// match supplies the captured values, which are formatted into the template of the requested
    /// language.
    /// </summary>
    private sealed class TemplateTranslation
    {
        private readonly AppTranslation _translation;
        private readonly TemplateMatcher[] _matchers;

        internal int Specificity { get; }

        internal TemplateTranslation(AppTranslation translation)
        {
            // Chinese template length without placeholders. For example, a 5-character template
            // containing "{0}" has specificity 2.
            Specificity = Regex.Replace(translation.Zh, @"\{\d+\}", string.Empty).Length;
            _translation = translation;
            _matchers =
            [
                new TemplateMatcher(translation.Zh),
                new TemplateMatcher(translation.En),
            ];
        }

        internal bool TryTranslate(
            string input,
            AppUiLanguage language,
            out string translated)
        {
            object?[]? values = null;
            foreach (TemplateMatcher matcher in _matchers)
            {
                if (matcher.TryMatch(input, out values))
                {
                    break;
                }
            }

            // values stays null only when neither matcher succeeds.
            if (values == null)
            {
                translated = string.Empty;
                return false;
            }

            string template = language == AppUiLanguage.English
                ? _translation.En
                : _translation.Zh;
            // For example, if the Chinese side uses only {0} but the English side uses {1}, a
            // match on Chinese yields one value, and string.Format on the English template throws.
            // The input is then returned and the result is false.
            try
            {
                translated = string.Format(CultureInfo.CurrentCulture, template, values);
                return true;
            }
            catch (FormatException)
            {
                translated = input;
                return false;
            }
        }

        /// <summary>
        /// Turns a template into an anchored regex. Each placeholder becomes a lazy named group p0,
        /// p1 and so on in order of appearance, and the placeholder number each group fills is
        /// recorded.
        /// </summary>
        private sealed class TemplateMatcher
        {
            private readonly Regex _regex;
            private readonly int[] _placeholderIndexes;
            private readonly string[] _literalParts;

            internal TemplateMatcher(string template)
            {
                // Used only by the quick ordinal pre-check in TryMatch. Empty parts between
                // adjacent placeholders are dropped.
                _literalParts = Regex.Split(template, @"\{\d+\}")
                    .Where(part => part.Length > 0)
                    .ToArray();
                List<int> indexes = [];
                int cursor = 0;
                // For example, "Copied {0} of {1}" becomes "Copied (?<p0>.*?) of (?<p1>.*?)" with
                // indexes [0, 1]. A repeated {0} adds a second group that maps to the same index.
                string pattern = Regex.Replace(template, @"\{(\d+)\}", match =>
                {
                    indexes.Add(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture));
                    return $"(?<p{cursor++}>.*?)";
                });
                _placeholderIndexes = indexes.ToArray();
                // Singleline lets captured values contain newlines. Matching times out after 25
                // ms.
                _regex = new Regex(
                    $"^{EscapeTemplatePattern(pattern)}$",
                    RegexOptions.Singleline | RegexOptions.CultureInvariant,
                    TimeSpan.FromMilliseconds(25));
            }

            internal bool TryMatch(string input, out object?[]? values)
            {
                values = null;

                int cursor = 0;
                // Cheap rejection: the literal parts must occur in order, each one searched for
                // after the end of the previous one. For "Copied {0} of {1}", the text "of 3
                // Copied" fails before the regex runs.
                foreach (string literal in _literalParts)
                {
                    int found = input.IndexOf(literal, cursor, StringComparison.Ordinal);
                    if (found < 0)
                    {
                        return false;
                    }

                    cursor = found + literal.Length;
                }

                Match match;
                try
                {
                    match = _regex.Match(input);
                }
                catch (RegexMatchTimeoutException)
                {
                    // A timeout counts as no match.
                    return false;
                }

                if (!match.Success)
                {
                    return false;
                }

                // Values are placed by placeholder number, so gaps stay null. For example, a
                // template that uses only {2} yields [null, null, captured]. A side with no
                // placeholders yields an empty array and succeeds only on an exact match.
                int valueCount = _placeholderIndexes.Length == 0
                    ? -1
                    : _placeholderIndexes.Max();
                values = new object?[valueCount + 1];
                for (int i = 0; i < _placeholderIndexes.Length; i++)
                {
                    // When a placeholder repeats, the later group's capture overwrites the earlier
                    // one at the same index.
                    values[_placeholderIndexes[i]] = match.Groups[$"p{i}"].Value;
                }

                return true;
            }

            /// <summary>
            /// Regex-escapes the literal text between the generated capture groups and copies the
            /// groups themselves unchanged. For example, the spaces and dots in literal text become
            /// escaped.
            /// </summary>
            private static string EscapeTemplatePattern(string pattern)
            {
                StringBuilder escaped = new();
                int literalStart = 0;
                foreach (Match capture in Regex.Matches(pattern, @"\(\?<p\d+>\.\*\?\)"))
                {
                    escaped.Append(Regex.Escape(pattern[literalStart..capture.Index]));
                    escaped.Append(capture.Value);
                    literalStart = capture.Index + capture.Length;
                }

                escaped.Append(Regex.Escape(pattern[literalStart..]));
                return escaped.ToString();
            }
        }
    }
}
