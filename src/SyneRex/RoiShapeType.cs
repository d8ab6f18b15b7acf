/*
 * Shape classes given to a detected ROI contour, with Unknown as zero for no result.
 */
namespace SyneRex;

public enum RoiShapeType
{
    Unknown = 0,
    Circle = 1,
    Triangle = 2,
    Rectangle = 3,
    Polygon = 4,
    Irregular = 5,
}
