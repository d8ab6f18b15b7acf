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

    private void SaveRoiTemplate() =>
        SaveConfigurationTemplate(RoiDatabaseSection, LocalText("ROI模板", "ROI template"), CaptureRoiConfiguration());

    /// <summary>Replaces the ROI list with a stored template; the machine's own list is saved with the machine.</summary>
    private void LoadRoiTemplate()
    {
        if (!TryChooseConfigurationTemplate(RoiDatabaseSection, LocalText("加载ROI模板", "Load ROI template"), out RoiConfigFile? rois, out string name))
            return;
        ApplyRoiConfiguration(rois);
        RefreshRoiComboColumns();
        SetStatus(LocalText($"已加载ROI模板“{name}”：{roiList.Count} 个ROI", $"ROI template \"{name}\" loaded: {roiList.Count} ROIs"));
    }

    private void SaveAffineTemplate() =>
        SaveConfigurationTemplate(AffineDatabaseSection, LocalText("矩阵模板", "Matrix template"), CaptureAffineConfiguration());

    /// <summary>Puts a stored calibration (matrices and point pairs) in the affine grid and labels.</summary>
    private void LoadAffineTemplate()
    {
        if (!TryChooseConfigurationTemplate(AffineDatabaseSection, LocalText("加载矩阵模板", "Load matrix template"), out AffineData? affine, out string name))
            return;
        ApplyAffineConfiguration(affine);
        SetStatus(LocalText($"已加载矩阵模板“{name}”", $"Matrix template \"{name}\" loaded"));
    }

    private void SavePixelRatioTemplate() =>
        SaveConfigurationTemplate(PixelPulseRatioDatabaseSection, LocalText("比例模板", "Ratio template"), CapturePixelPulseRatioConfiguration());

    private void LoadPixelRatioTemplate()
    {
        if (!TryChooseConfigurationTemplate(PixelPulseRatioDatabaseSection, LocalText("加载比例模板", "Load ratio template"), out PixelPulseRatioConfig? ratio, out string name))
            return;
        ApplyPixelPulseRatioConfiguration(ratio);
        SetStatus(LocalText($"已加载比例模板“{name}”：{GetPulsePerPixelRatio():F4} 脉冲/像素", $"Ratio template \"{name}\" loaded: {GetPulsePerPixelRatio():F4} pulses/px"));
    }
}
