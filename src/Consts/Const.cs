/*
 * Program-wide static values: a queue size of 1 and a sidereal tracking rate.
 */
using EvmeVo.DataType;
namespace EvmeVo.Consts
{
    public static class Const
    {
        static public int MAX_QUE = 1;
        static public double SIDEREAL_TRACKING_RATE = 15.041; // turn/h
    }
}
