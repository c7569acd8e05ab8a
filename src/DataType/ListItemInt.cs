/*
 * A name paired with an integer value, for list entries.
 */
namespace EvmeVo.DataType
{
    public class ListItemInt
    {
        public string Name { get; set; }
        public int Value { get; set; }
    }
}
