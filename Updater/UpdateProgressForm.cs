/*
 * A fixed-size dialog starts an update once it is shown and displays its progress in English or
 * Chinese. The update delegate runs on a thread-pool thread and reports through a Progress<T>
 * created on the UI thread, so ApplyProgress runs on the UI thread. While the update runs the
 * window refuses to close. On success it closes itself with exit code 0; on failure it shows the
 * error and a Close button and keeps exit code 1.
 */
namespace SyneRex.Updates;

using System.Drawing;
using System.Windows.Forms;

internal sealed class UpdateProgressForm : Form
{
    private readonly Label _stage = new();
    private readonly Label _percentage = new();
    private readonly Label _details = new();
    private readonly ProgressBar _bar = new();
    private readonly Button _close = new();
    private readonly UpdaterOptions _options;
    private readonly Func<IProgress<UpdateProgress>, Task> _runUpdate;
    /// <summary>
    /// True from the start of RunUpdateAsync until the delegate finishes; while true, FormClosing
    /// cancels every close.
    /// </summary>
    private bool _running;

    /// <summary>
    /// Becomes 0 only after the update delegate completes without throwing, so a close after
    /// failure reports 1.
    /// </summary>
    internal int ExitCode { get; private set; } = 1;

    internal UpdateProgressForm(UpdaterOptions options, Func<IProgress<UpdateProgress>, Task>? runUpdate = null)
    {
        _options = options;
        // A supplied delegate replaces the default UpdateEngine run, which receives no
        // cancellation token.
        _runUpdate = runUpdate ?? (progress =>
            new UpdateEngine(options, progress).RunAsync(CancellationToken.None));
        var english = options.English;
        Text = english ? "Dalbezo MotionPLC Update" : "Dalbezo MotionPLC 升级";
        ClientSize = new(540, 220);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = true;
        Font = new("Microsoft YaHei UI", 10F);

        _stage.SetBounds(22, 22, 420, 32);
        _stage.Font = new(Font, FontStyle.Bold);
        _percentage.SetBounds(440, 22, 78, 32);
        _percentage.TextAlign = ContentAlignment.MiddleRight;
        _bar.SetBounds(22, 68, 496, 24);
        _details.SetBounds(22, 108, 496, 60);
        _details.AutoEllipsis = true;
        _close.SetBounds(408, 174, 110, 32);
        _close.Text = english ? "Close" : "关闭";
        _close.Visible = false;
        _close.Click += (_, _) => Close();
        Controls.AddRange([_stage, _percentage, _bar, _details, _close]);
        // Sets the checking stage and a marquee bar before the form first appears.
        ApplyProgress(new(UpdateStage.CheckingManifest));
        // RunUpdateAsync catches exceptions from the update, so a failed update does not escape
        // this async event handler.
        Shown += async (_, _) => await RunUpdateAsync();
        FormClosing += (_, e) => { if (_running) e.Cancel = true; };
    }

    private async Task RunUpdateAsync()
    {
        _running = true;
        // Created here on the UI thread, so reports from the worker thread are posted back to the
        // UI thread.
        var progress = new Progress<UpdateProgress>(ApplyProgress);
        try
        {
            // Task.Run keeps even the delegate's synchronous part off the UI thread.
            await Task.Run(() => _runUpdate(progress));
            ExitCode = 0;
            // Must be cleared before Close, or the FormClosing handler would cancel it.
            _running = false;
            Close();
        }
        catch (Exception ex)
        {
            _running = false;
            // Shows the exception message as the detail and leaves the window open until the user
            // presses Close.
            ApplyProgress(new(UpdateStage.Failed, Detail: ex.Message));
            _close.Visible = true;
        }
    }

    internal void ApplyProgress(UpdateProgress progress)
    {
        // Reports are posted asynchronously and may arrive after the form is gone; those are
        // dropped.
        if (IsDisposed || Disposing) return;
        var english = _options.English;
        // Any stage not listed, Failed included, shows the failure text.
        _stage.Text = progress.Stage switch
        {
            UpdateStage.CheckingManifest => english ? "Checking signed update information…" : "正在检查签名更新信息…",
            UpdateStage.Downloading => english ? "Downloading update…" : "正在下载更新…",
            UpdateStage.Verifying => english ? "Verifying download…" : "正在校验下载文件…",
            UpdateStage.ClosingHost => english ? "Waiting for Host to close…" : "正在等待 Host 退出…",
            UpdateStage.BackingUp => english ? "Backing up the current version…" : "正在备份当前版本…",
            UpdateStage.Installing => english ? "Installing update…" : "正在安装更新…",
            UpdateStage.ConfirmingStartup => english ? "Confirming new Host startup…" : "正在确认新 Host 启动…",
            UpdateStage.RollingBack => english ? "Restoring the previous version…" : "正在恢复之前的版本…",
            UpdateStage.Completed => english ? "Update completed" : "升级完成",
            _ => english ? "Update failed" : "升级失败",
        };
        var percentage = progress.Percentage;
        _percentage.Text = percentage.HasValue ? $"{percentage.Value}%" : string.Empty;
        // Failed turns the marquee into a static block bar and keeps whatever value it last had.
        _bar.Style = percentage.HasValue || progress.Stage == UpdateStage.Failed
            ? ProgressBarStyle.Blocks
            : ProgressBarStyle.Marquee;
        // The bar's default 0–100 range matches the clamped percentage.
        if (percentage.HasValue) _bar.Value = percentage.Value;
        // During download, Detail is ignored: 5,242,880 of 20,971,520 bytes shows "5.0 / 20.0 MB",
        // using the current culture's decimal separator.
        _details.Text = progress.Stage == UpdateStage.Downloading
            ? $"{progress.DownloadedBytes / 1024.0 / 1024:0.0} / {progress.TotalBytes / 1024.0 / 1024:0.0} MB"
            : progress.Detail ?? (english
                ? "Please keep this window open until the update finishes."
                : "请等待升级完成。 ");
    }
}
