/*
 * Checks the polar-alignment code on synthetic data. Star fields are drawn from the same catalogue
 * the solver reads, then plate-solved, and the recovered pointing is compared with the one drawn.
 * Other tests check sidereal time, the horizontal matrix, vector round-trips, text formatting and
 * the rule for which coordinates count as no solution. DrawSky and PlateSolve both open star.db by
 * a relative name, so each test relies on the constructor's working-folder setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using EvmeVo.DataType;
using EvmeVo.PolarAlignment;
using EvmeVo.Util;
using MathNet.Spatial.Euclidean;
using Microsoft.Data.Sqlite;
using OpenCvSharp;
using Xunit;

namespace Autoguider.Tests
{
    public class PolarAlignmentTests
    {
        /// <summary>
        /// Multiplying degrees by this gives radians.
        /// </summary>
        private const double Deg = Math.PI / 180;

        public PolarAlignmentTests()
        {
            // PlateSolve reads star.db from the working folder, as the program does beside its exe.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// A binary frame of the catalogue stars to magnitude magLimit around (ra, dec), in the gnomonic
        /// projection of a 160 mm lens on 3.75 um pixels; each star a small filled disc.
        /// </summary>
        private static Mat DrawSky(double ra, double dec, double magLimit = 12, int width = 1920, int height = 1080)
        {
            var image = new Mat(height, width, MatType.CV_8UC1, Scalar.Black);
            // One pixel's angle in radians is the pixel pitch of 3.75e-3 mm over the 160 mm focal
            // length, about 2.34e-5 rad or 4.8 arcsec.
            double pixelRad = 3.75e-3 / 160;
            using var connection = new SqliteConnection("Filename=star.db");
            connection.Open();
            using var command = new SqliteCommand("select ra2000, dec2000 from NorthPole where mag <= @magLimit", connection);
            command.Parameters.AddWithValue("@magLimit", magLimit);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                double sRa = reader.GetDouble(0), sDec = reader.GetDouble(1);
                // This is the cosine of the angle between the frame centre and the star; dividing
                // the offsets by it gives the gnomonic projection.
                double cos = Math.Sin(dec) * Math.Sin(sDec) + Math.Cos(dec) * Math.Cos(sDec) * Math.Cos(sRa - ra);
                double x = Math.Cos(sDec) * Math.Sin(sRa - ra) / cos / pixelRad;
                double y = (Math.Cos(dec) * Math.Sin(sDec) - Math.Sin(dec) * Math.Cos(sDec) * Math.Cos(sRa - ra)) / cos / pixelRad;
                // y is subtracted because image rows grow downward while declination grows up the
                // frame.
                Cv2.Circle(image, new Point(width / 2 + x, height / 2 - y), 3, Scalar.White, -1);
            }
            return image;
        }

        [Theory]
        [InlineData(40, 89, 12, 1920, 1080)]
        // A sparse frame of six stars, whose brightest have only four catalogue neighbours.
        [InlineData(30, 89.6, 9.5, 1280, 960)]
        public void PlateSolveFindsThePointingOfAFrameNearThePole(double ra, double dec, double magLimit, int width, int height)
        {
            using var image = DrawSky(ra * Deg, dec * Deg, magLimit, width, height);

            var solved = new PlateSolve(160, 3.75).PolarPlateSolve(image, CancellationToken.None);

            Assert.False(solved.IsNaN());
            // The RA error is scaled by cos(dec) to make it a true angle on the sky; at 89° one
            // degree of RA spans only about 0.017° of sky, so the 0.03° bound stays meaningful.
            Assert.InRange(Math.Abs(solved.RightAscension / Deg - ra) * Math.Cos(dec * Deg), 0, 0.03);
            Assert.InRange(Math.Abs(solved.Declination / Deg - dec), 0, 0.03);
        }

        [Fact]
        public void CatalogueQuadsAreBuiltFromRealNeighboursOnly()
        {
            // Near 0h the search window holds a star with only four neighbours at most 0.1 mag
            // fainter, so a fifth corner would be the far sentinel (centroid near 5e8 arcsec).
            using var image = DrawSky(0, 89 * Deg);
            var solver = new PlateSolve(160, 3.75);

            Assert.False(solver.PolarPlateSolve(image, CancellationToken.None).IsNaN());

            // The private _databaseQuad list is read by reflection, so renaming that field or
            // changing its type breaks this test.
            var quads = (List<Quad>)typeof(PlateSolve).GetField("_databaseQuad", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(solver);
            Assert.NotEmpty(quads);
            // Real quads stay far inside 1e6, while a sentinel corner would push the centroid
            // towards 5e8.
            Assert.All(quads, quad => Assert.InRange(Math.Abs(quad.x) + Math.Abs(quad.y), 0, 1e6));
        }

        [Fact]
        public void PlateSolveOfABlankFrameIsNaN()
        {
            using var image = new Mat(1080, 1920, MatType.CV_8UC1, Scalar.Black);

            // A frame with no stars must report NaN rather than a guessed pointing.
            Assert.True(new PlateSolve(160, 3.75).PolarPlateSolve(image, CancellationToken.None).IsNaN());
        }

        [Fact]
        public void SiderealTimeMatchesThePublishedValue()
        {
            // 2000-01-01 12:00 UT is MJD 51544.5, when Greenwich mean sidereal time was 280.46 deg.
            long mjdMsec = (long)(51544.5 * 86400000);

            Assert.Equal(280.46 * Deg, MatrixUtil.GetSiderealTime(mjdMsec, 0), 3);
            // The second argument is in degrees and is added to the sidereal angle in radians, so
            // a 35 offset shifts the result by 35°.
            Assert.Equal((280.46 + 35) * Deg, MatrixUtil.GetSiderealTime(mjdMsec, 35), 3);
        }

        [Fact]
        public void HorizontalMatrixPutsThePoleAtTheLatitude()
        {
            foreach (double siderealTime in new[] { 0.0, 1.0, 4.0 })
            {
                // The celestial pole mapped into the horizontal frame must sit at an elevation
                // equal to the latitude, whatever the sidereal time.
                var pole = new PolarCoordinate(0, Math.PI / 2).toXYZ().TransformBy(MatrixUtil.HorizontalMatrix(siderealTime, 35 * Deg));
                Assert.Equal(35 * Deg, new PolarCoordinate(pole).Declination, 9);
            }
        }

        [Fact]
        public void PolarCoordinateGoesToAVectorAndBack()
        {
            var back = new PolarCoordinate(new PolarCoordinate(5.0, -0.3).toXYZ());
            Assert.Equal(5.0, back.RightAscension, 9);
            Assert.Equal(-0.3, back.Declination, 9);
            // toXYZ yields a unit vector, so the radius returns as 1.
            Assert.Equal(1.0, back.radius, 9);

            var pole = new PolarCoordinate(new Vector3D(0, 0, 2));
            // On the axis x and y are zero, and RA is expected to be exactly 0 rather than NaN.
            Assert.Equal(0, pole.RightAscension);
            Assert.Equal(Math.PI / 2, pole.Declination);
            Assert.Equal(2, pole.radius);
        }

        [Fact]
        public void CoordinatesFormatAsHoursAndDegrees()
        {
            // 15.5 s prints as 15s, so fractional seconds are dropped rather than rounded.
            Assert.Equal("2h30m15s", new PolarCoordinate((2 + 30 / 60.0 + 15.5 / 3600) * 15 * Deg, 0).toRAString());
            // The minus sign is kept even when the whole-degree part is zero.
            Assert.Equal("-0°30'0\"", new PolarCoordinate(0, -0.5 * Deg).toDECString());
            Assert.Equal("89°15'30\"", new PolarCoordinate(0, (89 + 15 / 60.0 + 30.5 / 3600) * Deg).toDECString());
            Assert.Equal("unknown", new PolarCoordinate(double.NaN, double.NaN).toRAString());
        }

        [Fact]
        public void DeclinationsAtOrBelowTheEquatorAreNotASolution()
        {
            // A declination of zero or below counts as no solution.
            Assert.True(new PolarCoordinate(1, 0).IsNaN());
            Assert.True(new PolarCoordinate(1, -0.5).IsNaN());
            Assert.False(new PolarCoordinate(1, 0.5).IsNaN());
        }
    }
}
