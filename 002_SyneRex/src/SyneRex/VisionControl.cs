using OpenCvSharp;

namespace SyneRex;

/// <summary>
/// Camera view of the vision page: live frames from CameraManager, the ROI the user draws, and the
/// evaluation overlays. Coordinates are full-image pixels.
/// </summary>
public class VisionControl : UserControl
{
    /// <summary>Two picked points, their offset and distance.</summary>
    public event Action<double, double, double, double, double, double, double>? OnDistanceCalculated;

    public event Action? OnResetVision;

    /// <summary>Centre of the feature in the drawn ROI, the ROI and its image.</summary>
    public event Action<int, int, Rectangle, Mat>? OnGetLastestCvCenter;

    /// <summary>A frame the caller owns, or null when the camera gives none.</summary>
    public Mat GrabOneFrame() => throw new NotImplementedException("pending: V1");

    /// <summary>Freezes a fresh frame as the ROI image; false keeps the old one.</summary>
    public bool CaptureForRoiUpdate() => throw new NotImplementedException("pending: V1");

    public void ShowBaseRoiRect(Rectangle roiRect) => throw new NotImplementedException("pending: V1");

    public bool TryGetCurrentRoiResult(out Rectangle roiRect, out RoiFeature feature, out string message) =>
        throw new NotImplementedException("pending: V1");

    public bool TryGetRoiResult(RoiSourceMode mode, DetectRule rule, Func<int, Rectangle> getRoiRectById, int roiId,
        out Rectangle evalRect, out RoiFeature feature, out string message) =>
        throw new NotImplementedException("pending: V1");

    public void ShowEvaluateOverlay(Rectangle roiRect, RoiFeature feature, DetectRule rule) =>
        throw new NotImplementedException("pending: V1");

    public void ShowEvaluateResultText(int roiId, bool passed, RoiFeature feature) =>
        throw new NotImplementedException("pending: V1");
}
