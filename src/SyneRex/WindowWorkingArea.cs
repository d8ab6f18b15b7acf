using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SyneRex;

/// <summary>
/// 窗口会随显示器 DPI 自动放大：Designer 在当时的 DPI 下布局控件，
/// Form 的自然尺寸会超过工作区，一旦超出工作区，下半部分控件永远触碰不到。
/// 本类在窗口加载及以后、每次 DPI 变化时，把窗口尺寸重新即刻与工作区相适，
/// 并把最小值设为与该 DPI 相适的客户区尺寸。不论窗口怎么变大，都只能停在当前
/// 工作区可见的范围内，不会单边退缩到屏幕外。
/// </summary>
internal static class WindowWorkingArea
{
    /// <summary>
    /// 挂载到窗体：加载、每次 DPI 变化后自动拟合，之后不受 Designer 固化的设计期 DPI 影响。
    /// </summary>
    /// <param name="minimumClientSize">设计期 96 DPI 下的目标客户区最小值；会随当前 DPI 换算，Fit 再换算到工作区大小。</param>
    internal static void Attach(Form form, Size minimumClientSize)
    {
        // Re-entrancy guard: setting Bounds or limits inside Fit raises LocationChanged, ResizeEnd
        // and similar events that would call fit again.
        bool fitting = false;
        var previousArea = Rectangle.Empty;

        void fit(bool center)
        {
            if (fitting || form.IsDisposed) { return; }

            fitting = true;
            try
            {
                // Recorded before fitting so the LocationChanged handler refits only when the form
                // lands on a screen with a different working area.
                previousArea = Screen.FromControl(form).WorkingArea;
                Fit(form, previousArea, minimumClientSize, center);
            }
            finally { fitting = false; }
        }

        // 显示器热插拔/分辨率/任务栏变化时，投递到窗体所在的 UI 线程重新拟合，
        // 保证固定大小窗口不会卡在本不存在的屏幕外坐标。
        void invalidate(object? sender, EventArgs e)
        {
            // BeginInvoke needs a window handle; SystemEvents are raised off the UI thread, so the
            // refit is posted rather than run directly.
            if (form.IsHandleCreated && !form.IsDisposed)
            {
                form.BeginInvoke(() => fit(false));
            }
        }

        form.Load += (_, _) => fit(true);
        form.LocationChanged += (_, _) =>
        {
            // 用户拖动（或焦点变化）确实来自另一个屏幕时，用工作区记录探测。
            if (form.Visible && Screen.FromControl(form).WorkingArea != previousArea)
            {
                fit(false);
            }
        };
        // Mono has no DpiChanged (its WinForms never changes DPI); only .NET Framework hooks it.
        if (Type.GetType("Mono.Runtime") is null) HookDpiChanged(form, () => fit(false));
        form.ResizeEnd += (_, _) => fit(false);
        SystemEvents.DisplaySettingsChanged += invalidate;
        SystemEvents.UserPreferenceChanged += invalidate;
        // SystemEvents are static and would keep the form alive and keep firing after disposal
        // unless unsubscribed here.
        form.Disposed += (_, _) =>
        {
            SystemEvents.DisplaySettingsChanged -= invalidate;
            SystemEvents.UserPreferenceChanged -= invalidate;
        };
    }

    private static void HookDpiChanged(Form form, Action fit) => form.DpiChanged += (_, _) => fit();

    /// <summary>
    /// Control.LogicalToDeviceUnits, which Mono lacks: the size scaled by the form's DPI over 96.
    /// </summary>
    private static Size ScaleToDeviceUnits(Form form, Size size)
    {
        using Graphics graphics = form.CreateGraphics();
        return new Size((int)Math.Round(size.Width * graphics.DpiX / 96F), (int)Math.Round(size.Height * graphics.DpiY / 96F));
    }

    /// <summary>
    /// 将窗体整体纳入工作区：宽/高都不会超出；位置保留原有相对偏移，只在必要时拉回。
    /// </summary>
    internal static Rectangle FitBounds(Rectangle bounds, Rectangle available, bool center)
    {
        int width = Math.Min(bounds.Width, available.Width);
        int height = Math.Min(bounds.Height, available.Height);
        // Clamp upper bound is Right minus width; since width never exceeds available.Width it is
        // never below Left. Example: available 0..1920, width 1280, Left 1000 gives x 640.
        int x = center ? available.Left + (available.Width - width) / 2 : Math.Clamp(bounds.Left, available.Left, available.Right - width);
        int y = center ? available.Top + (available.Height - height) / 2 : Math.Clamp(bounds.Top, available.Top, available.Bottom - height);
        return new Rectangle(x, y, width, height);
    }

    /// <summary>
    /// 工作区既小又保证不小于 <paramref name="minimumClientSize"/>（Form.MinimumSize 含非客户区，故再加上边框与标题栏的差值），
    /// 确保下半部分状态栏/按钮在任何 DPI 下都处于工作区内部。
    /// </summary>
    internal static void Fit(Form form, Rectangle available, Size minimumClientSize, bool center = false)
    {
        // Border and title-bar size at the current DPI, added because MinimumSize covers the whole
        // window while the requirement is for the client area.
        Size chrome = form.Size - form.ClientSize;
        Size minimum = ScaleToDeviceUnits(form, minimumClientSize) + chrome;

        form.MaximumSize = available.Size;
        // Minimum is also capped by the working area so it can never exceed MaximumSize on a small
        // screen.
        form.MinimumSize = new Size(
            Math.Min(minimum.Width, available.Width),
            Math.Min(minimum.Height, available.Height));
        // 已最大化/最小化（WindowState）的窗口由系统布局；只调最小值让系统自己给出适配后的尺寸。
        if (form.WindowState != FormWindowState.Normal) { return; }

        form.Bounds = FitBounds(form.Bounds, available, center);
    }
}
