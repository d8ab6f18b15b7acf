namespace SyneRex
{
    /// <summary>
    /// 机台当前位置数据类（支持四轴：X, Y, Z, R）
    /// </summary>
    public class MachinePosition
    {
        /// <summary>
        /// Fields are volatile so that position updates written on one thread are seen by readers
        /// on others.
        /// </summary>
        public volatile int X;
        public volatile int Y;
        public volatile int Z;
        public volatile int R;
    }
}
