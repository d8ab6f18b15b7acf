/*
 * Edits the database connection settings in a dialog: a grid of named host and port addresses, the
 * database name, user and password, and an option to try other addresses when the preferred one
 * fails. The constructor loads the saved settings into these controls, or one empty "Primary"
 * address when loading throws. The test and save buttons both run TestSelectedAsync, which builds
 * a fresh settings object from the controls with ReadSettings and probes its preferred address.
 * Saving also stores the settings, opens a connection and closes with OK. The _busy flag and the
 * _lifetime token are shared by all handlers: address edits and repeat clicks are ignored during a
 * test, and pending calls are cancelled when the form closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;
using System.Text.Json;
using Dalbezo.Data;
using Npgsql;

namespace SyneRex;

internal sealed class DatabaseConnectionForm : Form
{
    private readonly string _dataDirectory;
    /// <summary>
    /// Settings as loaded, or the fallback built in the constructor; it is not changed afterwards,
    /// because ReadSettings works on a copy.
    /// </summary>
    private readonly DatabaseSettings _original;
    private readonly DataGridView _addresses = new();
    private readonly TextBox _database = new();
    private readonly TextBox _user = new();
    private readonly TextBox _password = new();
    private readonly CheckBox _automatic = new();
    private readonly Label _status = new();
    private readonly Button _test = new();
    private readonly Button _save = new();
    /// <summary>
    /// Passed to every async database call and cancelled on FormClosed, so closing the dialog stops
    /// a running test or open.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// True while TestSelectedAsync runs; the address buttons and a second test or save return at
    /// once while it is set.
    /// </summary>
    private bool _busy;

    internal DatabaseConnectionForm(string? dataDirectory = null)
    {
        _dataDirectory = dataDirectory ?? AppPaths.DataDirectory;
        var loadMessage = "";
        try
        {
            _original = DatabaseSettings.Load(_dataDirectory);
        }
        catch (Exception ex) when (
            ex is JsonException or InvalidDataException or ArgumentException)
        {
            // The fallback has a single endpoint named Primary, made preferred, and keeps the
            // error text for the status line below.
            _original = new DatabaseSettings();
            var endpoint = new DatabaseEndpoint { Name = "Primary" };
            _original.Endpoints.Add(endpoint);
            _original.PreferredEndpointId = endpoint.Id;
            loadMessage = ex.Message;
        }
        Text = AppLocalization.Text("数据库连接", "Database Connection");
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(740, 480);
        ClientSize = new Size(800, 530);
        BackColor = Color.FromArgb(31, 34, 37);
        ForeColor = Color.Gainsboro;
        Font = new Font("Microsoft YaHei UI", 9F);

        // Seven rows: 44 and 36 px for the hint and address buttons, the grid takes what is left,
        // then 80, 32, 48 and 46 px for database fields, check box, status and buttons; at 530 px
        // height minus 32 px padding the grid gets about 498 − 286 = 212 px.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 7 };
        foreach (var height in new[] { 44F, 36F }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        foreach (var height in new[] { 80F, 32F, 48F, 46F })
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.Controls.Add(new Label
        {
            Text = AppLocalization.Text(
                "同一数据库可以保存多个局域网或 VPN 地址，选择一项作为优先地址。",
                "Save LAN or VPN addresses for the same database and select a preferred address."),
            Dock = DockStyle.Fill,
            AutoSize = false
        }, 0, 0);

        var addressTools = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        addressTools.Controls.Add(MakeButton(
            AppLocalization.Text("添加地址", "Add Address"), (_, _) => AddAddress()));
        addressTools.Controls.Add(MakeButton(
            AppLocalization.Text("删除地址", "Remove Address"), (_, _) => RemoveAddress()));
        addressTools.Controls.Add(MakeButton(
            AppLocalization.Text("上移", "Move Up"), (_, _) => MoveAddress(-1)));
        addressTools.Controls.Add(MakeButton(
            AppLocalization.Text("下移", "Move Down"), (_, _) => MoveAddress(1)));
        layout.Controls.Add(addressTools, 0, 1);

        _addresses.Dock = DockStyle.Fill;
        _addresses.BackgroundColor = BackColor;
        _addresses.AllowUserToAddRows = false;
        _addresses.AllowUserToDeleteRows = false;
        _addresses.MultiSelect = false;
        _addresses.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _addresses.RowHeadersWidth = 28;
        _addresses.AutoGenerateColumns = false;
        _addresses.EnableHeadersVisualStyles = false;
        _addresses.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = Color.FromArgb(55, 59, 63),
            ForeColor = Color.White,
            Font = Font
        };
        _addresses.DefaultCellStyle = new DataGridViewCellStyle
        {
            BackColor = BackColor,
            ForeColor = Color.Gainsboro,
            SelectionBackColor = Color.FromArgb(52, 98, 150),
            SelectionForeColor = Color.White,
            Font = Font
        };
        _addresses.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Name",
            HeaderText = AppLocalization.Text("名称", "Name"),
            Width = 150
        });
        _addresses.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Host",
            HeaderText = AppLocalization.Text("IP 地址 / 主机名", "IP Address / Host Name"),
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
        });
        _addresses.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Port",
            HeaderText = AppLocalization.Text("端口", "Port"),
            Width = 90
        });
        foreach (DataGridViewColumn column in _addresses.Columns)
            AppLocalization.ExcludeCellText(column);
        // Rows follow the stored endpoint order, which MoveAddress can change and ReadSettings
        // keeps.
        foreach (var endpoint in _original.Endpoints) AddRow(endpoint);
        layout.Controls.Add(_addresses, 0, 2);

        var databaseFields = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 3,
            Padding = new Padding(0, 8, 0, 0)
        };
        foreach (var _ in Enumerable.Range(0, 3))
            databaseFields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
        databaseFields.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
        databaseFields.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        var labels = new[]
        {
            AppLocalization.Text("数据库名称", "Database Name"),
            AppLocalization.Text("数据库用户", "Database User"),
            AppLocalization.Text("数据库密码", "Database Password")
        };
        var inputs = new[] { _database, _user, _password };
        // The three boxes are filled from the saved connection string; ReadSettings writes them
        // back into a builder over that same string, so its other keywords are kept.
        var builder = new NpgsqlConnectionStringBuilder(_original.ConnectionString);
        _database.Text = builder.Database;
        _user.Text = builder.Username;
        _password.Text = builder.Password;
        _password.UseSystemPasswordChar = true;
        for (var i = 0; i < 3; i++)
        {
            databaseFields.Controls.Add(
                new Label { Text = labels[i], Dock = DockStyle.Fill }, i, 0);
            inputs[i].Dock = DockStyle.Fill;
            // Every column but the last gets a 12 px right gap.
            inputs[i].Margin = new Padding(0, 0, i == 2 ? 0 : 12, 0);
            AppLocalization.ExcludeText(inputs[i]);
            databaseFields.Controls.Add(inputs[i], i, 1);
        }
        layout.Controls.Add(databaseFields, 0, 3);

        _automatic.Text = AppLocalization.Text(
            "优先地址不可用时，自动尝试其他地址",
            "Try Other Addresses When The Preferred Address Is Unavailable");
        _automatic.Checked = _original.AutomaticFallback;
        _automatic.Dock = DockStyle.Fill;
        layout.Controls.Add(_automatic, 0, 4);
        _status.Dock = DockStyle.Fill;
        _status.AutoEllipsis = true;
        AppLocalization.ExcludeText(_status);
        // A load error from the constructor's catch is shown at once, before any test.
        if (loadMessage.Length > 0)
        {
            _status.ForeColor = Color.Salmon;
            _status.Text = AppLocalization.Text(
                "数据库连接失败：",
                "Database Connection Failed: ") + loadMessage;
        }
        layout.Controls.Add(_status, 0, 5);
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };
        var cancel = MakeButton(
            AppLocalization.Text("取消", "Cancel"), (_, _) => Close());
        // Together with CancelButton below, pressing Esc closes the dialog with Cancel.
        cancel.DialogResult = DialogResult.Cancel;
        _save.Text = AppLocalization.Text("保存并连接", "Save And Connect");
        _test.Text = AppLocalization.Text("测试所选地址", "Test Selected Address");
        foreach (var button in new[] { _save, _test }) StyleButton(button);
        // Both buttons share one path; only the save flag decides whether the tested settings are
        // stored and opened.
        _save.Click += async (_, _) => await TestSelectedAsync(true);
        _test.Click += async (_, _) => await TestSelectedAsync(false);
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(_save);
        buttons.Controls.Add(_test);
        layout.Controls.Add(buttons, 0, 6);
        Controls.Add(layout);
        CancelButton = cancel;
        // Selects the row whose Tag equals the preferred endpoint Id; if none matches, the grid
        // keeps its default selection.
        Shown += (_, _) =>
        {
            var selected = _addresses.Rows.Cast<DataGridViewRow>()
                .FirstOrDefault(row => Equals(row.Tag, _original.PreferredEndpointId));
            if (selected != null) _addresses.CurrentCell = selected.Cells[1];
        };
        // Cancelling lets an awaited call end with OperationCanceledException, which
        // TestSelectedAsync ignores.
        FormClosed += (_, _) =>
        {
            _lifetime.Cancel();
            _lifetime.Dispose();
        };
    }

    private static void StyleButton(Button button)
    {
        button.AutoSize = true;
        button.MinimumSize = new Size(100, 30);
        button.Padding = new Padding(8, 2, 8, 2);
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = Color.FromArgb(52, 98, 150);
        button.ForeColor = Color.White;
        button.Margin = new Padding(0, 0, 8, 0);
    }

    private static Button MakeButton(string text, EventHandler action)
    {
        var button = new Button { Text = text };
        StyleButton(button);
        button.Click += action;
        return button;
    }

    /// <summary>
    /// Cells go in column order Name, Host, Port; the endpoint Id rides in the row Tag, which the
    /// Shown handler and ReadSettings use to match rows to endpoints.
    /// </summary>
    private void AddRow(DatabaseEndpoint endpoint)
    {
        var index = _addresses.Rows.Add(endpoint.Name, endpoint.Host, endpoint.Port);
        _addresses.Rows[index].Tag = endpoint.Id;
    }

    private void AddAddress()
    {
        if (_busy) return;
        // New rows start with an empty host and port 5432, the usual PostgreSQL port.
        AddRow(new DatabaseEndpoint
        {
            Name = AppLocalization.Text("新地址", "New Address"),
            Host = "",
            Port = 5432
        });
        // Moves to the Host cell of the new last row and starts editing it.
        _addresses.CurrentCell = _addresses.Rows[^1].Cells[1];
        _addresses.BeginEdit(true);
    }

    private void RemoveAddress()
    {
        if (_busy) return;
        // Only the grid changes here; nothing is stored until a save succeeds.
        if (_addresses.CurrentRow != null) _addresses.Rows.Remove(_addresses.CurrentRow);
    }

    private void MoveAddress(int delta)
    {
        if (_busy || _addresses.CurrentRow is not { } row) return;
        // For example, the first row with delta −1 gives target −1 and the last row with +1 gives
        // Rows.Count, so both return unchanged.
        var target = row.Index + delta;
        if (target < 0 || target >= _addresses.Rows.Count) return;
        // Commits a cell still being edited, so the values copied next include what was typed.
        _addresses.EndEdit();
        var values = row.Cells.Cast<DataGridViewCell>().Select(cell => cell.Value).ToArray();
        var tag = row.Tag;
        _addresses.Rows.RemoveAt(row.Index);
        // Inserting by values does not carry the Tag, so the endpoint Id is restored on the new
        // row.
        _addresses.Rows.Insert(target, values);
        _addresses.Rows[target].Tag = tag;
        _addresses.CurrentCell = _addresses.Rows[target].Cells[1];
    }

    /// <summary>
    /// Builds the settings that the dialog would save from the current control values, throwing
    /// ArgumentException when the database name or user is blank.
    /// </summary>
    private DatabaseSettings ReadSettings()
    {
        _addresses.EndEdit();
        // A JSON round trip copies _original, so the changes below go to a separate object and a
        // failed test leaves _original as it was.
        var settings = JsonSerializer.Deserialize<DatabaseSettings>(
            JsonSerializer.Serialize(_original))!;
        // The password is not trimmed, unlike the name and user.
        var builder = new NpgsqlConnectionStringBuilder(settings.ConnectionString)
        {
            Database = _database.Text.Trim(),
            Username = _user.Text.Trim(),
            Password = _password.Text
        };
        if (string.IsNullOrWhiteSpace(builder.Database) ||
            string.IsNullOrWhiteSpace(builder.Username))
            throw new ArgumentException(
                AppLocalization.Text("数据库名称和用户不能为空。", "Database Name And User Are Required."));
        settings.ConnectionString = builder.ToString();
        settings.Endpoints = _addresses.Rows.Cast<DataGridViewRow>()
            .Select(row => new DatabaseEndpoint
            {
                Id = row.Tag as string ?? Guid.NewGuid().ToString("N"),
                Name = Convert.ToString(row.Cells[0].Value)?.Trim() ?? "",
                Host = Convert.ToString(row.Cells[1].Value)?.Trim() ?? "",
                Port = int.TryParse(Convert.ToString(row.Cells[2].Value), out var port)
                    ? port
                    : 0
            })
            .ToList();
        // The current row's Id wins, then the first endpoint's Id, then an empty string when the
        // grid has no rows.
        settings.PreferredEndpointId = _addresses.CurrentRow?.Tag as string
            ?? settings.Endpoints.FirstOrDefault()?.Id ?? "";
        settings.AutomaticFallback = _automatic.Checked;
        // Anything Validate throws reaches the catch in TestSelectedAsync in the same way as the
        // ArgumentException above.
        settings.Validate();
        return settings;
    }

    /// <summary>
    /// Tests the preferred address of the settings read from the controls and reports the result in
    /// the status line; with save set, it then stores them, opens a connection and closes the form
    /// with OK.
    /// </summary>
    private async Task TestSelectedAsync(bool save)
    {
        if (_busy) return;
        _busy = true;
        // Inputs stay disabled for the whole attempt, so ReadSettings and the test see the same
        // values.
        _save.Enabled = _test.Enabled = false;
        _addresses.Enabled = false;
        foreach (var input in new[] { _database, _user, _password }) input.Enabled = false;
        _status.Text = AppLocalization.Text("正在测试数据库连接…", "Testing Database Connection…");
        try
        {
            var settings = ReadSettings();
            var probe = await settings.TestEndpointAsync(
                settings.PreferredEndpoint!, _lifetime.Token);
            // The form can be closed while the probe is awaited, and its controls must not be
            // touched after that.
            if (IsDisposed) return;
            _status.ForeColor = Color.LightGreen;
            _status.Text = string.Format(
                AppLocalization.Text("连接成功：{0}", "Connected: {0}"),
                probe.Address);
            if (!save) return;
            // An instance Id already in the settings is kept; only an empty one is taken from the
            // probe.
            if (string.IsNullOrWhiteSpace(settings.DatabaseInstanceId))
                settings.DatabaseInstanceId = probe.InstanceId;
            settings.Save(_dataDirectory);
            // The connection is opened only to check that the saved settings work, and it is
            // disposed when this block ends.
            await using var connection = await settings.OpenAsync(
                _dataDirectory, _lifetime.Token);
            if (!IsDisposed)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (IsDisposed) return;
            _status.ForeColor = Color.Salmon;
            _status.Text = AppLocalization.Text("数据库连接失败：", "Database Connection Failed: ")
                + ex.Message;
        }
        finally
        {
            // Runs after every outcome, including the early returns, so _busy never stays set.
            _busy = false;
            if (!IsDisposed)
            {
                _save.Enabled = _test.Enabled = true;
                _addresses.Enabled = true;
                foreach (var input in new[] { _database, _user, _password }) input.Enabled = true;
            }
        }
    }
}
