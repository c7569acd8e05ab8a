/*
 * A named threshold: a display name paired with a double value.
 */
namespace EvmeVo.DataType
{
    public class GuideThreshold
    {
        public string Name
        {
            get;
            set;
        }

        public double Value
        {
            get;
            set;
        }
    }
}
