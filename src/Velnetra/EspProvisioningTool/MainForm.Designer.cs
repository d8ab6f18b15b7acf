using System.Drawing;
using System.Windows.Forms;

namespace Velnetra.EspProvisioningTool;

partial class MainForm
{
    private void InitializeComponent()
    {
        rootLayoutPanel = new TableLayoutPanel();
        headerPanel = new Panel();
        titleLabel = new Label();
        subtitleLabel = new Label();
        contentLayoutPanel = new TableLayoutPanel();
        connectionGroupBox = new GroupBox();
        connectionLayoutPanel = new TableLayoutPanel();
        comPortLabel = new Label();
        serialPortComboBox = new ComboBox();
        connectSerialButton = new Button();
        hostLabel = new Label();
        hostTextBox = new TextBox();
        refreshButton = new Button();
        openPageButton = new Button();
        statusLabel = new Label();
        connectionStatusLabel = new Label();
        wifiGroupBox = new GroupBox();
        wifiLayoutPanel = new TableLayoutPanel();
        ssidLabel = new Label();
        ssidComboBox = new ComboBox();
        scanButton = new Button();
        wifiNetworksListView = new ListView();
        wifiNameColumnHeader = new ColumnHeader();
        signalColumnHeader = new ColumnHeader();
        securityColumnHeader = new ColumnHeader();
        passwordLabel = new Label();
        passwordTextBox = new TextBox();
        showPasswordCheckBox = new CheckBox();
        progressBar = new ProgressBar();
        stopWifiButton = new Button();
        configureButton = new Button();
        clearButton = new Button();
        logGroupBox = new GroupBox();
        logTextBox = new RichTextBox();
        rootLayoutPanel.SuspendLayout();
        headerPanel.SuspendLayout();
        contentLayoutPanel.SuspendLayout();
        connectionGroupBox.SuspendLayout();
        connectionLayoutPanel.SuspendLayout();
        wifiGroupBox.SuspendLayout();
        wifiLayoutPanel.SuspendLayout();
        logGroupBox.SuspendLayout();
        SuspendLayout();
        // 
        // rootLayoutPanel
        // 
        rootLayoutPanel.ColumnCount = 1;
        rootLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        rootLayoutPanel.Controls.Add(headerPanel, 0, 0);
        rootLayoutPanel.Controls.Add(contentLayoutPanel, 0, 1);
        rootLayoutPanel.Dock = DockStyle.Fill;
        rootLayoutPanel.Location = new Point(0, 0);
        rootLayoutPanel.Margin = new Padding(0);
        rootLayoutPanel.Name = "rootLayoutPanel";
        rootLayoutPanel.RowCount = 2;
        rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F));
        rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        rootLayoutPanel.Size = new Size(820, 650);
        rootLayoutPanel.TabIndex = 0;
        // 
        // headerPanel
        // 
        headerPanel.BackColor = Color.FromArgb(28, 92, 171);
        headerPanel.Controls.Add(titleLabel);
        headerPanel.Controls.Add(subtitleLabel);
        headerPanel.Dock = DockStyle.Fill;
        headerPanel.Location = new Point(0, 0);
        headerPanel.Margin = new Padding(0);
        headerPanel.Name = "headerPanel";
        headerPanel.Padding = new Padding(20, 7, 20, 7);
        headerPanel.Size = new Size(820, 44);
        headerPanel.TabIndex = 0;
        // 
        // titleLabel
        // 
        titleLabel.AutoSize = true;
        titleLabel.Font = new Font("Microsoft YaHei UI", 13F, FontStyle.Bold);
        titleLabel.ForeColor = Color.White;
        titleLabel.Location = new Point(20, 9);
        titleLabel.Name = "titleLabel";
        titleLabel.Size = new Size(174, 25);
        titleLabel.TabIndex = 0;
        titleLabel.Text = "ESP Wi-Fi 配置工具";
        // 
        // subtitleLabel
        // 
        subtitleLabel.AutoSize = true;
        subtitleLabel.ForeColor = Color.FromArgb(220, 234, 250);
        subtitleLabel.Location = new Point(20, 36);
        subtitleLabel.Name = "subtitleLabel";
        subtitleLabel.Size = new Size(304, 20);
        subtitleLabel.TabIndex = 1;
        subtitleLabel.Text = "ESP-01S / ESP32-C3 · HTTP 配网 · TCP 串口桥";
        // 
        // contentLayoutPanel
        // 
        contentLayoutPanel.ColumnCount = 1;
        contentLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        contentLayoutPanel.Controls.Add(connectionGroupBox, 0, 0);
        contentLayoutPanel.Controls.Add(wifiGroupBox, 0, 1);
        contentLayoutPanel.Controls.Add(logGroupBox, 0, 2);
        contentLayoutPanel.Dock = DockStyle.Fill;
        contentLayoutPanel.Location = new Point(0, 44);
        contentLayoutPanel.Margin = new Padding(0);
        contentLayoutPanel.Name = "contentLayoutPanel";
        contentLayoutPanel.Padding = new Padding(18);
        contentLayoutPanel.RowCount = 3;
        contentLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 170F));
        contentLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 286F));
        contentLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        contentLayoutPanel.Size = new Size(820, 606);
        contentLayoutPanel.TabIndex = 1;
        // 
        // connectionGroupBox
        // 
        connectionGroupBox.BackColor = Color.White;
        connectionGroupBox.Controls.Add(connectionLayoutPanel);
        connectionGroupBox.Dock = DockStyle.Fill;
        connectionGroupBox.Location = new Point(21, 21);
        connectionGroupBox.Name = "connectionGroupBox";
        connectionGroupBox.Padding = new Padding(8);
        connectionGroupBox.Size = new Size(778, 144);
        connectionGroupBox.TabIndex = 0;
        connectionGroupBox.TabStop = false;
        connectionGroupBox.Text = "ESP 连接";
        // 
        // connectionLayoutPanel
        // 
        connectionLayoutPanel.ColumnCount = 4;
        connectionLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95F));
        connectionLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        connectionLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112F));
        connectionLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 142F));
        connectionLayoutPanel.Controls.Add(comPortLabel, 0, 0);
        connectionLayoutPanel.Controls.Add(serialPortComboBox, 1, 0);
        connectionLayoutPanel.Controls.Add(connectSerialButton, 3, 0);
        connectionLayoutPanel.Controls.Add(hostLabel, 0, 1);
        connectionLayoutPanel.Controls.Add(hostTextBox, 1, 1);
        connectionLayoutPanel.Controls.Add(refreshButton, 2, 1);
        connectionLayoutPanel.Controls.Add(openPageButton, 3, 1);
        connectionLayoutPanel.Controls.Add(statusLabel, 0, 2);
        connectionLayoutPanel.Controls.Add(connectionStatusLabel, 1, 2);
        connectionLayoutPanel.Dock = DockStyle.Fill;
        connectionLayoutPanel.Location = new Point(8, 25);
        connectionLayoutPanel.Name = "connectionLayoutPanel";
        connectionLayoutPanel.Padding = new Padding(10, 8, 10, 8);
        connectionLayoutPanel.RowCount = 3;
        connectionLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        connectionLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        connectionLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        connectionLayoutPanel.Size = new Size(762, 111);
        connectionLayoutPanel.TabIndex = 0;
        // 
        // comPortLabel
        // 
        comPortLabel.Anchor = AnchorStyles.Left;
        comPortLabel.AutoSize = true;
        comPortLabel.Location = new Point(13, 17);
        comPortLabel.Name = "comPortLabel";
        comPortLabel.Size = new Size(76, 20);
        comPortLabel.TabIndex = 0;
        comPortLabel.Text = "ESP 串口（COM）";
        // 
        // serialPortComboBox
        // 
        connectionLayoutPanel.SetColumnSpan(serialPortComboBox, 2);
        serialPortComboBox.Dock = DockStyle.Fill;
        serialPortComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        serialPortComboBox.FormattingEnabled = true;
        serialPortComboBox.Location = new Point(108, 11);
        serialPortComboBox.Name = "serialPortComboBox";
        serialPortComboBox.Size = new Size(499, 27);
        serialPortComboBox.TabIndex = 1;
        // 
        // connectSerialButton
        // 
        connectSerialButton.BackColor = Color.FromArgb(28, 112, 201);
        connectSerialButton.Dock = DockStyle.Fill;
        connectSerialButton.FlatAppearance.BorderSize = 0;
        connectSerialButton.FlatStyle = FlatStyle.Flat;
        connectSerialButton.ForeColor = Color.White;
        connectSerialButton.Location = new Point(614, 12);
        connectSerialButton.Margin = new Padding(4);
        connectSerialButton.Name = "connectSerialButton";
        connectSerialButton.Size = new Size(134, 30);
        connectSerialButton.TabIndex = 2;
        connectSerialButton.Text = "自动检测 ESP";
        connectSerialButton.UseVisualStyleBackColor = false;
        // 
        // hostLabel
        // 
        hostLabel.Anchor = AnchorStyles.Left;
        hostLabel.AutoSize = true;
        hostLabel.Location = new Point(13, 55);
        hostLabel.Name = "hostLabel";
        hostLabel.Size = new Size(77, 20);
        hostLabel.TabIndex = 4;
        hostLabel.Text = "HTTP 地址";
        // 
        // hostTextBox
        // 
        hostTextBox.Dock = DockStyle.Fill;
        hostTextBox.Location = new Point(108, 49);
        hostTextBox.Name = "hostTextBox";
        hostTextBox.Size = new Size(387, 24);
        hostTextBox.TabIndex = 5;
        hostTextBox.Text = "192.168.77.1";
        // 
        // refreshButton
        // 
        refreshButton.BackColor = Color.FromArgb(28, 112, 201);
        refreshButton.Dock = DockStyle.Fill;
        refreshButton.FlatAppearance.BorderSize = 0;
        refreshButton.FlatStyle = FlatStyle.Flat;
        refreshButton.ForeColor = Color.White;
        refreshButton.Location = new Point(502, 50);
        refreshButton.Margin = new Padding(4);
        refreshButton.Name = "refreshButton";
        refreshButton.Size = new Size(104, 30);
        refreshButton.TabIndex = 6;
        refreshButton.Text = "刷新状态";
        refreshButton.UseVisualStyleBackColor = false;
        // 
        // openPageButton
        // 
        openPageButton.BackColor = Color.FromArgb(93, 106, 120);
        openPageButton.Dock = DockStyle.Fill;
        openPageButton.FlatAppearance.BorderSize = 0;
        openPageButton.FlatStyle = FlatStyle.Flat;
        openPageButton.ForeColor = Color.White;
        openPageButton.Location = new Point(614, 50);
        openPageButton.Margin = new Padding(4);
        openPageButton.Name = "openPageButton";
        openPageButton.Size = new Size(134, 30);
        openPageButton.TabIndex = 7;
        openPageButton.Text = "打开配网页面";
        openPageButton.UseVisualStyleBackColor = false;
        // 
        // statusLabel
        // 
        statusLabel.Anchor = AnchorStyles.Left;
        statusLabel.AutoSize = true;
        statusLabel.Location = new Point(13, 92);
        statusLabel.Name = "statusLabel";
        statusLabel.Size = new Size(65, 20);
        statusLabel.TabIndex = 8;
        statusLabel.Text = "连接状态";
        // 
        // connectionStatusLabel
        // 
        connectionStatusLabel.Anchor = AnchorStyles.Left;
        connectionStatusLabel.AutoSize = true;
        connectionLayoutPanel.SetColumnSpan(connectionStatusLabel, 3);
        connectionStatusLabel.ForeColor = Color.DimGray;
        connectionStatusLabel.Location = new Point(108, 92);
        connectionStatusLabel.Name = "connectionStatusLabel";
        connectionStatusLabel.Size = new Size(94, 20);
        connectionStatusLabel.TabIndex = 9;
        connectionStatusLabel.Text = "尚未连接 ESP";
        // 
        // wifiGroupBox
        // 
        wifiGroupBox.BackColor = Color.White;
        wifiGroupBox.Controls.Add(wifiLayoutPanel);
        wifiGroupBox.Dock = DockStyle.Fill;
        wifiGroupBox.Location = new Point(21, 171);
        wifiGroupBox.Name = "wifiGroupBox";
        wifiGroupBox.Padding = new Padding(8);
        wifiGroupBox.Size = new Size(778, 280);
        wifiGroupBox.TabIndex = 1;
        wifiGroupBox.TabStop = false;
        wifiGroupBox.Text = "路由器 Wi-Fi";
        // 
        // wifiLayoutPanel
        // 
        wifiLayoutPanel.ColumnCount = 4;
        wifiLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95F));
        wifiLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        wifiLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112F));
        wifiLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 142F));
        wifiLayoutPanel.Controls.Add(ssidLabel, 0, 0);
        wifiLayoutPanel.Controls.Add(ssidComboBox, 1, 0);
        wifiLayoutPanel.Controls.Add(scanButton, 3, 0);
        wifiLayoutPanel.Controls.Add(wifiNetworksListView, 0, 1);
        wifiLayoutPanel.Controls.Add(passwordLabel, 0, 2);
        wifiLayoutPanel.Controls.Add(passwordTextBox, 1, 2);
        wifiLayoutPanel.Controls.Add(showPasswordCheckBox, 3, 2);
        wifiLayoutPanel.Controls.Add(progressBar, 1, 3);
        wifiLayoutPanel.Controls.Add(stopWifiButton, 0, 4);
        wifiLayoutPanel.Controls.Add(configureButton, 1, 4);
        wifiLayoutPanel.Controls.Add(clearButton, 3, 4);
        wifiLayoutPanel.Dock = DockStyle.Fill;
        wifiLayoutPanel.Location = new Point(8, 25);
        wifiLayoutPanel.Name = "wifiLayoutPanel";
        wifiLayoutPanel.Padding = new Padding(10, 8, 10, 8);
        wifiLayoutPanel.RowCount = 5;
        wifiLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
        wifiLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 93F));
        wifiLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
        wifiLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
        wifiLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        wifiLayoutPanel.Size = new Size(762, 247);
        wifiLayoutPanel.TabIndex = 0;
        // 
        // ssidLabel
        // 
        ssidLabel.Anchor = AnchorStyles.Left;
        ssidLabel.AutoSize = true;
        ssidLabel.Location = new Point(13, 18);
        ssidLabel.Name = "ssidLabel";
        ssidLabel.Size = new Size(76, 20);
        ssidLabel.TabIndex = 0;
        ssidLabel.Text = "Wi-Fi 名称";
        // 
        // ssidComboBox
        // 
        ssidComboBox.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        ssidComboBox.AutoCompleteSource = AutoCompleteSource.ListItems;
        wifiLayoutPanel.SetColumnSpan(ssidComboBox, 2);
        ssidComboBox.Dock = DockStyle.Fill;
        ssidComboBox.FormattingEnabled = true;
        ssidComboBox.Location = new Point(108, 11);
        ssidComboBox.Name = "ssidComboBox";
        ssidComboBox.Size = new Size(499, 27);
        ssidComboBox.TabIndex = 1;
        // 
        // scanButton
        // 
        scanButton.BackColor = Color.FromArgb(28, 112, 201);
        scanButton.Dock = DockStyle.Fill;
        scanButton.FlatAppearance.BorderSize = 0;
        scanButton.FlatStyle = FlatStyle.Flat;
        scanButton.ForeColor = Color.White;
        scanButton.Location = new Point(614, 12);
        scanButton.Margin = new Padding(4);
        scanButton.Name = "scanButton";
        scanButton.Size = new Size(134, 32);
        scanButton.TabIndex = 2;
        scanButton.Text = "扫描 Wi-Fi";
        scanButton.UseVisualStyleBackColor = false;
        // 
        // wifiNetworksListView
        // 
        wifiNetworksListView.Columns.AddRange(new ColumnHeader[] { wifiNameColumnHeader, signalColumnHeader, securityColumnHeader });
        wifiLayoutPanel.SetColumnSpan(wifiNetworksListView, 4);
        wifiNetworksListView.Dock = DockStyle.Fill;
        wifiNetworksListView.FullRowSelect = true;
        wifiNetworksListView.GridLines = true;
        wifiNetworksListView.Location = new Point(13, 51);
        wifiNetworksListView.MultiSelect = false;
        wifiNetworksListView.Name = "wifiNetworksListView";
        wifiNetworksListView.Size = new Size(736, 87);
        wifiNetworksListView.TabIndex = 3;
        wifiNetworksListView.UseCompatibleStateImageBehavior = false;
        wifiNetworksListView.View = View.Details;
        // 
        // wifiNameColumnHeader
        // 
        wifiNameColumnHeader.Text = "无线网络名称 (SSID)";
        wifiNameColumnHeader.Width = 420;
        // 
        // signalColumnHeader
        // 
        signalColumnHeader.Text = "信号";
        signalColumnHeader.Width = 120;
        // 
        // securityColumnHeader
        // 
        securityColumnHeader.Text = "安全";
        securityColumnHeader.Width = 150;
        // 
        // passwordLabel
        // 
        passwordLabel.Anchor = AnchorStyles.Left;
        passwordLabel.AutoSize = true;
        passwordLabel.Location = new Point(13, 151);
        passwordLabel.Name = "passwordLabel";
        passwordLabel.Size = new Size(76, 20);
        passwordLabel.TabIndex = 4;
        passwordLabel.Text = "Wi-Fi 密码";
        // 
        // passwordTextBox
        // 
        wifiLayoutPanel.SetColumnSpan(passwordTextBox, 2);
        passwordTextBox.Dock = DockStyle.Fill;
        passwordTextBox.Location = new Point(108, 144);
        passwordTextBox.Name = "passwordTextBox";
        passwordTextBox.Size = new Size(499, 24);
        passwordTextBox.TabIndex = 5;
        passwordTextBox.UseSystemPasswordChar = true;
        // 
        // showPasswordCheckBox
        // 
        showPasswordCheckBox.Anchor = AnchorStyles.Left;
        showPasswordCheckBox.AutoSize = true;
        showPasswordCheckBox.Location = new Point(613, 149);
        showPasswordCheckBox.Name = "showPasswordCheckBox";
        showPasswordCheckBox.Size = new Size(84, 24);
        showPasswordCheckBox.TabIndex = 6;
        showPasswordCheckBox.Text = "显示密码";
        showPasswordCheckBox.UseVisualStyleBackColor = true;
        // 
        // progressBar
        // 
        wifiLayoutPanel.SetColumnSpan(progressBar, 3);
        progressBar.Dock = DockStyle.Fill;
        progressBar.Location = new Point(108, 184);
        progressBar.MarqueeAnimationSpeed = 25;
        progressBar.Name = "progressBar";
        progressBar.Size = new Size(641, 20);
        progressBar.Style = ProgressBarStyle.Marquee;
        progressBar.TabIndex = 7;
        progressBar.Visible = false;
        // 
        // stopWifiButton
        // 
        stopWifiButton.BackColor = Color.FromArgb(216, 126, 24);
        stopWifiButton.Dock = DockStyle.Fill;
        stopWifiButton.Enabled = false;
        stopWifiButton.FlatAppearance.BorderSize = 0;
        stopWifiButton.FlatStyle = FlatStyle.Flat;
        stopWifiButton.ForeColor = Color.White;
        stopWifiButton.Location = new Point(14, 211);
        stopWifiButton.Margin = new Padding(4);
        stopWifiButton.Name = "stopWifiButton";
        stopWifiButton.Size = new Size(87, 34);
        stopWifiButton.TabIndex = 9;
        stopWifiButton.Text = "停止/断开";
        stopWifiButton.UseVisualStyleBackColor = false;
        // 
        // configureButton
        // 
        configureButton.BackColor = Color.FromArgb(28, 112, 201);
        wifiLayoutPanel.SetColumnSpan(configureButton, 2);
        configureButton.Dock = DockStyle.Fill;
        configureButton.FlatAppearance.BorderSize = 0;
        configureButton.FlatStyle = FlatStyle.Flat;
        configureButton.ForeColor = Color.White;
        configureButton.Location = new Point(109, 211);
        configureButton.Margin = new Padding(4);
        configureButton.Name = "configureButton";
        configureButton.Size = new Size(497, 34);
        configureButton.TabIndex = 8;
        configureButton.Text = "连接并保存 Wi-Fi";
        configureButton.UseVisualStyleBackColor = false;
        // 
        // clearButton
        // 
        clearButton.BackColor = Color.FromArgb(190, 54, 52);
        clearButton.Dock = DockStyle.Fill;
        clearButton.FlatAppearance.BorderSize = 0;
        clearButton.FlatStyle = FlatStyle.Flat;
        clearButton.ForeColor = Color.White;
        clearButton.Location = new Point(614, 211);
        clearButton.Margin = new Padding(4);
        clearButton.Name = "clearButton";
        clearButton.Size = new Size(134, 34);
        clearButton.TabIndex = 10;
        clearButton.Text = "清除网络配置";
        clearButton.UseVisualStyleBackColor = false;
        // 
        // logGroupBox
        // 
        logGroupBox.BackColor = Color.White;
        logGroupBox.Controls.Add(logTextBox);
        logGroupBox.Dock = DockStyle.Fill;
        logGroupBox.Location = new Point(21, 457);
        logGroupBox.Name = "logGroupBox";
        logGroupBox.Padding = new Padding(12, 24, 12, 12);
        logGroupBox.Size = new Size(778, 128);
        logGroupBox.TabIndex = 2;
        logGroupBox.TabStop = false;
        logGroupBox.Text = "运行信息";
        // 
        // logTextBox
        // 
        logTextBox.BackColor = Color.White;
        logTextBox.BorderStyle = BorderStyle.FixedSingle;
        logTextBox.Dock = DockStyle.Fill;
        logTextBox.Font = new Font("Consolas", 10F);
        logTextBox.Location = new Point(12, 41);
        logTextBox.Name = "logTextBox";
        logTextBox.ReadOnly = true;
        logTextBox.Size = new Size(754, 75);
        logTextBox.TabIndex = 0;
        logTextBox.Text = "";
        // 
        // MainForm
        // 
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.FromArgb(245, 247, 250);
        ClientSize = new Size(820, 650);
        Controls.Add(rootLayoutPanel);
        Font = new Font("Microsoft YaHei UI", 10F);
        MinimumSize = new Size(760, 640);
        Name = "MainForm";
        StartPosition = FormStartPosition.CenterScreen;
        Text = "VELNETRA ESP Wi-Fi 配置工具";
        rootLayoutPanel.ResumeLayout(false);
        headerPanel.ResumeLayout(false);
        headerPanel.PerformLayout();
        contentLayoutPanel.ResumeLayout(false);
        connectionGroupBox.ResumeLayout(false);
        connectionLayoutPanel.ResumeLayout(false);
        connectionLayoutPanel.PerformLayout();
        wifiGroupBox.ResumeLayout(false);
        wifiLayoutPanel.ResumeLayout(false);
        wifiLayoutPanel.PerformLayout();
        logGroupBox.ResumeLayout(false);
        ResumeLayout(false);
    }
}
