#nullable enable

using System.Text.Json;

namespace SyneRex
{
    /// <summary>
    /// 仿射矩阵计算所需的全部数据
    /// </summary>
    public class AffineData
    {
        /// <summary>Matrix1: 屏幕像素 → 世界偏移 Vxy → Wxy</summary>
        public List<List<double>>? affineMatrixVtoW { get; set; }

        /// <summary>Matrix2: 屏幕像素 → 机台脉冲 Vxy → Mxy</summary>
        public List<List<double>>? affineMatrixVtoM { get; set; }

        /// <summary>Matrix3: 世界偏移 → 机器脉冲 Wxy → Mxy</summary>
        public List<List<double>>? affineMatrixWtoM { get; set; }

        /// <summary>标定点数据列表（Vxy, Wxy, Mxy）</summary>
        public List<MatrixPointData>? Points { get; set; }
    }

    /// <summary>
    /// 单点标定数据
    /// </summary>
    public class MatrixPointData
    {
        /// <summary>屏幕像素偏移（VX）</summary>
        public double Vx { get; set; }

        /// <summary>屏幕像素偏移（VY）</summary>
        public double Vy { get; set; }

        /// <summary>世界偏移量（WX）</summary>
        public double Wx { get; set; }

        /// <summary>世界偏移量（WY）</summary>
        public double Wy { get; set; }

        /// <summary>机器脉冲（MX）</summary>
        public double Mx { get; set; }

        /// <summary>机器脉冲（MY）</summary>
        public double My { get; set; }
    }
}
