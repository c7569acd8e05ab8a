/*
 * An id and name pair for an image scale choice.
 */
namespace EvmeVo.DataType
{
    public class ImageScale
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
