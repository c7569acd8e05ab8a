/*
 * Canvas item for an ellipse: Item's position and size plus a fill brush.
 */
using System.Windows.Media;

namespace EvmeVo.CanvasItem
{
    public class EllipseItem : Item
    {
        public Brush Fill { get; set; }
    }
}
