/*
 * Three seeing conditions, Excellent to Poor, with the default values 0 to 2.
 */
namespace EvmeVo.Consts
{
    public enum SeeingMode
    {
        Excellent,
        Good,
        Poor
    }
}
