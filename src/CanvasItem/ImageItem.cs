/*
 * Canvas item for an image: Item's position and size plus an image source.
 */
using System.Windows.Media;

namespace EvmeVo.CanvasItem
{
    public class ImageItem : Item
    {
        public ImageSource Source { get; set; }
    }
}
