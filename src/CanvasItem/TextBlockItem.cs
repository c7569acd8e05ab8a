/*
 * Canvas item for text, with font size, weight and style and a foreground brush.
 */
using System.Windows;
using System.Windows.Media;

namespace EvmeVo.CanvasItem
{
    public class TextBlockItem : Item
    {
        public int FontSize { get; set; }
        public FontWeight FontWeight { get; set; }
        public FontStyle FontStyle { get; set; }
        public string Text { get; set; }
        public Brush Foreground { get; set; }
    }
}
