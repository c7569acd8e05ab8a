namespace EvmeVo.DataType
{
    public class Preset
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
