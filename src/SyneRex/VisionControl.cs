/*
 * Shows camera frames in a fitted, centred view and lets the user draw an ROI, pick a distance and
 * see evaluation overlays, all in full-image pixels. A WinForms timer polls the camera for the
 * latest frame until something freezes the view: a grab from the menu, a drag, or a caller's
 * CaptureForRoiUpdate. SetImage always replaces the Mat and its Bitmap together, and the feature
 * methods cut their ROI out of that Mat. ImageView and ToImage map mouse points into image pixels,
 * and OnPaint applies the same mapping so overlays are stored and drawn in image coordinates.
 */
using SyneRex.Common;
using Mat = OpenCvSharp.Mat;

namespace SyneRex;

/// <summary>
/// Camera view of the vision page: live frames from CameraManager, the ROI the user draws, and the
/// evaluation overlays. Coordinates are full-image pixels.
/// A left drag on the image freezes the frame shown and draws the ROI; Ctrl+click picks the two
/// points of a distance; the context menu grabs a fresh frame or goes back to the live view.
/// </summary>
public class VisionControl : UserControl
{
    /// <summary>Two picked points, their offset and distance.</summary>
    public event Action<double, double, double, double, double, double, double>? OnDistanceCalculated;

    /// <summary>
    /// Raised by ResetView after every ROI, overlay and distance field has been cleared and before
    /// the live frame is shown again.
    /// </summary>
    public event Action? OnResetVision;

    /// <summary>Centre of the feature in the drawn ROI, the ROI and its image.</summary>
    public event Action<int, int, Rectangle, Mat>? OnGetLastestCvCenter;

    // The grab thread keeps the latest frame; the view takes it ten times a second while live.
    private readonly System.Windows.Forms.Timer _liveTimer = new() { Interval = 100 };
    /// <summary>
    /// Features are cut from _image, and _bitmap is its drawn copy; SetImage disposes the old pair
    /// before storing a new one.
    /// </summary>
    private Mat? _image;
    private Bitmap? _bitmap;
    /// <summary>
    /// While true, timer ticks leave the image alone; a grab or a drag sets it and ResetView clears
    /// it.
    /// </summary>
    private bool _frozen;
    /// <summary>
    /// Lets OnMouseUp undo the freeze that OnMouseDown applied when the press turns out to be a
    /// plain click.
    /// </summary>
    private bool _frozenBeforeDrag;
    /// <summary>
    /// Non-null only between a left press without Ctrl and the mouse-up; OnMouseMove uses it to
    /// tell whether a drag is in progress.
    /// </summary>
    private Point? _dragStart;
    private Rectangle _selection;
    private Rectangle _baseRoi;
    /// <summary>
    /// The contour and centre of _overlayFeature are relative to this ROI's top-left corner, so
    /// OnPaint adds its X and Y.
    /// </summary>
    private Rectangle _overlayRoi;
    private RoiFeature? _overlayFeature;
    private DetectRule? _overlayRule;
    private string _resultText = string.Empty;
    private bool _resultPassed;
    /// <summary>
    /// Holds the first Ctrl+click until the second one arrives; _distanceLine keeps the last
    /// completed pair for drawing.
    /// </summary>
    private PointF? _distanceStart;
    private PointF[]? _distanceLine;

    public VisionControl()
    {
        DoubleBuffered = true;
        BackColor = Color.Black;
        ForeColor = Color.White;
        var menu = new ContextMenuStrip();
        // The menu items start with empty text because Opening fills it in, so they follow the
        // current language each time the menu opens.
        var grab = menu.Items.Add(string.Empty, null, (_, _) => CaptureForRoiUpdate());
        var live = menu.Items.Add(string.Empty, null, (_, _) => ResetView());
        menu.Opening += (_, _) =>
        {
            grab.Text = AppLocalization.Text("抓图", "Grab frame");
            live.Text = AppLocalization.Text("实时画面（复位）", "Live view (reset)");
        };
        ContextMenuStrip = menu;
        _liveTimer.Tick += (_, _) => ShowLatestFrame();
        _liveTimer.Start();
    }

