/*
 * Builds 3x3 rotation matrices for astronomical frame changes: a combined precession and nutation
 * matrix for the current UTC time, and a horizontal matrix from local sidereal time and latitude.
 * GetMJDmsecNow gives the current Modified Julian Date in milliseconds, and GetSiderealTime turns
 * that into a sidereal angle in radians for HorizontalMatrix. The rotation helpers take radians.
 * Matrix products act right to left, so the rightmost factor acts first on a column vector.
 */
using MathNet.Numerics.LinearAlgebra.Double;
using System;

namespace EvmeVo.Util
{
    /*
     * https://sorabatake.jp/3006/
     * こちらのサイト記事の情報をベースにボア軸に対する歳差運動から逆方向に回転させる
     */
    public static class MatrixUtil
    {
        public static DenseMatrix PrecessionMatrixNow()
        {
            DateTime now = DateTime.UtcNow;
            int year = now.Year;
            // A fractional year with 30-day months, e.g. month 3, day 15 adds 2/12 + 15/360 ≈
            // 0.208 to the year; the time of day is ignored.
            double month = ((double)now.Month - 1) / 12;
            double day = ((double)now.Day) / 360;

            double targetYear = year + month + day;

            return PrecessionMatrix(2000.001368925, targetYear);
        }

        private static DenseMatrix PrecessionMatrix(double refYear, double targetYear)
        {
            const double DegToRad = Math.PI / 180;
            // T is in centuries from the reference epoch; every series below is a polynomial in T.
            double T = (targetYear - refYear) / 100;
            double TT = T * T;
            double TTT = TT * T;

            // zeta, Z and theta are in arcseconds until all three are converted to radians below.
            double zeta = 2306.2181 * T;
            zeta += 0.30188 * TT;
            zeta += 0.017998 * TTT;

            double Z = 2306.2181 * T;
            Z += 1.09468 * TT;
            Z += 0.018203 * TTT;

            double theta = 2004.3109 * T;
            theta -= 0.42665 * TT;
            theta -= 0.0418330 * TTT;

            zeta = zeta / 180 / 3600 * Math.PI;
            Z = Z / 180 / 3600 * Math.PI;
            theta = theta / 180 / 3600 * Math.PI;

            // Acts right to left: the zeta turn about Z first, then the theta tilt about X, then
            // the Z turn.
            DenseMatrix precessionMatrixAroundSpin = RotationMatrixZ(90 * DegToRad + Z) * RotationMatrixX(-theta) * RotationMatrixZ(-(90 * DegToRad - zeta));

            // 月の昇交点黄経(Ω)
            double moonNodeLongitude = (125.044556 - 1934.136185278 * T + 0.0020756 * TT) % 360 * DegToRad;
            // 太陽の平均黄経(L)
            double sunMeanLongitude = (280.4664556 + 36000.769750833 * T + 0.00303 * TT) % 360 * DegToRad;
            // 太陽の近日点黄経(Pi)
            double sunPerihelionLongitude = (282.9373472 + 1.71945972 * T + 0.00045694 * TT) % 360 * DegToRad;
            // 月の平均黄経(L)
            double moonMeanLongitude = (218.316644 + 481267.8812725 * T + 0.001466389 * TT) % 360 * DegToRad;

            // The truncated nutation series gives the nutation in longitude and in obliquity. Both
            // are in arcseconds until they are converted below.
            double nutationLongitude = (-17.1996 - 0.01742 * T) * Math.Sin(moonNodeLongitude)
                + (-1.3187 - 0.00016 * T) * Math.Sin(2 * sunMeanLongitude)
                + (0.2062 + 0.00002 * T) * Math.Sin(2 * moonNodeLongitude)
                + (0.1426 - 0.00034 * T) * Math.Sin(sunMeanLongitude - sunPerihelionLongitude)
                + (-0.2274 - 0.00002 * T) * Math.Sin(2 * moonMeanLongitude);

            // C# % keeps the sign, so the fundamental arguments above may be negative; this does
            // not change their sine or cosine.
            double nutationObliquity = (9.2025 + 0.00089 * T) * Math.Cos(moonNodeLongitude)
                + (0.5736 - 0.00031 * T) * Math.Cos(2 * sunMeanLongitude);

            // Arcseconds to radians: divide by 3600 for degrees, then by 180, then multiply by pi.
            nutationLongitude = (nutationLongitude / 3600.0) / 180.0 * Math.PI;
            nutationObliquity = (nutationObliquity / 3600.0) / 180.0 * Math.PI;

            // Mean obliquity in degrees, about 23.44 when T is near 0.
            double meanObliquity = 23.439291 - 0.0130041 * T + 1.6388e-6 * TT + 0.000000503 * TTT;
            meanObliquity = meanObliquity / 180.0 * Math.PI;

            // Acts right to left: precession, rotation by minus the mean obliquity about X,
            // nutation in longitude about Z, then rotation back about X by the true obliquity
            // (mean plus nutation).
            return RotationMatrixX(nutationObliquity + meanObliquity) * RotationMatrixZ(nutationLongitude) * RotationMatrixX(-meanObliquity) * precessionMatrixAroundSpin;

        }

