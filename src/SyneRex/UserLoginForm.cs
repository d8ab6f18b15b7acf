/*
 * Shows a fixed-size sign-in window that collects a user name and password, checks them through
 * the account service, and reports the outcome through the form's DialogResult and
 * AuthenticatedUser. The constructor builds a two-column layout from BuildBrandPanel and
 * BuildCredentialPanel, then adds the login and exit buttons into the credential column, so the
 * panels must exist before the buttons are placed. TryLogin runs on each login click or Enter
 * press. On success it stores the account and returns OK; otherwise it counts the failure in
 * _attempts and cancels the dialog once the allowed attempts are used up.
 */
namespace SyneRex;

/// <summary>启动登录窗口；最多允许 5 次密码错误。</summary>
internal sealed class UserLoginForm : Form {
    /// <summary>
    /// TryLogin compares this limit against _attempts, and both the countdown message and the
    /// lockout come from it.
    /// </summary>
    private const int MaximumAttempts = 5;
    internal const string LoginWindowTitle = "Dalbezo MotionPLC 登录";
    internal const string DefaultLoginUserName = "Administrator";
    private static readonly Color BrandNavy = Color.FromArgb(10, 38, 82);
    private static readonly Color BrandBlue = Color.FromArgb(20, 112, 222);
    private static readonly Color Surface = Color.FromArgb(247, 249, 252);
    private static readonly Color TextMain = Color.FromArgb(25, 39, 58);
    private static readonly Color TextMuted = Color.FromArgb(102, 116, 135);
    private readonly Dalbezo.Accounts.UserAccountService _service;
    private readonly TextBox _userName = new();
    private readonly TextBox _password = new();
    private readonly Label _message = new();
    private readonly PictureBox _logo = new();
    /// <summary>
    /// Counts failures since the form was created and is never reset. It is not increased when
    /// Authenticate throws, because the catch is reached before the increment.
    /// </summary>
    private int _attempts;

    /// <summary>
    /// Stays null unless a login succeeds.
    /// </summary>
    internal Dalbezo.Accounts.UserAccount? AuthenticatedUser { get; private set; }

