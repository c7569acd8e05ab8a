/*
 * A name paired with a double value, for list entries.
 */
namespace EvmeVo.DataType
{
    public class ListItem
    {
        public string Name { get; set; }
        public double Value { get; set; }
    }
}
