/*
 * Whether an ROI comes from the current selection or from a saved ROI.
 */
namespace SyneRex;

public enum RoiSourceMode
{
    CurrentSelection = 0,
    SavedRoi = 1,
}
