/*
 * xUnit tests of the guiding helpers: star detection and bounds checks in ImageUtil, the signed
 * angle and rotation of the internal VectorUtil, the newest-only frame queue and the pair
 * enumeration extension. Star frames are drawn with OpenCV as filled, blurred circles on a dark
 * 8-bit frame.
 */
using System;
using System.Linq;
using System.Windows;
using EvmeVo.Extension;
using EvmeVo.Util;
using OpenCvSharp;
using Xunit;
using Point = OpenCvSharp.Point;
using Size = OpenCvSharp.Size;

namespace Autoguider.Tests
{
    public class GuidingTests
    {
        // VectorUtil is internal. Mono cannot read the attributes of the WPF assembly that an
        // InternalsVisibleTo check needs, so its two methods are called through reflection.
        private static readonly Type VectorUtil = typeof(ImageUtil).Assembly.GetType("EvmeVo.Util.VectorUtil");

        private static double AngleBetween(Vec2d vector1, Vec2d vector2) =>
            (double)VectorUtil.GetMethod("AngleBetween").Invoke(null, new object[] { vector1, vector2 });

        private static Vec2d Rotate(Vec2d vector, double degree) =>
            (Vec2d)VectorUtil.GetMethod("Rotate").Invoke(null, new object[] { vector, degree });

        /// <summary>
        /// A raw frame with blurred round stars, the same value on every Bayer site.
        /// </summary>
        private static Mat DrawStars(params (int X, int Y)[] stars)
        {
            // Rows first: 960 rows by 1280 columns, a background of 10 with stars filled to 220 at
            // radius 5 and then softened by a 5x5 Gaussian blur.
            var image = new Mat(960, 1280, MatType.CV_8UC1, new Scalar(10));
            foreach (var star in stars)
                Cv2.Circle(image, new Point(star.X, star.Y), 5, new Scalar(220), -1);
            Cv2.GaussianBlur(image, image, new Size(5, 5), 1.5);
            return image;
        }

        [Fact]
        public void GetGuideStarKeepsIsolatedStarsOnly()
        {
            // Two isolated stars, a close pair and a star near the left edge.
            using var image = DrawStars((300, 300), (900, 600), (600, 200), (630, 200), (40, 700));
            // Found rectangles are in scaled coordinates, so the star at (300, 300) is expected
            // near (150, 150).
            const double scale = 0.5;

            var found = ImageUtil.GetGuideStar(image, scale);

            // Of the five stars the test expects only the two isolated ones: the pair 30 pixels
            // apart and the star 40 pixels from the left edge are both left out.
            Assert.Equal(2, found.Count);
            // Centres use integer division of the size; precision 0 compares both values rounded
            // to whole pixels.
            var centres = found.Select(s => (X: s.X + s.Width / 2, Y: s.Y + s.Height / 2)).OrderBy(c => c.X).ToList();
            Assert.Equal(300 * scale, centres[0].X, 0);
            Assert.Equal(300 * scale, centres[0].Y, 0);
            Assert.Equal(900 * scale, centres[1].X, 0);
            Assert.Equal(600 * scale, centres[1].Y, 0);
            Assert.All(found, s => Assert.Equal(s.Width, s.Height));
        }

        [Fact]
        public void GetGuideStarFindsNothingOnAnEmptyFrame()
        {
            using var image = DrawStars();

            Assert.Empty(ImageUtil.GetGuideStar(image, 1));
        }

        [Fact]
        public void RectsCrossingAnyEdgeAreOutOfTheImage()
        {
            // Edges count as inside: 1130 + 150 = 1280 and 810 + 150 = 960 reach the frame's
            // border exactly and still fit, while 1200 + 150 = 1350 or 900 + 150 = 1050 passes it.
            Assert.False(ImageUtil.IsRectOutOfImage(new Int32Rect(100, 100, 150, 150), 1280, 960));
            Assert.False(ImageUtil.IsRectOutOfImage(new Int32Rect(1130, 810, 150, 150), 1280, 960));
            Assert.True(ImageUtil.IsRectOutOfImage(new Int32Rect(-1, 400, 150, 150), 1280, 960));
            Assert.True(ImageUtil.IsRectOutOfImage(new Int32Rect(400, -1, 150, 150), 1280, 960));
            Assert.True(ImageUtil.IsRectOutOfImage(new Int32Rect(1200, 100, 150, 150), 1280, 960));
            Assert.True(ImageUtil.IsRectOutOfImage(new Int32Rect(1200, 700, 150, 150), 1280, 960));
            Assert.True(ImageUtil.IsRectOutOfImage(new Int32Rect(100, 900, 150, 150), 1280, 960));
        }

        [Fact]
        public void AngleBetweenIsSignedAndWithinHalfATurn()
        {
            // The angle goes from the first vector to the second, positive one way and negative
            // the other, and opposite vectors give +180 rather than -180.
            Assert.Equal(90, AngleBetween(new Vec2d(1, 0), new Vec2d(0, 1)), 9);
            Assert.Equal(-90, AngleBetween(new Vec2d(0, 1), new Vec2d(1, 0)), 9);
            Assert.Equal(180, AngleBetween(new Vec2d(1, 0), new Vec2d(-1, 0)), 9);
        }

        [Fact]
        public void RotatingByTheCalibratedAngleTurnsTheEastMoveOntoTheRaAxis()
        {
            // Calibration measures the angle of the east move from (-1, 0); guiding rotates errors by it.
            var eastMove = new Vec2d(-3, -4);
            // For (-1, 0) to (-3, -4), atan2 of cross 4 and dot 3 is about 53.13 degrees; rotating
            // the move of length 5 by it is expected to give (-5, 0).
            double angle = AngleBetween(new Vec2d(-1, 0), eastMove);

            var rotated = Rotate(eastMove, angle);

            Assert.Equal(-5, rotated.Item0, 9);
            Assert.Equal(0, rotated.Item1, 9);
        }

        [Fact]
        public void FrameQueueKeepsOnlyTheNewestFrame()
        {
            // Capacity 1: further adds do not block but replace the waiting item, so only 3
            // remains to take.
            var queue = new MostRecentBlockingCollection<int>(1);
            queue.Add(1);
            queue.Add(2);
            queue.Add(3);

            Assert.Equal(1, queue.Count);
            Assert.Equal(3, queue.Take());
            Assert.Equal(0, queue.Count);
        }

        [Fact]
        public void EnumerateGivesEachPairOnceInInputOrder()
        {
            // Pairs are index combinations in input order, so three elements give three pairs.
            var pairs = new[] { 'a', 'b', 'c' }.Enumerate(2).Select(p => new string(p));

            Assert.Equal(new[] { "ab", "ac", "bc" }, pairs);
            // Equal or null elements are told apart by their position.
            Assert.Equal(new[] { "aa", "ab", "ab" }, new[] { 'a', 'a', 'b' }.Enumerate(2).Select(p => new string(p)));
            // Two nulls and "a" still give three pairs, since elements are taken by position, not
            // compared.
            Assert.Equal(3, new[] { null, "a", null }.Enumerate(2).Count());
        }
    }
}
