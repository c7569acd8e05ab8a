/*
 * Plane-vector helpers that measure and apply rotations in degrees, using OpenCV's Vec2d as a 2D
 * vector.
 */
using OpenCvSharp;
using System;

namespace EvmeVo.Util
{
    internal static class VectorUtil
    {
        /// <summary>
        /// ベクトル間の角度を計算する。
        /// </summary>
        /// <param name="vector1">自身</param>
        /// <param name="vector2">自身と比較するベクトル</param>
        /// <returns></returns>
        public static double AngleBetween(Vec2d vector1, Vec2d vector2)
        {
            double det = (vector1.Item0 * vector2.Item1) - (vector2.Item0 * vector1.Item1);
            double dot = (vector1.Item0 * vector2.Item0) + (vector1.Item1 * vector2.Item1);
            // Signed angle from vector1 to vector2, in (-180, 180]; it is positive when vector2
            // lies counterclockwise of vector1 in y-up axes.
            return Math.Atan2(det, dot) * (180 / Math.PI);
        }

        public static Vec2d Rotate(Vec2d vec, double degree)
        {
            Vec2d v = default(Vec2d);
            double angle = degree * Math.PI / 180;
            // Rotates by -degree, so Rotate(vector2, AngleBetween(vector1, vector2)) points along
            // vector1, e.g. (0,1) rotated by 90 gives (1,0).
            v.Item0 = (vec.Item0 * Math.Cos(-angle)) - (vec.Item1 * Math.Sin(-angle));
            v.Item1 = (vec.Item0 * Math.Sin(-angle)) + (vec.Item1 * Math.Cos(-angle));

            return v;
        }
    }
}
