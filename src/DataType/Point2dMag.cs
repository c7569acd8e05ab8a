/*
 * A 2D point with a magnitude. DistanceTo gives the Euclidean distance in X and Y only and ignores
 * Mag, so (0,0) to (3,4) is 5.
 */
using System;

namespace EvmeVo.DataType
{
    public struct Point2dMag
    {
        public double X;
        public double Y;
        public double Mag;

        public Point2dMag(double x, double y, double mag)
        {
            this.X = x;
            this.Y = y;
            this.Mag = mag;
        }

        public double DistanceTo(Point2dMag p2)
        {
            return Math.Sqrt(Math.Pow(p2.X - this.X, 2) + Math.Pow(p2.Y - this.Y, 2));
        }
    }
}
