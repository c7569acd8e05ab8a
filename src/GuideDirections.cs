/*
 * Guide pulse directions with fixed values 0 to 4, the last being stop.
 */
namespace EvmeVo
{
    public enum GuideDirections
    {
        guideNorth = 0, // (SOUTH is 1)
        guideSouth = 1,
        guideEast = 2,
        guideWest = 3,
        guideStop = 4
    }
}
