/*
 * Canvas rectangle with a fill, an index and a command it can run.
 */
using System.Windows.Input;
using System.Windows.Media;

namespace EvmeVo.CanvasItem
{
    public class RectangleCommandItem : Item
    {
        public int Index { get; set; }
        public Brush Fill { get; set; }
        public ICommand Command { get; set; }
    }
}
