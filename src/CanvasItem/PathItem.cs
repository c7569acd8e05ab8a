/*
 * Canvas item for a stroked path given as a data string, with an index and stroke settings.
 */
using System.Windows.Media;

namespace EvmeVo.CanvasItem
{
    public class PathItem : Item
    {
        public int Index { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public string Data { get; set; }
    }
}
