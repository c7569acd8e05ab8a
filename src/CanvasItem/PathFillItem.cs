/*
 * Canvas item for a filled path given as a data string, with X and Y scale factors.
 */
using System.Windows.Media;

namespace EvmeVo.CanvasItem
{
    public class PathFillItem : Item
    {
        public Brush Fill { get; set; }
        public string Data { get; set; }
        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
    }
}
