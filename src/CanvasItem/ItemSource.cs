/*
 * Plain struct that bundles a position, a size, a path data string and an index.
 */
namespace EvmeVo.CanvasItem
{
    public struct ItemSource
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;
        public string Data;
        public int Index;
    }
}
