/*
 * A WinForms window lets a super administrator manage roles and the permissions granted to each,
 * backed by UserAccountService, plus a small modal editor for a role's code and name. The
 * constructor refuses anyone who is not a super administrator, roles load once the window is
 * shown, and each change of role selection rebuilds the permission checklist from the service.
 * Add, rename and delete go through a confirmation or editor dialog, call the service with the
 * current user's id, and then rebind the role list. Permission edits stay local until Save is
 * clicked. Exceptions from these actions are shown as warnings rather than propagated.
 */
using Dalbezo.Accounts;
namespace SyneRex
{
    /// <summary>角色和权限管理界面。</summary>
    internal sealed class RoleManagementForm : Form
    {
        /// <summary>
        /// Every read goes through this service, and every write also passes _currentUser.UserId.
        /// </summary>
        private readonly UserAccountService _service;
        private readonly UserAccount _currentUser;
        private readonly ListBox _roles = new();
        private readonly CheckedListBox _permissions = new();
        private readonly Label _description = new();
        private readonly Button _rename = new();
        private readonly Button _delete = new();
        private readonly Button _save = new();

        internal RoleManagementForm(UserAccountService service, UserAccount currentUser)
        {
            _service = service;
            _currentUser = currentUser;
            // The check runs before any UI is built, so an unauthorized caller gets an exception
            // instead of a window.
            if (!_service.IsSuperAdministrator(currentUser.UserId))
            {
                throw new UnauthorizedAccessException("只有超级管理员可以管理角色和权限。");
            }
            Text = "角色管理";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(720, 440);
            ClientSize = new Size(780, 500);
            Font = new Font("Microsoft YaHei UI", 9F);
            BuildUi();
            // Roles load on Shown rather than in the constructor; selecting a role there fires
            // SelectedIndexChanged, which fills the permission list.
            Shown += (_, _) => RefreshRoles();
        }

        /// <summary>
        /// Null when nothing is selected.
        /// </summary>
        private AccountRole? SelectedRole => _roles.SelectedItem as AccountRole;

