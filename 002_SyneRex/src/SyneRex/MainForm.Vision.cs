namespace SyneRex;

// The controller window's vision members that stood nowhere: the drawn ROI's centre kept for the
// affine calibration rows, and the ROI, affine and pixel/pulse ratio templates.
public partial class MainForm
{
    /// <summary>Keeps the centre of the feature in the ROI just drawn (image pixels) for btnAddVxy
    /// and the matrix tests, with the ROI and its image.</summary>
    private void UserVisionControl_OnGetLastestCvCenter(int x, int y, Rectangle roi, OpenCvSharp.Mat image)
    {
        latestSelectedCvCenterX = x;
        latestSelectedCvCenterY = y;
        latestRx = roi.X;
        latestRy = roi.Y;
        latestRw = roi.Width;
        latestRh = roi.Height;
        latestRoiMat?.Dispose();
        latestRoiMat = image;
        SetStatus(LocalText($"视觉中心: X={x}, Y={y}", $"Vision centre: X={x}, Y={y}"));
    }
}
