/*
 * Stores a direction as right ascension and declination in radians plus a radius, and converts
 * between that form and a Cartesian Vector3D. The Vector3D constructor measures RA
 * counter-clockwise from the X axis into [0, 2π) and declination from the XY plane; toXYZ reverses
 * that conversion. The string methods convert radians to degrees, then split them into hours or
 * degrees, minutes and whole seconds by repeated flooring. The altitude and azimuth forms read the
 * same two fields.
 */
using System;
using MathNet.Spatial.Euclidean;

namespace EvmeVo.DataType
{
    public struct PolarCoordinate
    {
        public double Declination;
        public double RightAscension;
        public double radius;

        public PolarCoordinate(double ra, double dec)
        {
            this.Declination = dec;
            this.RightAscension = ra;
            this.radius = 1; // 球表面にあります
        }

        public PolarCoordinate(double ra, double dec, double radius)
        {
            this.Declination = dec;
            this.RightAscension = ra;
            this.radius = radius;
        }

        public PolarCoordinate(Vector3D xyz)
        {
            // xyzからradiusを取得する
            this.radius = Math.Sqrt(xyz.X * xyz.X + xyz.Y * xyz.Y + xyz.Z * xyz.Z);
            // 北極、南極の特異点について
            if (xyz.X == 0 && xyz.Y == 0)
            {
                // At a pole, RA is undefined, so it is fixed at 0 and the sign of Z picks ±π/2. A
                // zero vector also lands here, with radius 0 and declination +π/2.
                this.RightAscension = 0.0;
                this.Declination = xyz.Z < 0 ? -Math.PI / 2 : Math.PI / 2;
                return;
            }
            // 通常の場合
            this.RightAscension = Math.Atan2(xyz.Y, xyz.X);
            // Atan2 returns values in (-π, π]; adding 2π maps, for example, -π/2 to 3π/2, so RA
            // falls in [0, 2π).
            if (this.RightAscension < 0)
            {
                this.RightAscension += (2 * Math.PI);
            }
            // Radius is non-zero here because X or Y is non-zero.
            this.Declination = Math.Asin(xyz.Z / this.radius);
        }

        /// <summary>
        /// Declination 緯度となっている。
        /// あるべき姿は極方向の角度であるから、pi/2-Declinationが正しい。
        /// しかし、天体達は赤道近傍に発生するため、Declinationによる評価では問題が発生する。
        /// もし、Declinationが0に近い値を返す場合はNaNとして評価する。
        /// </summary>
        public bool IsNaN()
        {
            // Any declination below 1e-7 rad counts as NaN, so the equator and every southern
            // direction are reported as NaN.
            return ((double.IsNaN(this.RightAscension) || double.IsNaN(this.Declination)) || this.Declination < 0.0000001);
        }

        /// <summary>
        /// Get XYZ from PolarCoordinate
        /// </summary>
        public Vector3D toXYZ()
        {
            // x = r × cosθ × cosφ
            // y = r × cosθ × sinφ
            // z = r × sinθ
            // r = √(x2 + y2 + z2)
            // φ = tan-1(y/x)
            // θ = tan-1(z/√(x2 + y2))
            double x = this.radius * Math.Cos(this.Declination) * Math.Cos(this.RightAscension);
            double y = this.radius * Math.Cos(this.Declination) * Math.Sin(this.RightAscension);
            double z = this.radius * Math.Sin(this.Declination);

            return new Vector3D(x, y, z);
        }

        public string toRAString()
        {
            if ((double.IsNaN(this.RightAscension) || double.IsNaN(this.Declination)))
                return "unknown";
            var ra = this.RightAscension * 180 / Math.PI;

            // Example: 1 rad is 57.2958°, or 3.8197 h, which gives 3 h, then 0.8197 × 60 = 49.18 →
            // 49 m, then 0.18 × 60 = 10.99 → 10 s, printed as "3h49m10s". Seconds are floored, not
            // rounded.
            var hFloor = Math.Floor(ra / 15);

            var mFloor = Math.Floor((ra / 15 - hFloor) * 60);
            var sFloor = Math.Floor(((ra / 15 - hFloor) * 60 - mFloor) * 60);

            var RaStr = $"{(int)hFloor}h{(int)mFloor}m{sFloor}s";

            return RaStr;
        }
        public string toDECString()
        {
            if ((double.IsNaN(this.RightAscension) || double.IsNaN(this.Declination)))
                return "unknown";

            // The sign comes from the radian value and only the magnitude is split, so -0.5°
            // prints as -0°30'0" and does not lose its sign on a zero degree part.
            var dec = Math.Abs(this.Declination * 180 / Math.PI);

            var dFloor = Math.Floor(dec);

            var mFloor = Math.Floor((dec - dFloor) * 60);
            var sFloor = Math.Floor(((dec - dFloor) * 60 - mFloor) * 60);

            var DecStr = string.Empty;
            if (this.Declination < 0)
            {
                DecStr = $"-{(int)dFloor}°{(int)mFloor}\'{sFloor}\"";
            }
            else
            {
                DecStr = $"{(int)dFloor}°{(int)mFloor}\'{sFloor}\"";
            }

            return DecStr;
        }
        
        public string toAltitudeString()
        {
            // Same formatting as toDECString, but with no NaN check.
            var dec = Math.Abs(this.Declination * 180 / Math.PI);

            var dFloor = Math.Floor(dec);

            var mFloor = Math.Floor((dec - dFloor) * 60);
            var sFloor = Math.Floor(((dec - dFloor) * 60 - mFloor) * 60);

            var DecStr = string.Empty;
            if (this.Declination < 0)
            {
                DecStr = $"-{(int)dFloor}°{(int)mFloor}\'{sFloor}\"";
            }
            else
            {
                DecStr = $"{(int)dFloor}°{(int)mFloor}\'{sFloor}\"";
            }

            return DecStr;
        }

        public string toAzimuthString()
        {
            // Formats RightAscension as degrees rather than hours: 1.5 rad is 85.9437°, which
            // prints as 85°56'37".
            var dec = Math.Abs(this.RightAscension * 180 / Math.PI);

            var dFloor = Math.Floor(dec);

            var mFloor = Math.Floor((dec - dFloor) * 60);
            var sFloor = Math.Floor(((dec - dFloor) * 60 - mFloor) * 60);

            var DecStr = string.Empty;
            // The Vector3D constructor never produces a negative RA, so this branch matters only
            // for values passed to the other constructors.
            if (this.RightAscension < 0)
            {
                DecStr = $"-{(int)dFloor}°{(int)mFloor}\'{sFloor}\"";
            }
            else
            {
                DecStr = $"{(int)dFloor}°{(int)mFloor}\'{sFloor}\"";
            }

            return DecStr;
        }
    }
}