    /// <summary>A frame the caller owns, or null when the camera gives none.</summary>
    public Mat GrabOneFrame() => CameraManager.Instance.GetLatestFrame() ?? CameraManager.Instance.GrabOneFrame();

    /// <summary>Freezes a fresh frame as the ROI image; false keeps the old one.</summary>
    public bool CaptureForRoiUpdate()
    {
        Mat frame = GrabOneFrame();
        // On failure the current image and freeze state are left as they were.
        if (frame == null || frame.Empty())
        {
            frame?.Dispose();
            return false;
        }
        // Freezing before SetImage stops the next tick from replacing this frame; the old feature
        // and result text are dropped, and with no feature OnPaint draws no overlay even though
        // _overlayRoi remains.
        _frozen = true;
        _overlayFeature = null;
        _resultText = string.Empty;
        SetImage(frame);
        return true;
    }

    public void ShowBaseRoiRect(Rectangle roiRect)
    {
        _baseRoi = roiRect;
        Invalidate();
    }

    public bool TryGetCurrentRoiResult(out Rectangle roiRect, out RoiFeature feature, out string message)
    {
        roiRect = _selection;
        if (_selection.IsEmpty)
        {
            feature = new RoiFeature();
            message = AppLocalization.Text("请先在图像上框选ROI", "Draw an ROI on the image first");
            return false;
        }
        return TryExtractFeature(roiRect, out feature, out message);
    }

    /// <summary>The feature in a saved ROI or in the drawn one, measured on the frozen image.</summary>
    public bool TryGetRoiResult(RoiSourceMode mode, DetectRule rule, Func<int, Rectangle> getRoiRectById, int roiId,
        out Rectangle evalRect, out RoiFeature feature, out string message)
    {
        // In saved-ROI mode the rectangle comes from the callback; otherwise it is the drawn
        // selection, and if that is empty the size check in TryExtractFeature rejects it.
        evalRect = mode == RoiSourceMode.SavedRoi ? getRoiRectById(roiId) : _selection;
        return TryExtractFeature(evalRect, out feature, out message);
    }

    public void ShowEvaluateOverlay(Rectangle roiRect, RoiFeature feature, DetectRule rule)
    {
        _overlayRoi = roiRect;
        _overlayFeature = feature;
        _overlayRule = rule;
        Invalidate();
    }

    public void ShowEvaluateResultText(int roiId, bool passed, RoiFeature feature)
    {
        _resultPassed = passed;
        // For example, a pass with offsets 1.23 and -0.5 reads "ROI[3] OK  dX=1.2px  dY=-0.5px
        // ..."; a fail shows the feature's FailReason instead.
        _resultText = passed
            ? $"ROI[{roiId}] OK  dX={feature.OffsetX:F1}px  dY={feature.OffsetY:F1}px  dA={feature.AngleOffset:F1}°"
            : $"ROI[{roiId}] NG  {feature.FailReason}";
        Invalidate();
    }

    private bool TryExtractFeature(Rectangle rect, out RoiFeature feature, out string message)
    {
        feature = new RoiFeature();
        if (_image == null || _bitmap == null)
        {
            message = AppLocalization.Text("没有图像，请先抓图", "No image: grab a frame first");
            return false;
        }
        // The rectangle must lie entirely inside the image: in a 640x480 image, (600,100,50,20) is
        // rejected because its right edge is at 650.
        if (rect.Width <= 0 || rect.Height <= 0 || !new Rectangle(0, 0, _bitmap.Width, _bitmap.Height).Contains(rect))
        {
            message = AppLocalization.Text($"ROI区域无效: {rect}", $"The ROI region is invalid: {rect}");
            return false;
        }
        // This Mat is a view of the ROI region of _image, so the feature's coordinates are
        // relative to rect's top-left corner.
        using (var roiMat = new Mat(_image, new OpenCvSharp.Rect(rect.X, rect.Y, rect.Width, rect.Height)))
            feature = CvHelper.ExtractRoiFeatureFull(roiMat);
        // On success the message is empty; on failure it uses the feature's own reason when there
        // is one, and the generic text otherwise.
        message = feature.IsValid ? string.Empty
            : feature.FailReason is { Length: > 0 } reason ? reason
            : AppLocalization.Text("ROI内未找到目标", "No target found in the ROI");
        return feature.IsValid;
    }

