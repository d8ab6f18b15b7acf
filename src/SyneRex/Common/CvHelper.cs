/*
 * Measures the main shape in an image region with OpenCV, grades that shape against a detection
 * rule, and turns Mats into WinForms bitmaps. ExtractRoiFeatureFull converts the region to 8-bit
 * gray and thresholds it both ways with Otsu. It keeps the best-scoring outer contour and measures
 * area, circularity, aspect, angle, fill and solidity, then assigns a shape type.
 * EvaluateRoiFeature takes that feature, computes offsets from the rule's standard center and
 * angle, and checks shape, area, circularity, aspect and angle in that order, stopping at the
 * first failure with a reason. The class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Cv = OpenCvSharp;

namespace SyneRex.Common
{
    public static class CvHelper
    {
        /// <summary>
        /// Pixel distance from an ROI edge within which a bounding box edge counts as touching that
        /// edge.
        /// </summary>
        private const int RoiBorderRejectMarginPx = 2;
        /// <summary>
        /// Share of the ROI width or height a touching box must cover to count as cut off, so small
        /// blobs near an edge are not rejected.
        /// </summary>
        private const double RoiBorderRejectSpanRatio = 0.18;
        /// <summary>
        /// The four thresholds below are used only by IsRectangleLike, which requires all of them.
        /// An aspect of at least 1.15 means near-squares never qualify through it.
        /// </summary>
        private const double RectangleLikeMinAspect = 1.15;
        private const double RectangleLikeMinRectangularity = 0.70;
        private const double RectangleLikeMinRotatedRectFill = 0.78;
        private const double RectangleLikeMinSolidity = 0.90;

        /// <summary>
        /// Gives true when the box is within 2 px of the left or right edge and spans at least 18%
        /// of the width, or meets the same test vertically. For example, in a 200 px wide ROI a box
        /// at X=1 that is 40 px wide covers 0.20 and is truncated, while one 30 px wide covers 0.15
        /// and is not. A zero-sized ROI gives ratios of 0, so nothing counts as truncated.
        /// </summary>
        private static bool IsContourTruncatedByRoiBorder(Cv.Rect bounds, Cv.Mat roiMat)
        {
            bool touchesLeft = bounds.X <= RoiBorderRejectMarginPx;
            bool touchesTop = bounds.Y <= RoiBorderRejectMarginPx;
            bool touchesRight = bounds.X + bounds.Width >= roiMat.Width - RoiBorderRejectMarginPx;
            bool touchesBottom = bounds.Y + bounds.Height >= roiMat.Height - RoiBorderRejectMarginPx;
            double widthSpanRatio = roiMat.Width > 0 ? (double)bounds.Width / roiMat.Width : 0.0;
            double heightSpanRatio = roiMat.Height > 0 ? (double)bounds.Height / roiMat.Height : 0.0;
            bool horizontallyTruncated = (touchesLeft || touchesRight) && widthSpanRatio >= RoiBorderRejectSpanRatio;
            bool verticallyTruncated = (touchesTop || touchesBottom) && heightSpanRatio >= RoiBorderRejectSpanRatio;
            return horizontallyTruncated || verticallyTruncated;
        }

        /// <summary>
        /// Lets EvaluateRoiFeature accept as a rectangle a feature whose polygon test failed during
        /// extraction.
        /// </summary>
        private static bool IsRectangleLike(double aspect, double rectangularity, double rotatedRectFill, double solidity)
        {
            return aspect >= RectangleLikeMinAspect &&
                   rectangularity >= RectangleLikeMinRectangularity &&
                   rotatedRectFill >= RectangleLikeMinRotatedRectFill &&
                   solidity >= RectangleLikeMinSolidity;
        }

        /// <summary>
        /// 从ROI图像中提取特征（面积、圆度、长宽比、角度、形状类型）
        /// </summary>
        public static RoiFeature ExtractRoiFeatureFull(Cv.Mat roiMat)
        {
            // Default result for every early exit: invalid, with shape Unknown and zeroed
            // measurements.
            var feature = new RoiFeature
            {
                Contour = null,
                Area = 0,
                Circularity = 0,
                Aspect = 0,
                Angle = 0,
                ShapeType = RoiShapeType.Unknown,
                Center = new Cv.Point2d(0, 0),
                RotatedRect = new Cv.RotatedRect(),
                IsValid = false
            };

            // A null or empty image gives the invalid default with no fail reason set.
            if (roiMat == null || roiMat.Empty())
                return feature;

            // A single-channel input is cloned so that the caller's Mat is never written to. Other
            // channel counts get an empty Mat that is filled by the conversion below.
            using var gray = roiMat.Channels() == 1
                ? roiMat.Clone()
                : (roiMat.Channels() == 3
                    ? new Cv.Mat()
                    : (roiMat.Channels() == 4 ? new Cv.Mat() : new Cv.Mat()));

            if (roiMat.Channels() == 3)
            {
                Cv.Cv2.CvtColor(roiMat, gray, Cv.ColorConversionCodes.BGR2GRAY);
            }
            else if (roiMat.Channels() == 4)
            {
                Cv.Cv2.CvtColor(roiMat, gray, Cv.ColorConversionCodes.BGRA2GRAY);
            }
            else if (roiMat.Channels() != 1)
            {
                // For two channels or other unusual counts, only channel 0 is used as the gray
                // image.
                Cv.Cv2.ExtractChannel(roiMat, gray, 0);
            }

            using var gray8 = gray.Type() == Cv.MatType.CV_8UC1
                ? gray.Clone()
                : new Cv.Mat();
            if (gray.Type() != Cv.MatType.CV_8UC1)
            {
                // An element size of 2 bytes is 16-bit depth, and dividing by 256 maps 0..65535
                // onto 0..255 (51200 becomes 200). Other depths, such as float, are min-max
                // stretched to 0..255 and then converted.
                if (gray.ElemSize1() == 2)
                {
                    gray.ConvertTo(gray8, Cv.MatType.CV_8UC1, 1.0 / 256.0);
                }
                else
                {
                    using var normalized16 = new Cv.Mat();
                    Cv.Cv2.Normalize(gray, normalized16, 0, 255, Cv.NormTypes.MinMax);
                    normalized16.ConvertTo(gray8, Cv.MatType.CV_8UC1);
                }
            }

            using var blurred = new Cv.Mat();
            // The 5x5 blur suppresses pixel noise before Otsu picks a threshold.
            Cv.Cv2.GaussianBlur(gray8, blurred, new Cv.Size(5, 5), 0, 0, Cv.BorderTypes.Reflect101);

            using var thresholdDark = new Cv.Mat();
            using var thresholdLight = new Cv.Mat();
            // With the Otsu flag the given threshold of 0 is ignored and computed from the
            // histogram. Binary marks bright pixels white and BinaryInv marks dark pixels white,
            // so contours of both polarities are collected.
            Cv.Cv2.Threshold(blurred, thresholdDark, 0, 255, Cv.ThresholdTypes.Binary | Cv.ThresholdTypes.Otsu);
            Cv.Cv2.Threshold(blurred, thresholdLight, 0, 255, Cv.ThresholdTypes.BinaryInv | Cv.ThresholdTypes.Otsu);

            using var darkClean = new Cv.Mat();
            using var lightClean = new Cv.Mat();
            // A 3x3 elliptical closing fills small gaps and pinholes so that outlines come out as
            // single contours.
            using (var kernel = Cv.Cv2.GetStructuringElement(Cv.MorphShapes.Ellipse, new Cv.Size(3, 3)))
            {
                Cv.Cv2.MorphologyEx(thresholdDark, darkClean, Cv.MorphTypes.Close, kernel);
                Cv.Cv2.MorphologyEx(thresholdLight, lightClean, Cv.MorphTypes.Close, kernel);
            }

            // Only outer contours are taken. The simple approximation stores straight runs as
            // their end points, so point counts reflect corners rather than pixels.
            Cv.Cv2.FindContours(darkClean, out var darkContours, out _, Cv.RetrievalModes.External, Cv.ContourApproximationModes.ApproxSimple);
            Cv.Cv2.FindContours(lightClean, out var lightContours, out _, Cv.RetrievalModes.External, Cv.ContourApproximationModes.ApproxSimple);

            var contours = new List<Cv.Point[]>();
            if (darkContours != null && darkContours.Length > 0)
                contours.AddRange(darkContours);
            if (lightContours != null && lightContours.Length > 0)
                contours.AddRange(lightContours);

            // No contour in either polarity gives the invalid default.
            if (contours.Count == 0)
                return feature;

            double imageArea = roiMat.Width * (double)roiMat.Height;
            // Candidate areas must be at least the larger of 30 px and 0.1% of the ROI, and at
            // most 92% of it. For a 640x480 ROI (307200 px) that is 307.2 to 282624.
            double minContourArea = Math.Max(30, imageArea * 0.001);
            double maxContourArea = imageArea * 0.92;
            var roiCenter = new Cv.Point2d(roiMat.Width / 2.0, roiMat.Height / 2.0);
            // The diagonal normalizes the centroid distance. A centroid inside the ROI is at most
            // half a diagonal from the center, so the penalty stays between 0 and 0.5.
            double maxCenterDistance = Math.Sqrt(roiMat.Width * (double)roiMat.Width + roiMat.Height * (double)roiMat.Height);

            Cv.Point[] bestContour = null;
            double bestScore = double.MinValue;
            Cv.Point[] borderTruncatedContour = null;
            double borderTruncatedBestScore = double.MinValue;
            foreach (var contour in contours)
            {
                // Contours with fewer than five points are dropped before any measurement.
                if (contour == null || contour.Length < 5)
                    continue;

                double contourArea = Cv.Cv2.ContourArea(contour, false);
                if (contourArea < minContourArea || contourArea > maxContourArea)
                    continue;

                var moments = Cv.Cv2.Moments(contour);
                // A zero-mass moment would divide by zero in the centroid below.
                if (Math.Abs(moments.M00) < 1e-6)
                    continue;

                double cx = moments.M10 / moments.M00;
                double cy = moments.M01 / moments.M00;
                double centerDistance = Math.Sqrt((cx - roiCenter.X) * (cx - roiCenter.X) + (cy - roiCenter.Y) * (cy - roiCenter.Y));
                double centerPenalty = maxCenterDistance > 1e-6 ? centerDistance / maxCenterDistance : 1.0;

                var bbox = Cv.Cv2.BoundingRect(contour);
                double bboxArea = bbox.Width * (double)bbox.Height;
                // A zero-width or zero-height box would make rectangularity infinite.
                if (bboxArea < 1e-6)
                    continue;

                // Rectangularity is the fill of the upright bounding box, and solidity is the fill
                // of the convex hull. A hull with fewer than 3 points gives solidity 0.
                double rectangularity = contourArea / bboxArea;
                var hull = Cv.Cv2.ConvexHull(contour);
                double hullArea = hull != null && hull.Length >= 3 ? Cv.Cv2.ContourArea(hull, false) : 0.0;
                double solidity = hullArea > 1e-6 ? contourArea / hullArea : 0.0;

                // Uses a 1 px margin and only lowers the score. The truncation test, not this one,
                // decides which pool the contour goes into.
                bool touchesBorder =
                    bbox.X <= 1 ||
                    bbox.Y <= 1 ||
                    bbox.X + bbox.Width >= roiMat.Width - 1 ||
                    bbox.Y + bbox.Height >= roiMat.Height - 1;
                bool truncatedByRoiBorder = IsContourTruncatedByRoiBorder(bbox, roiMat);

                // For a contour covering 10% of the ROI, with rectangularity 0.9 and solidity
                // 0.95, centered and not touching: 0.22 + 0.72 + 0.76 = 1.70. The same contour
                // with penalty 0.3 that touches the border scores 1.70 - 0.27 - 0.35 = 1.08.
                double score =
                    contourArea / imageArea * 2.2 +
                    rectangularity * 0.8 +
                    solidity * 0.8 -
                    centerPenalty * 0.9 -
                    (touchesBorder ? 0.35 : 0.0);

                // Truncated contours go into a separate fallback pool. Because the comparison is
                // strict, a tie keeps the earlier contour, and contours from the Binary threshold
                // come first.
                if (!truncatedByRoiBorder)
                {
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestContour = contour;
                    }
                }
                else if (score > borderTruncatedBestScore)
                {
                    borderTruncatedBestScore = score;
                    borderTruncatedContour = contour;
                }
            }

            // The best truncated contour is used only when no untruncated candidate passed the
            // filters.
            if (bestContour == null)
                bestContour = borderTruncatedContour;

            if (bestContour == null)
                return feature;

            double perimeter = Cv.Cv2.ArcLength(bestContour, true);
            double contourAreaRaw = Cv.Cv2.ContourArea(bestContour, false);
            // Circularity 4πA/P² is 1 for a circle and about 0.785 for a square. Values above
            // 0.75, squares included, take the convex hull path, and the rest are simplified with
            // an epsilon of 1% of the perimeter.
            double rawCircularity = perimeter > 1e-6 ? (4 * Math.PI * contourAreaRaw) / (perimeter * perimeter) : 0.0;

            Cv.Point[] finalContour;
            if (rawCircularity > 0.75)
            {
                finalContour = Cv.Cv2.ConvexHull(bestContour, false);
            }
            else
            {
                double epsilon = 0.01 * perimeter;
                finalContour = Cv.Cv2.ApproxPolyDP(bestContour, epsilon, true);
            }

            // A simplified outline with fewer than 3 points has no area, so the result stays
            // invalid.
            if (finalContour == null || finalContour.Length < 3)
                return feature;

            double area = Cv.Cv2.ContourArea(finalContour, false);
            double finalPerimeter = Cv.Cv2.ArcLength(finalContour, true);
            double circularity = finalPerimeter > 1e-6
                ? (4 * Math.PI * area) / (finalPerimeter * finalPerimeter)
                : 0.0;

            var rotatedRect = Cv.Cv2.MinAreaRect(finalContour);
            double rectW = rotatedRect.Size.Width;
            double rectH = rotatedRect.Size.Height;
            // Aspect is long side over short side, so it is at least 1, or 0 when a side is
            // degenerate.
            double aspect = (rectW > 1e-6 && rectH > 1e-6)
                ? Math.Max(rectW, rectH) / Math.Min(rectW, rectH)
                : 0.0;

            // Adding 90° when the width is below the height makes the angle follow the long side,
            // and the angle is then folded into [0, 180). For example, -30° with w=20, h=50
            // becomes 60°, and -10° with w>h becomes 170°.
            double angle = rotatedRect.Angle;
            if (rectW < rectH)
                angle += 90.0;
            if (angle < 0) angle += 180.0;
            if (angle >= 180.0) angle -= 180.0;

            // A coarser 2% epsilon gives the vertex count that is used only for classification.
            var approx = Cv.Cv2.ApproxPolyDP(finalContour, 0.02 * finalPerimeter, true);
            int approxPoints = approx != null ? approx.Length : 0;
            var boundingRect = Cv.Cv2.BoundingRect(finalContour);
            double boundingArea = boundingRect.Width * (double)boundingRect.Height;
            // rectangularity2 is the fill of the upright box, while rotatedRectFill is the fill of
            // the minimum-area rotated rectangle.
            double rectangularity2 = boundingArea > 1e-6 ? area / boundingArea : 0.0;
            double rectArea = rectW * rectH;
            double rotatedRectFill = rectArea > 1e-6 ? area / rectArea : 0.0;
            // The test is repeated on the final outline, so a fallback contour goes on only if its
            // simplified box no longer meets the truncation test. Otherwise the result is invalid,
            // carries a fail reason, and stores no measurements.
            if (IsContourTruncatedByRoiBorder(boundingRect, roiMat))
            {
                feature.FailReason = "目标贴边或残缺";
                return feature;
            }
            var hull2 = Cv.Cv2.ConvexHull(finalContour, false);
            double finalHullArea = hull2 != null && hull2.Length >= 3 ? Cv.Cv2.ContourArea(hull2, false) : 0.0;
            double solidity2 = finalHullArea > 1e-6 ? area / finalHullArea : 0.0;

            // Requires 4 convex vertices filling more than 75% of the upright box. A square tilted
            // 45° fills only half of its upright box, so it does not qualify here.
            bool isRectLikePolygon =
                approxPoints == 4 &&
                Cv.Cv2.IsContourConvex(approx) &&
                rectangularity2 > 0.75;

            RoiShapeType shapeType;
            // The first matching case wins. A circle needs both circularity above 0.82 and aspect
            // below 1.25, so an elongated smooth outline falls through to the vertex-count tests.
            if (circularity > 0.82 && aspect < 1.25)
                shapeType = RoiShapeType.Circle;
            else if (approxPoints == 3)
                shapeType = RoiShapeType.Triangle;
            else if (isRectLikePolygon)
                shapeType = RoiShapeType.Rectangle;
            else if (approxPoints >= 5 && solidity2 > 0.85)
                shapeType = RoiShapeType.Polygon;
            else
                shapeType = RoiShapeType.Irregular;

            Cv.Point2d center;
            // The center comes from the enclosing circle for circles, from the rotated rectangle
            // for rectangles, and otherwise from the centroid, with the rotated rectangle center
            // as fallback when the mass is zero.
            if (shapeType == RoiShapeType.Circle)
            {
                Cv.Cv2.MinEnclosingCircle(finalContour, out Cv.Point2f circleCenter, out _);
                center = new Cv.Point2d(circleCenter.X, circleCenter.Y);
            }
            else if (shapeType == RoiShapeType.Rectangle)
            {
                center = new Cv.Point2d(rotatedRect.Center.X, rotatedRect.Center.Y);
            }
            else
            {
                var m = Cv.Cv2.Moments(finalContour);
                if (Math.Abs(m.M00) > 1e-6)
                    center = new Cv.Point2d(m.M10 / m.M00, m.M01 / m.M00);
                else
                    center = new Cv.Point2d(rotatedRect.Center.X, rotatedRect.Center.Y);
            }

            feature.Contour = finalContour;
            feature.Area = area;
            feature.Circularity = circularity;
            feature.Aspect = aspect;
            feature.Rectangularity = rectangularity2;
            feature.Solidity = solidity2;
            feature.RotatedRectFill = rotatedRectFill;
            feature.Angle = angle;
            feature.ShapeType = shapeType;
            feature.Center = center;
            feature.RotatedRect = rotatedRect;
            feature.IsValid = true;

            return feature;
        }

        /// <summary>
        /// Mat 转 Bitmap（用于 WinForms 显示）
        /// </summary>
        public static Bitmap MatToBitmap(Cv.Mat mat)
        {
            // A null or empty Mat gives null rather than an exception.
            if (mat == null || mat.Empty())
                return null;

            // matToUse either refers to the caller's Mat (8UC3) or holds a converted temporary.
            // The finally block disposes only the temporary.
            Cv.Mat matToUse = null;
            try
            {
                if (mat.Type() == Cv.MatType.CV_8UC3)
                {
                    matToUse = mat;
                }
                else if (mat.Type() == Cv.MatType.CV_8UC1)
                {
                    matToUse = new Cv.Mat();
                    Cv.Cv2.CvtColor(mat, matToUse, Cv.ColorConversionCodes.GRAY2BGR);
                }
                else if (mat.Type() == Cv.MatType.CV_8UC4)
                {
                    matToUse = new Cv.Mat();
                    Cv.Cv2.CvtColor(mat, matToUse, Cv.ColorConversionCodes.BGRA2BGR);
                }
                else
                {
                    // Depths other than 8-bit and other channel layouts throw here, and the
                    // finally block still runs.
                    throw new Exception($"Unsupported Mat type: {mat.Type()}");
                }

                // GDI+ 24bpp stores each pixel as blue, green, red bytes, the same order as OpenCV
                // BGR, so bytes are copied without swapping.
                var bitmap = new Bitmap(matToUse.Width, matToUse.Height, PixelFormat.Format24bppRgb);
                var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
                var bmpData = bitmap.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);

                // 逐行拷贝，处理步长差异
                int matStep = (int)matToUse.Step();
                int bmpStride = bmpData.Stride;
                IntPtr matData = matToUse.Data;
                IntPtr bmpScan0 = bmpData.Scan0;

                // Rows are copied one by one because the Mat step and the bitmap stride can
                // differ: the stride is padded to a multiple of 4, so width 101 gives 303 data
                // bytes and a stride of 304. Only the Width*3 data bytes of each row are copied.
                int rowBytes = matToUse.Width * 3;
                byte[] rowBuffer = new byte[rowBytes];
                for (int y = 0; y < matToUse.Height; y++)
                {
                    Marshal.Copy(IntPtr.Add(matData, y * matStep), rowBuffer, 0, rowBytes);
                    Marshal.Copy(rowBuffer, 0, IntPtr.Add(bmpScan0, y * bmpStride), rowBytes);
                }

                bitmap.UnlockBits(bmpData);
                return bitmap;
            }
            finally
            {
                if (matToUse != null && !ReferenceEquals(matToUse, mat))
                    matToUse.Dispose();
            }
        }

        /// <summary>
        /// 检测结果评估
        /// </summary>
        public static bool EvaluateRoiFeature(RoiFeature feature, DetectRule rule)
        {
            // A null feature gives false without writing anything.
            if (feature == null)
                return false;
            if (rule == null)
            {
                feature.Passed = false;
                feature.FailReason = "规则为空";
                return false;
            }

            // Offsets are computed before the validity check, so invalid features get them too.
            // AngleOffset is a plain difference without wrapping: 178° against a standard of 2°
            // gives 176.
            feature.OffsetX = feature.Center.X - rule.StandardCenterX;
            feature.OffsetY = feature.Center.Y - rule.StandardCenterY;
            feature.OffsetDistance = Math.Sqrt(feature.OffsetX * feature.OffsetX + feature.OffsetY * feature.OffsetY);
            feature.AngleOffset = feature.Angle - rule.StandardAngle;

            // Clears any reason left by extraction, so an invalid feature ends up with the generic
            // invalid reason instead.
            feature.Passed = false;
            feature.FailReason = "";

            if (!feature.IsValid)
            {
                feature.FailReason = "目标无效";
                return false;
            }

            // When shape matching is on and a rectangle is expected, a feature that passes
            // IsRectangleLike has its ShapeType overwritten to Rectangle, changing the caller's
            // object.
            bool shapeMatched = feature.ShapeType == rule.ExpectedShape;
            if (!shapeMatched && rule.EnableShapeMatch &&
                rule.ExpectedShape == RoiShapeType.Rectangle &&
                IsRectangleLike(feature.Aspect, feature.Rectangularity, feature.RotatedRectFill, feature.Solidity))
            {
                feature.ShapeType = RoiShapeType.Rectangle;
                shapeMatched = true;
            }

            // With shape matching disabled, any shape passes this step.
            if (rule.EnableShapeMatch && !shapeMatched)
            {
                feature.FailReason = $"形状不匹配(期望:{rule.ExpectedShape}, 实际:{feature.ShapeType})";
                return false;
            }

            // Checks run in a fixed order and stop at the first failure. Bounds are inclusive, so
            // an area equal to MinArea or MaxArea passes.
            if (rule.EnableArea)
            {
                if (feature.Area < rule.MinArea || feature.Area > rule.MaxArea)
                {
                    feature.FailReason = $"面积超限({feature.Area:F1}, 范围:{rule.MinArea:F1}~{rule.MaxArea:F1})";
                    return false;
                }
            }

            // Circularity has only a lower bound.
            if (rule.EnableCircularity)
            {
                if (feature.Circularity < rule.MinCircularity)
                {
                    feature.FailReason = $"圆度过低({feature.Circularity:F4} < {rule.MinCircularity:F4})";
                    return false;
                }
            }

            if (rule.EnableAspectRatio)
            {
                if (feature.Aspect < rule.MinAspect || feature.Aspect > rule.MaxAspect)
                {
                    feature.FailReason = $"长宽比超限({feature.Aspect:F4}, 范围:{rule.MinAspect:F4}~{rule.MaxAspect:F4})";
                    return false;
                }
            }

            // The angle range is inclusive and compared against the folded 0–180° angle from
            // extraction.
            if (rule.EnableAngle)
            {
                if (feature.Angle < rule.MinAngle || feature.Angle > rule.MaxAngle)
                {
                    feature.FailReason = $"角度超限({feature.Angle:F2}, 范围:{rule.MinAngle:F2}~{rule.MaxAngle:F2})";
                    return false;
                }
            }

            // Reached only when every enabled check passed.
            feature.Passed = true;
            feature.FailReason = "";
            return true;
        }
    }
}
