namespace SyneRex;

/// <summary>
/// One ROI row of the vision page (dgvRoi): the persisted RoiConfigItem plus the feature last
/// measured in it.
/// </summary>
public class VisionROIDefine : RoiConfigItem
{
    public RoiFeature Feature { get; set; } = new();
}