    private void ShowLatestFrame()
    {
        if (_frozen || !Visible) return;
        Mat frame = CameraManager.Instance.GetLatestFrame();
        // A new frame replaces the image; when there is none and the camera has stopped grabbing,
        // the stale image is cleared so "No camera image" appears; while grabbing with no frame
        // yet, the old image stays.
        if (frame != null)
            SetImage(frame);
        else if (!CameraManager.Instance.IsGrabbing && _image != null)
            SetImage(null);
    }

    /// <summary>
    /// Takes ownership of image, which is disposed on the next call or in Dispose.
    /// </summary>
    private void SetImage(Mat? image)
    {
        _image?.Dispose();
        _bitmap?.Dispose();
        _image = image;
        _bitmap = image == null ? null : CvHelper.MatToBitmap(image);
        Invalidate();
    }

    private void ResetView()
    {
        _frozen = false;
        _dragStart = null;
        // Also clears the caller's base ROI, not just the user's selection.
        _selection = _baseRoi = _overlayRoi = Rectangle.Empty;
        _overlayFeature = null;
        _overlayRule = null;
        _resultText = string.Empty;
        _distanceStart = null;
        _distanceLine = null;
        OnResetVision?.Invoke();
        // Runs after _frozen is cleared so a live frame appears at once instead of waiting for the
        // next tick.
        ShowLatestFrame();
        Invalidate();
    }

    /// <summary>Where the image is drawn: fitted to the control, centred, aspect kept.</summary>
    private RectangleF ImageView()
    {
        if (_bitmap == null) return RectangleF.Empty;
        // Example: a client area of 800x400 with a 640x480 image gives scale min(1.25, 0.833) =
        // 0.833, a 533x400 view, offset x 133 and y 0.
        float scale = Math.Min((float)ClientSize.Width / _bitmap.Width, (float)ClientSize.Height / _bitmap.Height);
        float width = _bitmap.Width * scale, height = _bitmap.Height * scale;
        return new RectangleF((ClientSize.Width - width) / 2, (ClientSize.Height - height) / 2, width, height);
    }