        private void BuildUi()
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(14),
                ColumnCount = 2,
                RowCount = 3
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 36));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 64));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
            layout.Controls.Add(
                new Label { Text = "角色", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            layout.Controls.Add(
                new Label { Text = "权限（勾选后点击“保存权限”）", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft },
                1, 0);
            _roles.Dock = DockStyle.Fill;
            _roles.DisplayMember = nameof(AccountRole.Name);
            _roles.SelectedIndexChanged += (_, _) => LoadSelectedRole();
            layout.Controls.Add(_roles, 0, 1);

            var right = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            _permissions.Dock = DockStyle.Fill;
            _permissions.CheckOnClick = true;
            _permissions.DisplayMember = nameof(AccountPermission.Name);
            // ItemCheck fires before the check state changes, so forcing NewValue back to
            // Unchecked cancels the click. For any role other than super administrator, this
            // refuses to check the three reserved permissions. Unchecking is never blocked.
            _permissions.ItemCheck += (_, eventArgs) =>
            {
                if (eventArgs.NewValue == CheckState.Checked &&
                    SelectedRole?.RoleId != BuiltInAccountRoles.SuperAdministratorRoleId &&
                    _permissions.Items[eventArgs.Index] is AccountPermission permission &&
                    IsSuperAdministratorOnly(permission))
                {
                    eventArgs.NewValue = CheckState.Unchecked;
                    _description.Text = permission.Name + "只允许超级管理员拥有。";
                }
            };
            // Highlighting a permission shows its code and description in the grey label under the
            // list.
            _permissions.SelectedIndexChanged += (_, _) =>
            {
                if (_permissions.SelectedItem is AccountPermission permission)
                {
                    _description.Text = permission.Code + "：" + permission.Description;
                }
            };
            right.Controls.Add(_permissions, 0, 0);
            _description.Dock = DockStyle.Fill;
            _description.Padding = new Padding(4, 6, 4, 0);
            _description.ForeColor = Color.DimGray;
            right.Controls.Add(_description, 0, 1);
            layout.Controls.Add(right, 1, 1);

            var roleButtons = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Padding = new Padding(0, 8, 0, 0)
            };
            // Three equal columns give the add, rename and delete buttons the same width.
            roleButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            roleButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
            roleButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.334F));
            var add = CreateButton("新增角色", (_, _) => AddRole());
            _rename.Text = "改名";
            _rename.Click += (_, _) => RenameRole();
            _delete.Text = "删除";
            _delete.Click += (_, _) => DeleteRole();
            foreach (var button in new[] { add, _rename, _delete })
            {
                button.AutoSize = false;
                button.Dock = DockStyle.Fill;
                button.Margin = new Padding(1);
            }
            roleButtons.Controls.Add(add, 0, 0);
            roleButtons.Controls.Add(_rename, 1, 0);
            roleButtons.Controls.Add(_delete, 2, 0);
            layout.Controls.Add(roleButtons, 0, 2);

            var buttons = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Padding = new Padding(0, 8, 0, 0),
                Margin = Padding.Empty
            };
            // The stretching first column pushes the save and close buttons to the right edge.
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var close = CreateButton("关闭", (_, _) => Close());
            _save.Text = "保存权限";
            _save.AutoSize = true;
            _save.Click += (_, _) => SavePermissions();
            _save.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            buttons.Controls.Add(_save, 1, 0);
            buttons.Controls.Add(close, 2, 0);
            layout.Controls.Add(buttons, 1, 2);
            Controls.Add(layout);
        }

        private static Button CreateButton(string text, EventHandler click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Clearing DataSource before assigning the new list forces the ListBox to rebind, and
        /// DisplayMember is set again afterwards. With no id, or an id FindIndex cannot find (-1),
        /// the first role is selected. For example, after a delete, RefreshRoles() lands on index
        /// 0. Setting SelectedIndex then reloads the permissions through LoadSelectedRole.
        /// </summary>
        private void RefreshRoles(Guid? selectedRoleId = null)
        {
            var roles = _service.ListRoles().ToList();
            _roles.DataSource = null;
            _roles.DataSource = roles;
            _roles.DisplayMember = nameof(AccountRole.Name);
            var index = selectedRoleId.HasValue
                ? roles.FindIndex(role => role.RoleId == selectedRoleId.Value)
                : 0;
            _roles.SelectedIndex = index >= 0 ? index : 0;
        }

        /// <summary>
        /// Rebuilds the checklist from scratch: every known permission is listed, and only those
        /// returned for this role start checked. The label is cleared first, so text left from a
        /// previous role does not linger.
        /// </summary>
        private void LoadSelectedRole()
        {
            var role = SelectedRole;
            _permissions.Items.Clear();
            _description.Text = string.Empty;
            if (role == null)
            {
                return;
            }
            // A set of assigned ids lets each permission be tested with one lookup.
            var assigned = _service.ListRolePermissions(role.RoleId)
                .Select(permission => permission.PermissionId)
                .ToHashSet();
            foreach (var permission in _service.ListPermissions())
            {
                _permissions.Items.Add(permission, assigned.Contains(permission.PermissionId));
            }
            var isSuperAdministrator = role.RoleId == BuiltInAccountRoles.SuperAdministratorRoleId;
            // The super administrator's list and save button are disabled, so its permissions
            // cannot be edited here.
            _permissions.Enabled = !isSuperAdministrator;
            _save.Enabled = !isSuperAdministrator;
            // System roles cannot be renamed. Roles that are system or protected cannot be
            // deleted, and RenameRole and DeleteRole repeat these checks.
            _rename.Enabled = !role.IsSystem;
            _delete.Enabled = !role.IsSystem && !role.IsProtected;
            if (isSuperAdministrator)
            {
                _description.Text = "超级管理员永远拥有当前及以后增加的全部权限。";
            }
        }

        /// <summary>
        /// The editor asks for both code and name. Cancelling does nothing; on success the new role
        /// is selected after the list is rebound.
        /// </summary>
        private void AddRole()
        {
            using var dialog = new RoleEditorDialog("新增角色", includeCode: true);
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            TryExecute(() =>
            {
                var role = _service.CreateRole(_currentUser.UserId, dialog.RoleCode, dialog.RoleName);
                // RefreshRoles runs inside TryExecute, so if CreateRole throws, the list is left
                // as it was.
                RefreshRoles(role.RoleId);
            });
        }

        private void RenameRole()
        {
            // The role is captured before the dialog opens, so the rename and reselection use this
            // role's id.
            var role = SelectedRole;
            if (role == null || role.IsSystem)
            {
                return;
            }
            // Only the name is editable, prefilled with the current one.
            using var dialog = new RoleEditorDialog("修改角色名称", includeCode: false, role.Name);
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            TryExecute(() =>
            {
                _service.UpdateRoleName(_currentUser.UserId, role.RoleId, dialog.RoleName);
                RefreshRoles(role.RoleId);
            });
        }

        /// <summary>
        /// The user must confirm. After the service deletes the role, the list is rebound with the
        /// first role selected.
        /// </summary>
        private void DeleteRole()
        {
            var role = SelectedRole;
            if (role == null || role.IsSystem || role.IsProtected)
            {
                return;
            }
            if (AppMessageBox.Show(this, $"确定删除角色“{role.Name}”？\r\n已分配该角色的用户将失去此角色。",
                    "角色管理", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            TryExecute(() =>
            {
                _service.DeleteRole(_currentUser.UserId, role.RoleId);
                RefreshRoles();
            });
        }

        /// <summary>
        /// Sends the state of every listed permission, checked or not, one service call per item,
        /// rather than only the changed ones. If a call throws partway, the earlier calls have
        /// already gone through and the success message is replaced by the error.
        /// </summary>
        private void SavePermissions()
        {
            var role = SelectedRole;
            if (role == null || role.RoleId == BuiltInAccountRoles.SuperAdministratorRoleId)
            {
                return;
            }
            TryExecute(() =>
            {
                for (var index = 0; index < _permissions.Items.Count; index++)
                {
                    // Items are only ever AccountPermission objects added in LoadSelectedRole, so
                    // the cast matches what was stored.
                    var permission = (AccountPermission)_permissions.Items[index]!;
                    _service.SetRolePermission(_currentUser.UserId, role.RoleId, permission.PermissionId,
                        _permissions.GetItemChecked(index));
                }
                AppMessageBox.Show(this, "角色权限已保存。", "角色管理", MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            });
        }

        /// <summary>
        /// Catches any exception from the action and shows its Message as a warning. Work after the
        /// failing call inside the action, such as a refresh or success message, is skipped.
        /// </summary>
        private void TryExecute(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                AppMessageBox.Show(this, ex.Message, "角色管理", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// These three permission ids are reserved for the super administrator. The ItemCheck guard
        /// uses this to stop them being checked on other roles.
        /// </summary>
        private static bool IsSuperAdministratorOnly(AccountPermission permission)
            => permission.PermissionId == BuiltInAccountPermissions.UserManagePermissionId ||
               permission.PermissionId == BuiltInAccountPermissions.RoleManagePermissionId ||
               permission.PermissionId == BuiltInAccountPermissions.AccountStatusPermissionId;
    }

    /// <summary>
    /// A modal dialog collects a role name and, when includeCode is true, a role code. The caller
    /// reads the trimmed values only after DialogResult.OK.
    /// </summary>
    internal sealed class RoleEditorDialog : Form
    {
        /// <summary>
        /// Null when the dialog was opened without a code field.
        /// </summary>
        private readonly TextBox? _code;
        private readonly TextBox _name = new();

        /// <summary>
        /// Empty string when there is no code field.
        /// </summary>
        internal string RoleCode => _code?.Text.Trim() ?? string.Empty;
        internal string RoleName => _name.Text.Trim();

        internal RoleEditorDialog(string title, bool includeCode, string? initialName = null)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // The extra 44 pixels of height fit the code row. With a code field, y goes 22 to 66
            // to 114, ending at 146 of 180. Without one, it goes 22 to 70, ending at 102 of 136.
            ClientSize = new Size(540, includeCode ? 180 : 136);
            Font = new Font("Microsoft YaHei UI", 9F);
            // Running vertical position. Each row added moves the rows below it down.
            var y = 22;
            if (includeCode)
            {
                Controls.Add(new Label
                    { Text = "角色代码", AutoSize = false, Location = new Point(24, y), Size = new Size(160, 28), TextAlign = ContentAlignment.MiddleLeft });
                _code = new TextBox();
                _code.SetBounds(190, y, 318, 28);
                Controls.Add(_code);
                y += 44;
            }
            Controls.Add(new Label
                { Text = "角色名称", AutoSize = false, Location = new Point(24, y), Size = new Size(160, 28), TextAlign = ContentAlignment.MiddleLeft });
            _name.SetBounds(190, y, 318, 28);
            _name.Text = initialName ?? string.Empty;
            Controls.Add(_name);
            y += 48;
            var ok = new Button { Text = "确定" };
            // Cancel carries DialogResult.Cancel, so clicking it closes the modal dialog directly.
            // OK has none, so it closes only if Confirm's checks pass.
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
            ok.SetBounds(336, y, 82, 32);
            cancel.SetBounds(426, y, 82, 32);
            ok.Click += (_, _) => Confirm();
            Controls.Add(ok);
            Controls.Add(cancel);
            // Enter runs Confirm through the OK button, and Escape cancels.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Whitespace-only input is rejected, so an OK result guarantees non-empty trimmed values.
        /// The code is checked before the name, and only the first failure is reported.
        /// </summary>
        private void Confirm()
        {
            if (_code != null && string.IsNullOrWhiteSpace(_code.Text))
            {
                ShowValidation("角色代码不能为空。", _code);
                return;
            }
            if (string.IsNullOrWhiteSpace(_name.Text))
            {
                ShowValidation("角色名称不能为空。", _name);
                return;
            }
            // Setting DialogResult to OK is what ShowDialog returns to the caller.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// The message box takes the dialog's own title. Focus then returns to the box that failed,
        /// ready for correction.
        /// </summary>
        private void ShowValidation(string message, Control focus)
        {
            AppMessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            focus.Focus();
        }
    }
}
