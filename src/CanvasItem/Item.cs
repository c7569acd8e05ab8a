/*
 * Position and size that the canvas item classes inherit.
 */
namespace EvmeVo.CanvasItem
{
    public class Item
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
