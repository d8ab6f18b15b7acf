/*
 * Plain settable data classes: a file object holds a list of items (empty by default), and each
 * item pairs an id, name, integer rectangle and two double values with a default-created rule.
 */
using System.Text.Json;
using System.Windows;

namespace SyneRex
{
    // ==================== 配置类 ====================
    public class RoiConfigFile
    {
        public List<RoiConfigItem> Items { get; set; } = new();
    }

    public class RoiConfigItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public double Mx { get; set; }
        public double My { get; set; }
        public DetectRule Rule { get; set; } = new();
    }
}