    internal UserLoginForm(Dalbezo.Accounts.UserAccountService service) {
        _service = service;
        Text = LoginWindowTitle;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = true;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new(650, 390);
        Font = new Font("Microsoft YaHei UI", 9F);
        BackColor = Surface;
        Icon = AppBranding.LoadIcon();
        var layout = new TableLayoutPanel {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = Surface
        };
        // The brand column is fixed at 250 pixels and the credential column takes the rest, which
        // leaves 400 pixels at the 650-pixel client width.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.Controls.Add(BuildBrandPanel(), 0, 0);
        layout.Controls.Add(BuildCredentialPanel(), 1, 0);
        Controls.Add(layout);

        _userName.Text = DefaultLoginUserName;
        // The default user name is kept out of localization so it is never translated.
        AppLocalization.ExcludeText(_userName);
        // The login button sets no DialogResult, so clicking it does not close the form by itself;
        // TryLogin decides whether to close.
        var login = new Button { Text = "登  录", FlatStyle = FlatStyle.Flat, BackColor = BrandBlue, ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold) };
        login.FlatAppearance.BorderSize = 0;
        // Clicking exit gives the dialog a Cancel result, which is the same result a lockout
        // produces, so callers cannot tell the two apart by the result alone.
        var cancel = new Button { Text = "退  出", DialogResult = DialogResult.Cancel, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = TextMain };
        cancel.FlatAppearance.BorderColor = Color.FromArgb(190, 200, 212);
        // These bounds are in the credential panel's coordinates. The exit button ends at 263 + 90
        // = 353, the same right edge as the inputs, which start at 40 with width 313.
        login.SetBounds(141, 326, 110, 38);
        cancel.SetBounds(263, 326, 90, 38);
        login.Click += (_, _) => TryLogin();
        // The credential panel sits in column 1, row 0, so the buttons are added there and placed
        // by absolute bounds inside it.
        var actions = layout.GetControlFromPosition(1, 0)!;
        actions.Controls.Add(login);
        actions.Controls.Add(cancel);
        // Enter triggers the login button and Escape triggers the exit button.
        AcceptButton = login;
        CancelButton = cancel;
        // Focus goes to the password once the form is shown, because the user name is prefilled.
        Shown += (_, _) => {
            _password.Focus();
            _password.SelectAll();
        };
    }

    private Control BuildBrandPanel() {
        var left = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = BrandNavy };
        left.Controls.Add(new Panel { BackColor = BrandBlue, Dock = DockStyle.Left, Width = 7 });

        // The badge spans 31 to 219 in the 250-pixel column, which leaves 31 pixels on each side.
        var logoBadge = new Panel { BackColor = Color.White, Location = new(31, 48), Size = new(188, 105) };
        _logo.Dock = DockStyle.Fill;
        _logo.Padding = new Padding(8);
        _logo.BackColor = Color.White;
        _logo.SizeMode = PictureBoxSizeMode.Zoom;
        _logo.Image = AppBranding.LoadLogoImage();
        logoBadge.Controls.Add(_logo);
        left.Controls.Add(logoBadge);
        left.Controls.Add(new Label {
            Text = "Dalbezo\nMotionPLC",
            AutoSize = false,
            Location = new(20, 178),
            Size = new(220, 68),
            TextAlign = ContentAlignment.TopCenter,
            ForeColor = Color.White,
            Font = new("Segoe UI", 17F, FontStyle.Bold)
        });
        left.Controls.Add(new Label {
            Text = "设备管理 · 配置 · 编程",
            AutoSize = false,
            Location = new(14, 248),
            Size = new(222, 42),
            TextAlign = ContentAlignment.TopCenter,
            ForeColor = Color.FromArgb(190, 210, 238),
            Font = new("Microsoft YaHei UI", 9F)
        });
        left.Controls.Add(new Label {
            Text = "VERSION  " + Application.ProductVersion.Split('+')[0],
            AutoSize = false,
            Location = new(10, 330),
            Size = new(230, 42),
            TextAlign = ContentAlignment.TopCenter,
            ForeColor = Color.FromArgb(137, 166, 205),
            Font = new("Segoe UI", 8F, FontStyle.Bold)
        });
        return left;
    }

    private Control BuildCredentialPanel() {
        var right = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Surface };
        right.Controls.Add(new Label {
            Text = "欢迎登录",
            AutoSize = false,
            Location = new(38, 32),
            Size = new(315, 42),
            ForeColor = TextMain,
            Font = new("Microsoft YaHei UI", 20F, FontStyle.Bold)
        });
        right.Controls.Add(new Label {
            Text = AppLocalization.Text("请输入用户名和密码进入设备管理系统", "Enter Your User Name And Password To Open Device Management"),
            AutoSize = false,
            Location = new(40, 76),
            Size = new(315, 42),
            ForeColor = TextMuted
        });
        // Each field label sits 25 pixels above its input. The password input ends at 222 + 36 =
        // 258, just above the checkbox at 266.
        right.Controls.Add(FieldLabel("用户名", 40, 116));
        ConfigureInput(_userName, 40, 141);
        right.Controls.Add(_userName);
        right.Controls.Add(FieldLabel("密码", 40, 197));
        ConfigureInput(_password, 40, 222);
        // The placeholder text shows only while the password box is empty.
        _password.PlaceholderText = "请输入密码";
        _password.UseSystemPasswordChar = true;
        right.Controls.Add(_password);

        var showPassword = new CheckBox { Text = "显示密码", AutoSize = true, Location = new(40, 266), ForeColor = TextMuted };
        // Ticking the box shows the password in plain text; unticking masks it again.
        showPassword.CheckedChanged += (_, _) => _password.UseSystemPasswordChar = !showPassword.Checked;
        right.Controls.Add(showPassword);
        // The message label has the same width as the inputs. AutoEllipsis trims long texts
        // instead of letting them wrap past the 30-pixel height.
        _message.SetBounds(40, 292, 313, 30);
        _message.ForeColor = Color.FromArgb(184, 54, 54);
        _message.AutoEllipsis = true;
        right.Controls.Add(_message);
        return right;
    }

    private static Label FieldLabel(string text, int x, int y) =>
        new() { Text = text, AutoSize = true, Location = new(x, y), ForeColor = TextMain, Font = new("Microsoft YaHei UI", 9F, FontStyle.Bold) };

    /// <summary>
    /// Gives both text boxes the same size, border, colours and font; only the position differs
    /// between callers.
    /// </summary>
    private static void ConfigureInput(TextBox input, int x, int y) {
        input.SetBounds(x, y, 313, 36);
        input.BorderStyle = BorderStyle.FixedSingle;
        input.BackColor = Color.White;
        input.ForeColor = TextMain;
        input.Font = new("Microsoft YaHei UI", 10F);
    }

    private void TryLogin() {
        // If Authenticate throws, the attempt count is skipped and only the message is shown, so
        // the form stays open for another try.
        try {
            var result = _service.Authenticate(_userName.Text, _password.Text);
            // Success stores the account before closing so the caller reads AuthenticatedUser only
            // with an OK result.
            if (result.Succeeded) { AuthenticatedUser = result.User; DialogResult = DialogResult.OK; Close(); return; }
            _attempts++;
            // Counts every failure, including a disabled user; with 5 allowed, the fifth failure
            // leaves 0 and closes the host.
            int remaining = MaximumAttempts - _attempts;
            // A disabled account gets its own message instead of the remaining-attempts count, but
            // still uses up an attempt.
            _message.Text = result.Status == Dalbezo.Accounts.AuthenticationStatus.Disabled
                ? "该用户已停用。"
                : $"密码错误，还可尝试 {remaining} 次。";
            // The password is cleared and refocused after each failure so the next attempt starts
            // from an empty field.
            _password.Clear();
            _password.Focus();
            // Reaching zero cancels the dialog, which the caller can treat as an exit; remaining
            // never goes below zero because the form closes here.
            if (remaining <= 0) { AppMessageBox.Show(this, "登录失败次数过多，Host 将退出。", LoginWindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); DialogResult = DialogResult.Cancel; Close(); }
        }
        catch (Exception ex) { AppMessageBox.Show(this, "登录失败：" + ex.Message, LoginWindowTitle, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