        private static DenseMatrix RotationMatrixX(double angle)
        {
            // Right-handed rotation by angle radians about X; RotationMatrixY and RotationMatrixZ
            // follow the same convention for their axes.
            return DenseMatrix.OfArray(new[,]
            {
                { 1, 0, 0 },
                { 0, Math.Cos(angle), -Math.Sin(angle) },
                { 0, Math.Sin(angle), Math.Cos(angle) }
            });
        }

        private static DenseMatrix RotationMatrixY(double angle)
        {
            return DenseMatrix.OfArray(new[,]
            {
                { Math.Cos(angle), 0, Math.Sin(angle) },
                { 0, 1, 0 },
                { -Math.Sin(angle), 0, Math.Cos(angle) }
            });
        }

        private static DenseMatrix RotationMatrixZ(double angle)
        {
            return DenseMatrix.OfArray(new[,]
            {
                { Math.Cos(angle), -Math.Sin(angle), 0 },
                { Math.Sin(angle), Math.Cos(angle), 0 },
                { 0, 0, 1 }
            });
        }

        public static DenseMatrix HorizontalMatrix(double siderealTime, double latitude)
        {
            // Acts right to left: flip Y, rotate about Z by the sidereal time, tilt about Y by
            // latitude minus 90 degrees, then turn 180 degrees about Z. Both inputs are radians,
            // and the flip makes the determinant -1, so the result reverses handedness.
            return RotationMatrixZ(-Math.PI) * RotationMatrixY(-Math.PI / 2 + latitude) * RotationMatrixZ(siderealTime) * FlipMatrixY();
        }

        private static DenseMatrix FlipMatrixY()
        {
            // Mirror across the XZ plane, negating Y only.
            return DenseMatrix.OfArray(new double[,]
            {
                { 1, 0, 0 },
                { 0, -1, 0 },
                { 0, 0, 1 }
            });
        }

        // https://ja.wikipedia.org/wiki/%E4%BF%AE%E6%AD%A3%E3%83%A6%E3%83%AA%E3%82%A6%E3%82%B9%E6%97%A5
        public static long GetMJDmsecNow()
        {
            DateTime now = DateTime.UtcNow;
            int year = now.Year;
            int month = now.Month;
            int day = now.Day;
            int hour = now.Hour;
            int min = now.Minute;
            int sec = now.Second;
            int millisecond = now.Millisecond;

            // January and February count as months 13 and 14 of the previous year, so a leap day
            // falls at the end of the counted year.
            if (month <= 2)
            {
                month += 12;
                year -= 1;
            }

            // part2 and part3 apply the Gregorian 400-year and 100-year rules; for month 13, part4
            // is (int)(30.59 * 11) = 336.
            int part1 = (int)(365.25 * year);
            int part2 = year / 400;
            int part3 = year / 100;
            int part4 = (int)((30.59) * (month - 2));
            // The 24L factors keep the day term in long, while each time-of-day term stays within
            // int range (at most 86,400,000).
            long MJDmsec = ((part1 + part2 - part3 + part4 - 678912) + day) * 24L * 3600L * 1000L
                + (hour * 3600) * 1000
                + (min * 60) * 1000
                + (sec * 1000)
                + millisecond;

            return MJDmsec;
        }

        public static double GetSiderealTime(long MJDmsec, double longitude)
        {
            // ミリ秒[msec]→秒[s]
            double sec = MJDmsec / 1000.0d;
            // 秒[s]→日数[day]
            double day = sec / 24.0 / 60.0 / 60.0;

            // Sidereal time in revolutions: a fixed base, plus 1.002737909 revolutions per day
            // counted from day 40000, plus the longitude in degrees divided by 360.
            double siderealTime = 0.671262 + 1.002737909 * (day - 40000) + (longitude / 360);
            // Keeps the fractional revolution and converts it to radians, e.g. 12345.25 becomes
            // 0.25 and then pi/2; the cast truncates toward zero, so a negative sum gives a
            // negative angle.
            siderealTime = (siderealTime - (int)siderealTime) * 2.0d * Math.PI;

            return siderealTime;
        }
    }
}
