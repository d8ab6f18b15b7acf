/*
 * Provides property-grid number converters that show a double with a fixed count of decimals and
 * parse typed text leniently, plus a settings class of detection thresholds whose numeric
 * properties use them. Each converter subclass fixes its precision in its constructor. The
 * DetectRule properties pick a converter through TypeConverter attributes, so display precision is
 * set per property while the stored values stay full doubles.
 */
using SyneRex;
using System.ComponentModel;
using System.Globalization;


namespace SyneRex
{
    /// <summary>小数位由 TypeConverter 统一负责；继续继承 double，保持现有筛选/匹配/序列化逻辑兼容。</summary>
    public abstract class FixedPointDoubleConverter : System.ComponentModel.DoubleConverter
    {
        /// <summary>
        /// Set once by a subclass constructor and used as the precision of the "F" format.
        /// </summary>
        private readonly int _digits;
        protected FixedPointDoubleConverter(int digits) => _digits = digits;

        /// <summary>
        /// Handles only a non-null value converted to string, and formats it with a fixed number of
        /// decimals.
        /// </summary>
        public override object? ConvertTo(System.ComponentModel.ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null)
            {
                double number = value switch
                {
                    double d => d,
                    float f => f,
                    decimal m => (double)m,
                    _ => Convert.ToDouble(value, culture ?? CultureInfo.CurrentCulture)
                };
                // For example, with 2 digits 3.14159 shows as "3.14", and 0 digits rounds 1234.5
                // to "1235" (or "1234" under banker's rounding per runtime).
                return number.ToString($"F{_digits}", culture ?? CultureInfo.CurrentCulture);
            }
            // A null value or a non-string destination falls back to DoubleConverter's own
            // behavior.
            return base.ConvertTo(context, culture, value, destinationType);
        }

        /// <summary>
        /// The parsed double keeps full precision, so editing only rounds what is shown, never what
        /// is stored.
        /// </summary>
        public override object? ConvertFrom(System.ComponentModel.ITypeDescriptorContext? context, CultureInfo? culture, object value)
        {
            if (value is string text)
            {
                // Trimming lets input such as " 2.5 " parse.
                string trimmed = text.Trim();
                // The first attempt uses NumberStyles.Float without thousands separators; only the
                // invariant retry allows them, so "1,234.5" becomes 1234.5 there.
                CultureInfo cultureInfo = culture ?? CultureInfo.CurrentCulture;
                // Tries the given culture first, then the invariant culture. This means "1.5" is
                // still accepted where comma is the decimal separator.
                if (double.TryParse(trimmed, NumberStyles.Float, cultureInfo, out double result) ||
                    double.TryParse(trimmed, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
                    return result;
            }
            // Text that parses in neither culture, and any non-string input, goes to
            // DoubleConverter, which may throw.
            return base.ConvertFrom(context, culture, value);
        }
    }

    /// <summary>
    /// The three sealed subclasses differ only in the digit count they pass to the base, which is
    /// 2, 4 or 0.
    /// </summary>
    public sealed class Double2Converter : FixedPointDoubleConverter { public Double2Converter() : base(2) { } }
    public sealed class Double4Converter : FixedPointDoubleConverter { public Double4Converter() : base(4) { } }
    public sealed class Double0Converter : FixedPointDoubleConverter { public Double0Converter() : base(0) { } }

    /// <summary>
    /// Holds filter switches and limits for detection, grouped by Category attributes for a
    /// property grid.
    /// </summary>
    public class DetectRule
    {
        /// <summary>
        /// The aspect-ratio and angle filters default to off, while area, circularity and shape
        /// matching default to on.
        /// </summary>
        [Category("启用控制"), DisplayName("启用长宽比筛选")]
        public bool EnableAspectRatio { get; set; } = false;

        [Category("启用控制"), DisplayName("启用角度筛选"), Description("是否启用角度范围筛选")]
        public bool EnableAngle { get; set; } = false;

        /// <summary>
        /// Shown with two decimals through Double2Converter.
        /// </summary>
        [Category("定位参考"), DisplayName("标准中心X"), TypeConverter(typeof(Double2Converter))]
        public double StandardCenterX { get; set; } = 0;

        [Category("定位参考"), DisplayName("标准中心Y"), TypeConverter(typeof(Double2Converter))]
        public double StandardCenterY { get; set; } = 0;

        [Category("定位参考"), DisplayName("标准角度"), Description("用于计算角度偏差，不作为通过/失败判定依据"), TypeConverter(typeof(Double2Converter))]
        public double StandardAngle { get; set; } = 0;

        [Category("启用控制"), DisplayName("启用面积筛选")]
        public bool EnableArea { get; set; } = true;

        [Category("启用控制"), DisplayName("启用圆度筛选")]
        public bool EnableCircularity { get; set; } = true;

        [Category("启用控制"), DisplayName("启用形状匹配")]
        public bool EnableShapeMatch { get; set; } = true;

        [Category("形状"), DisplayName("目标形状")]
        public RoiShapeType ExpectedShape { get; set; } = RoiShapeType.Rectangle;

        /// <summary>
        /// With zero digits, a stored 200.6 displays as "201", but the property still holds 200.6.
        /// </summary>
        [Category("面积"), DisplayName("最小面积"), TypeConverter(typeof(Double0Converter))]
        public double MinArea { get; set; } = 200;

        [Category("面积"), DisplayName("最大面积"), TypeConverter(typeof(Double0Converter))]
        public double MaxArea { get; set; } = 5000;

        /// <summary>
        /// Example: a circle gives 4π·πr²/(2πr)² = 1, and a square gives π/4 ≈ 0.785.
        /// </summary>
        [Category("圆度"), DisplayName("最小圆度"), Description("圆度 = 4πA / P²，越接近1越圆"), TypeConverter(typeof(Double4Converter))]
        public double MinCircularity { get; set; } = 0.5;

        /// <summary>
        /// The defaults 0.5 and 2.0 are reciprocals, so a ratio and its inverse both fall inside
        /// the range.
        /// </summary>
        [Category("长宽比"), DisplayName("最小长宽比"), TypeConverter(typeof(Double4Converter))]
        public double MinAspect { get; set; } = 0.5;

        [Category("长宽比"), DisplayName("最大长宽比"), TypeConverter(typeof(Double4Converter))]
        public double MaxAspect { get; set; } = 2.0;

        /// <summary>
        /// The defaults only accept angles between 175 and 180 degrees when the angle filter is
        /// enabled.
        /// </summary>
        [Category("角度"), DisplayName("最小角度"), Description("角度最小值（度）"), TypeConverter(typeof(Double2Converter))]
        public double MinAngle { get; set; } = 175;

        /// <summary>
        /// Shown with two decimals, like MinAngle.
        /// </summary>
        [Category("角度"), DisplayName("最大角度"), Description("角度最大值（度）"), TypeConverter(typeof(Double2Converter))]
        public double MaxAngle { get; set; } = 180;
    }
}
