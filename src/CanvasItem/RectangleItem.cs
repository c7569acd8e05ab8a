/*
 * Canvas item for a rectangle: Item's position and size plus a fill brush.
 */
using System.Windows.Media;

namespace EvmeVo.CanvasItem
{
    public class RectangleItem : Item
    {
        public Brush Fill { get; set; }
    }
}