    private PointF ToImage(Point point)
    {
        RectangleF view = ImageView();
        // Inverse of ImageView, clamped to 0..size; with the example above, the client point
        // (400,200) maps to image (320,240).
        float scale = view.Width / _bitmap!.Width;
        return new PointF(
            Math.Max(0, Math.Min(_bitmap.Width, (point.X - view.X) / scale)),
            Math.Max(0, Math.Min(_bitmap.Height, (point.Y - view.Y) / scale)));
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left || _bitmap == null) return;
        PointF at = ToImage(e.Location);
        // Ctrl+left click only picks distance points and never starts a drag.
        if ((ModifierKeys & Keys.Control) != 0)
        {
            PickDistancePoint(at);
            return;
        }
        _frozenBeforeDrag = _frozen;
        // Freezing for the drag keeps the frame under the ROI the same one it was drawn on.
        _frozen = true;
        _dragStart = Point.Round(at);
        _selection = Rectangle.Empty;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_dragStart is not Point start || _bitmap == null) return;
        Point end = Point.Round(ToImage(e.Location));
        // FromLTRB after taking min and max lets a drag go in any direction from the start point.
        _selection = Rectangle.FromLTRB(Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Max(start.X, end.X), Math.Max(start.Y, end.Y));
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (_dragStart == null) return;
        _dragStart = null;
        // Threshold in image pixels: a selection narrower or shorter than 3 counts as a click.
        if (_selection.Width < 3 || _selection.Height < 3)
        {
            // A click without a drag draws nothing and leaves the view as it was.
            _frozen = _frozenBeforeDrag;
            _selection = Rectangle.Empty;
            Invalidate();
            return;
        }
        // If extraction fails, the selection stays drawn, the view stays frozen and no event is
        // raised.
        if (!TryExtractFeature(_selection, out RoiFeature feature, out _)) return;
        _overlayRoi = _selection;
        _overlayFeature = feature;
        _overlayRule = null;
        Invalidate();
        // Clone gives the subscriber its own pixels, independent of _image, which the next
        // SetImage disposes.
        var roiMat = new Mat(_image!, new OpenCvSharp.Rect(_selection.X, _selection.Y, _selection.Width, _selection.Height)).Clone();
        // The centre is reported in full-image pixels: an ROI at (100,50) with feature centre
        // (20.4,30.6) gives (120,81).
        OnGetLastestCvCenter?.Invoke(
            _selection.X + (int)Math.Round(feature.Center.X), _selection.Y + (int)Math.Round(feature.Center.Y), _selection, roiMat);
    }

    private void PickDistancePoint(PointF at)
    {
        if (_distanceStart is not PointF start)
        {
            _distanceStart = at;
            _distanceLine = null;
            return;
        }
        _distanceStart = null;
        _distanceLine = [start, at];
        double dx = at.X - start.X, dy = at.Y - start.Y;
        // Example: (10,20) to (13,24) gives dx 3, dy 4 and a distance of 5 image pixels.
        OnDistanceCalculated?.Invoke(start.X, start.Y, at.X, at.Y, dx, dy, Math.Sqrt(dx * dx + dy * dy));
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        if (_bitmap == null)
        {
            TextRenderer.DrawText(g, AppLocalization.Text("无相机图像", "No camera image"), Font, ClientRectangle, Color.Gray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }
        RectangleF view = ImageView();
        g.DrawImage(_bitmap, view);
        // After this transform everything is drawn in image pixels; dividing the pen width and
        // cross size by scale keeps them at 2 and 8 screen pixels.
        float scale = view.Width / _bitmap.Width;
        var state = g.Save();
        g.TranslateTransform(view.X, view.Y);
        g.ScaleTransform(scale, scale);
        float width = 2f / scale;
        using (var pen = new Pen(Color.DeepSkyBlue, width))
            if (!_baseRoi.IsEmpty) g.DrawRectangle(pen, _baseRoi);
        using (var pen = new Pen(Color.Yellow, width) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
            if (!_selection.IsEmpty) g.DrawRectangle(pen, _selection);
        if (_overlayFeature is { IsValid: true } feature && !_overlayRoi.IsEmpty)
        {
            using var contourPen = new Pen(Color.Lime, width);
            if (feature.Contour is { Length: >= 2 } contour)
                g.DrawPolygon(contourPen, contour.Select(p => new PointF(_overlayRoi.X + p.X, _overlayRoi.Y + p.Y)).ToArray());
            using var centerPen = new Pen(Color.Red, width);
            // The red cross marks the measured centre; the lime cross marks the rule's standard
            // centre, both relative to the overlay ROI.
            DrawCross(g, centerPen, (float)(_overlayRoi.X + feature.Center.X), (float)(_overlayRoi.Y + feature.Center.Y), 8 / scale);
            if (_overlayRule != null)
                DrawCross(g, contourPen, (float)(_overlayRoi.X + _overlayRule.StandardCenterX), (float)(_overlayRoi.Y + _overlayRule.StandardCenterY), 8 / scale);
        }
        if (_distanceLine != null)
        {
            using var pen = new Pen(Color.Magenta, width);
            g.DrawLine(pen, _distanceLine[0], _distanceLine[1]);
        }
        // The transform is restored first so the status and result text use screen coordinates at
        // fixed positions.
        g.Restore(state);
        string mode = _frozen ? AppLocalization.Text("冻结", "Frozen") : AppLocalization.Text("实时", "Live");
        TextRenderer.DrawText(g, $"{mode}  {_bitmap.Width}x{_bitmap.Height}", Font, new Point(6, 6), Color.White, Color.Black);
        if (_resultText.Length > 0)
            TextRenderer.DrawText(g, _resultText, Font, new Point(6, 28), _resultPassed ? Color.Lime : Color.Red, Color.Black);
    }

    private static void DrawCross(Graphics g, Pen pen, float x, float y, float size)
    {
        g.DrawLine(pen, x - size, y, x + size, y);
        g.DrawLine(pen, x, y - size, x, y + size);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is disposed first so no tick can run SetImage after the image has been
            // freed.
            _liveTimer.Dispose();
            _image?.Dispose();
            _bitmap?.Dispose();
        }
        base.Dispose(disposing);
    }
}
