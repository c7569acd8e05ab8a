/*
 * A record of one point's x and y, a largest distance and five normalized distances, all filled by
 * the constructor.
 */
using System;

namespace EvmeVo.DataType
{
    public struct Quad
    {
        public double x;
        public double y;
        public int pointForDistinct;
        public double largestDistance;
        public double normalizedDistance1;
        public double normalizedDistance2;
        public double normalizedDistance3;
        public double normalizedDistance4;
        public double normalizedDistance5;

        public Quad(double x, double y,
            double largestDistance,
            double normalizedDistance1,
            double normalizedDistance2,
            double normalizedDistance3,
            double normalizedDistance4,
            double normalizedDistance5
            )
        {
            this.x = x;
            // Math.Round rounds midpoints to even by default, so x = 2.5 gives 2 and 3.5 gives 4;
            // any two points whose x rounds to the same integer share this value.
            pointForDistinct = (int)Math.Round(x);
            this.y = y;
            this.largestDistance = largestDistance;
            this.normalizedDistance1 = normalizedDistance1;
            this.normalizedDistance2 = normalizedDistance2;
            this.normalizedDistance3 = normalizedDistance3;
            this.normalizedDistance4 = normalizedDistance4;
            this.normalizedDistance5 = normalizedDistance5;
        }
    }
}
