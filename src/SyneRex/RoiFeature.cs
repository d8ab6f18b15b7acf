/*
 * Holds the measurements and pass/fail outcome of one ROI detection, laid out for a WinForms
 * property panel. Category and DisplayName group the visible values under one heading, and the
 * named TypeConverter types control how each double is shown. Browsable(false) hides the raw
 * contour, the rotated rectangle, the center point and three shape ratios. CenterX and CenterY are
 * computed from Center rather than stored, and Clear resets every settable value so one instance
 * can be reused between detections.
 */
using System.ComponentModel;
using OpenCvSharp;

using static OpenCvSharp.Cv2;

namespace SyneRex
{
    // ==================== ROI 几何特征数据 ====================

    /// <summary>
    /// ROI 几何检测结果。
    /// 属性通过 Category / DisplayName / TypeConverter 生成 WinForms 属性面板中的结构化参数。
    /// </summary>
    public class RoiFeature
    {
        // ---------- 原始几何 ----------

        [Browsable(false)]
        public OpenCvSharp.Point[]? Contour { get; set; }

        [Category("检测结果"), DisplayName("面积")]
        [TypeConverter(typeof(Double0Converter))]
        public double Area { get; set; }

        [Category("检测结果"), DisplayName("圆度")]
        [TypeConverter(typeof(Double4Converter))]
        public double Circularity { get; set; }

        [Category("检测结果"), DisplayName("长宽比")]
        [TypeConverter(typeof(Double4Converter))]
        public double Aspect { get; set; }

        /// <summary>
        /// Hidden from the panel, but still kept and reset by Clear like the visible ratios.
        /// </summary>
        [Browsable(false)]
        public double Rectangularity { get; set; }

        [Browsable(false)]
        public double Solidity { get; set; }

        [Browsable(false)]
        public double RotatedRectFill { get; set; }

        [Category("检测结果"), DisplayName("角度")]
        [TypeConverter(typeof(Double2Converter))]
        public double Angle { get; set; }

        [Category("检测结果"), DisplayName("角度偏差")]
        [TypeConverter(typeof(Double2Converter))]
        public double AngleOffset { get; set; }

        [Category("检测结果"), DisplayName("形状类型")]
        public RoiShapeType ShapeType { get; set; }

        // ---------- 定位结果 ----------

        [Browsable(false)]
        public Point2d Center { get; set; }

        [Browsable(false)]
        public RotatedRect RotatedRect { get; set; }

        /// <summary>
        /// Read-only, so it changes only when Center is replaced and always matches it.
        /// </summary>
        [Category("检测结果"), DisplayName("中心X")]
        [TypeConverter(typeof(Double2Converter))]
        public double CenterX => Center.X;

        [Category("检测结果"), DisplayName("中心Y")]
        [TypeConverter(typeof(Double2Converter))]
        public double CenterY => Center.Y;

        [Category("检测结果"), DisplayName("偏移X")]
        [TypeConverter(typeof(Double2Converter))]
        public double OffsetX { get; set; }

        [Category("检测结果"), DisplayName("偏移Y")]
        [TypeConverter(typeof(Double2Converter))]
        public double OffsetY { get; set; }

        [Category("检测结果"), DisplayName("偏移距离")]
        [TypeConverter(typeof(Double2Converter))]
        public double OffsetDistance { get; set; }

        // ---------- 结果 ----------

        [Category("检测结果"), DisplayName("检测成功")]
        public bool IsValid { get; set; }

        [Category("检测结果"), DisplayName("规则通过")]
        public bool Passed { get; set; }

        /// <summary>
        /// Starts as an empty string, and Clear puts it back to empty rather than null.
        /// </summary>
        [Category("检测结果"), DisplayName("失败原因")]
        public string FailReason { get; set; } = "";

        /// <summary>
        /// Returns to the no-result state: IsValid and Passed are false, ShapeType is Unknown,
        /// Contour is null and every number is zero.
        /// </summary>
        public void Clear()
        {
            Contour = null;
            Area = 0;
            Circularity = 0;
            Aspect = 0;
            Rectangularity = 0;
            Solidity = 0;
            RotatedRectFill = 0;
            Angle = 0;
            AngleOffset = 0;
            ShapeType = RoiShapeType.Unknown;
            Center = new Point2d(0, 0);
            // default gives an all-zero rotated rectangle, with zero center, size and angle.
            RotatedRect = default;
            OffsetX = 0;
            OffsetY = 0;
            OffsetDistance = 0;
            IsValid = false;
            Passed = false;
            FailReason = "";
        }
    }
}
