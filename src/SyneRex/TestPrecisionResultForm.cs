/*
 * Dialog that shows a test result: a top label with the host-measured elapsed time and a
 * read-only, word-wrapped, scrollable text box filling the rest. SetResult fills both in English
 * or Chinese.
 */
namespace SyneRex;

/// <summary>检测结果窗口：标题行显示Host计时，详情框完整换行并保持窗口安全尺寸。</summary>
internal sealed class TestPrecisionResultForm : Form {
    private readonly Label _elapsed;
    private readonly TextBox _details;

    internal TestPrecisionResultForm() {
        _elapsed = new Label { Dock = DockStyle.Top, Height = 42, TextAlign = ContentAlignment.MiddleLeft };
        _details = new TextBox {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            BackColor = SystemColors.Window,
            BorderStyle = BorderStyle.FixedSingle
        };
        AutoScaleMode = AutoScaleMode.Font;
        Font = SystemFonts.MessageBoxFont;
        ClientSize = new Size(620, 330);
        MinimumSize = new Size(420, 260);
        Padding = new Padding(16);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MaximizeBox = false;
        // The label is added after the filling text box so it docks first and takes the top strip;
        // the reverse order would let the box cover it.
        Controls.Add(_details);
        Controls.Add(_elapsed);
        WindowSizePolicy.Apply(this);
    }

    internal void SetResult(string details, TimeSpan? elapsed, bool english) {
        Text = english ? "Test Results" : "测试结果";
        _details.Text = details;
        // For example, 1.234 seconds becomes "1.23 s"; the invariant culture always uses a dot
        // separator, and a null time shows "not recorded".
        string elapsedText = elapsed.HasValue ? elapsed.Value.TotalSeconds.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " s" : (english ? "Not recorded" : "未记录");
        _elapsed.Text = (english ? "Elapsed (Host): " : "耗时（Host计时）：") + elapsedText;
        _elapsed.AccessibleDescription = english ? "From command send to MCU result receipt." : "从命令发送到收到MCU结果。";
        // Places the caret at the start with no selection.
        _details.SelectionStart = 0;
        _details.SelectionLength = 0;
    }
}
