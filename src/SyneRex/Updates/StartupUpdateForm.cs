namespace SyneRex.Updates;

/// <summary>
/// Checks for updates and, when a Host update can be installed, shows it (versions, release date
/// and notes) and offers to start the updater.
/// </summary>
internal sealed class StartupUpdateForm : Form
{
    private readonly Label _message = new();
    private readonly Label _versions = new();
    private readonly TextBox _releaseNotes = new();
    private readonly Button _update = new();
    private readonly Button _later = new();

    internal StartupUpdateForm()
    {
        Text = AppLocalization.Text("软件升级", "Software update");
        ClientSize = new(520, 320);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = new("Microsoft YaHei UI", 10F);

        _message.SetBounds(20, 16, 480, 28);
        _message.Font = new(Font, FontStyle.Bold);
        _versions.SetBounds(20, 48, 480, 44);
        _releaseNotes.SetBounds(20, 96, 480, 168);
        _releaseNotes.Multiline = true;
        _releaseNotes.ReadOnly = true;
        _releaseNotes.ScrollBars = ScrollBars.Vertical;
        _releaseNotes.TabStop = false;
        _update.SetBounds(270, 276, 120, 32);
        _update.Text = AppLocalization.Text("立即升级", "Update now");
        _update.DialogResult = DialogResult.OK;
        _later.SetBounds(400, 276, 100, 32);
        _later.Text = AppLocalization.Text("稍后", "Later");
        _later.DialogResult = DialogResult.Cancel;
        AcceptButton = _update;
        CancelButton = _later;
        Controls.AddRange([_message, _versions, _releaseNotes, _update, _later]);
    }

    /// <summary>
    /// Null when the check itself failed.
    /// </summary>
    internal UpdateCheckResult? CheckResult { get; private set; }

    /// <summary>
    /// True once the user chose to update and the updater was started.
    /// </summary>
    internal bool UpdateStarted { get; private set; }

    internal async Task CheckAndShowIfNeededAsync(IWin32Window owner)
    {
        var coordinator = new UpdateCoordinator(owner);
        CheckResult = await coordinator.CheckDetailedAsync(_ => { });
        if (!AutomaticUpdateChecker.IsEligibleHostUpdate(CheckResult))
        {
            return;
        }

        UpdateCheckResult result = CheckResult!;
        _message.Text = result.Message;
        _versions.Text = AppLocalization.Text(
            $"当前版本 V{result.CurrentVersion}，新版本 V{result.LatestVersion}（发布于 {result.Manifest?.PublishedUtc:yyyy-MM-dd}）",
            $"Current V{result.CurrentVersion}, new V{result.LatestVersion} (published {result.Manifest?.PublishedUtc:yyyy-MM-dd})");
        _releaseNotes.Text = result.Manifest?.ReleaseNotes ?? string.Empty;
        if (ShowDialog(owner) == DialogResult.OK)
        {
            UpdateStarted = coordinator.StartUpdate(result);
        }
    }
}
