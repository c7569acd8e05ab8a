/*
 * Turns raw Bayer-pattern camera frames into grayscale data for two uses: display crops and
 * picking guide stars. GetGuideStar blurs and thresholds the frame and ranks the resulting blobs
 * by area. It keeps a blob only if its size is plausible, its surrounding window fits inside the
 * frame (IsRectOutOfImage), and that window holds no other blob of similar size
 * (CountStarFromMat). Each accepted star becomes a square ItemSource centred on its centroid, in
 * coordinates multiplied by the caller's scale. The class holds no state, so its methods can be
 * called in any order.
 */
using EvmeVo.CanvasItem;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;
using Point = OpenCvSharp.Point;
using Rect = OpenCvSharp.Rect;
using Size = OpenCvSharp.Size;

namespace EvmeVo.Util
{
    public static class ImageUtil
    {
        /// <summary>
        /// イメージピクセルサイズと焦点距離から実際の撮像シーンの角度を取得する
        /// </summary>
        /// <param name="focalLength">焦点距離（mm単位）</param>
        /// <param name="pixelSize">イメージセンシングの1ピクセルのサイズ（um単位）</param>
        /// <returns></returns>
        public static double GetFOVpp(int focalLength, double pixelSize)
        {
            // The result grows with pixel size and shrinks with focal length, e.g. 3.76 um at 200
            // mm gives 206 * 3.76 / 200 ≈ 3.87; the division is done in double, so a focal length
            // of 0 gives infinity for a positive pixel size instead of an exception.
            return (206 * pixelSize) / focalLength;
        }

        /// <summary>
        /// 赤道儀用位置補正システムが2x2のモノクロピクセルを元にカラー化しているのであわせてモノクロ化し、
        /// 星数確認、表示のためのトリミングを実施する
        /// </summary>
        /// <param name="bitmapSource">座標軸取得時のBitmapSource</param>
        /// <param name="rect">trim範囲</param>
        /// <returns>2x2デベイヤートリム済み</returns>
        public static BitmapSource GetDeBayerTrimBitmap(BitmapSource bitmapSource, Int32Rect rect)
        {
            using Mat src = BitmapSourceConverter.ToMat(bitmapSource);
            using Mat srcGray = new Mat();
            // Demosaics the RG Bayer pattern straight to a single-channel image of the same size,
            // so rect is given in the source frame's pixel coordinates.
            Cv2.CvtColor(src, srcGray, ColorConversionCodes.BayerRG2GRAY);

            CroppedBitmap trimMat = new(srcGray.ToBitmapSource(), rect);
            // Freezing makes the cropped bitmap read-only so it can be handed to another thread,
            // such as the UI thread, after this method returns.
            trimMat.Freeze();
            return trimMat;
        }

        public static List<ItemSource> GetGuideStar(Mat src, double scale)
        {
            List<ItemSource> stars = new List<ItemSource>();
            using (Mat dist = new Mat())
            using (Mat grayMat = new Mat())
            using (Mat maskMat = new Mat())
            {
                Cv2.CvtColor(src, dist, ColorConversionCodes.BayerRG2GRAY);
                // A 5x5 Gaussian with sigma 3 smooths pixel noise before thresholding; Reflect101
                // mirrors edge pixels instead of padding with black.
                Cv2.GaussianBlur(dist, grayMat, new Size(5, 5), 3, 0, BorderTypes.Reflect101);
                // With the Triangle flag the given threshold of 0 is ignored and a level is chosen
                // from the histogram, giving a 0/255 mask of bright regions.
                Cv2.Threshold(grayMat, maskMat, 0, 255, ThresholdTypes.Triangle);

                Cv2.FindContours(maskMat, out Point[][] contours, out HierarchyIndex[] _, RetrievalModes.List, ContourApproximationModes.ApproxSimple);

                // Each entry packs the contour index in X and its area in Y; Point stores ints, so
                // areas are truncated, e.g. 12.7 becomes 12. The 400 is only an initial capacity.
                List<Point> areaSortList = new List<Point>(400);
                for (int i = 0; i < contours.Length; i++)
                {
                    double area = Cv2.ContourArea(contours[i]);
                    areaSortList.Add(new Point(i, area));
                }

                // Largest area first, so candidates are tried and returned from the biggest blob
                // down; equal truncated areas compare as 0.
                areaSortList.Sort((a, b) =>
                {
                    // 大きい順
                    return (int)(b.Y - a.Y);
                });

                foreach (Point p in areaSortList)
                {
                    Point[] point = contours[p.X];
                    // Equivalent diameter, the diameter of a circle with the contour's area, e.g.
                    // area 78.54 gives 2 * sqrt(25) = 10.
                    double r = Math.Sqrt(Cv2.ContourArea(point) / Math.PI) * 2;
                    // A zero-area contour has a diameter of 0 and is rejected by the size check
                    // below before this centroid is used.
                    Moments m = Cv2.Moments(point);
                    Point2d gravity = new Point2d()
                    {// 重心
                        X = m.M10 / m.M00,
                        Y = m.M01 / m.M00
                    };

                    // Only blobs between 4 and 50 pixels across are star candidates.
                    if (r > 4 && r < 50)
                    {
                        // The side starts at six diameters and is clamped to 48..72, then scaled
                        // by 2.5; e.g. r = 10 gives 60 and a 150x150 window, while r = 5 gives 30,
                        // raised to 48, and a 120x120 window.
                        int maskSize = (int)(r * 6);
                        int maskMin = 48;
                        int maskMax = 72;

                        if (maskSize < maskMin)
                        {
                            maskSize = maskMin;
                        }
                        else if (maskSize > maskMax)
                        {
                            maskSize = maskMax;
                        }

                        int maskWidth = (int)(maskSize * 2.5);
                        int maskHeight = (int)(maskSize * 2.5);

                        // centerX and centerY hold the window's top-left corner, which places the
                        // centroid in the middle of the window.
                        int centerX = (int)Math.Round(gravity.X - maskWidth / 2d);
                        int centerY = (int)Math.Round(gravity.Y - maskHeight / 2d);

                        // Candidates whose window IsRectOutOfImage reports as leaving the frame
                        // are dropped before the submatrix is taken.
                        if (ImageUtil.IsRectOutOfImage(new Int32Rect(centerX, centerY, maskWidth, maskHeight), src.Width, src.Height))
                        {
                            continue;
                        }

                        using Mat tmpMat = maskMat[new Rect(centerX, centerY, maskWidth, maskHeight)];
                        // The count runs on the threshold mask, not the blurred image, with the
                        // candidate's own diameter as the size reference.
                        if (ImageUtil.CountStarFromMat(tmpMat, r) != 1)
                        {
                            // 近くに星があったらスルー
                            continue;
                        }

                        double starSize = maskSize * scale;
                        // starPoint is the scaled top-left, so the square is centred on the
                        // centroid, e.g. maskSize 60, scale 0.5 and centroid (400,300) give side
                        // 30 at (185,135).
                        Point2d starPoint = new Point2d(gravity.X * scale - starSize / 2, gravity.Y * scale - starSize / 2);
                        // Closed square path drawn from the marker's own origin, so X and Y alone
                        // place it.
                        string data = string.Format("M0,0 L0,{0} L{0},{0} L{0},0 Z", starSize);
                        ItemSource itemSource = new ItemSource() { X = starPoint.X, Y = starPoint.Y, Width = starSize, Height = starSize, Data = data, Index = 0 };
                        stars.Add(itemSource);
                    }
                }
            }

            return stars;
        }

        public static bool IsRectOutOfImage(Int32Rect trimRect, int imageWidth, int imageHeight)
        {
            // A negative left or top edge is out of range whatever the quadrant.
            if (trimRect.X < 0 || trimRect.Y < 0)
            {
                return true;
            }

            Point2d centerPoint = new Point2d(trimRect.X + trimRect.Width / 2d, trimRect.Y + trimRect.Height / 2d);
            // The window centre is taken relative to the frame centre with Y flipped to point up,
            // so the sign pair picks a quadrant and only the corner facing it is tested; e.g. on
            // 640x480 the window (600,10,60,60) has centre (630,40), offset (310,200), quadrant 1,
            // corner (660,10), and 660 > 640 returns true.
            Point2d originPoint = new Point2d(centerPoint.X - imageWidth / 2d, -(centerPoint.Y - imageHeight / 2d));
            // X++, Y++ 1象限
            if (originPoint.X >= 0 && originPoint.Y >= 0)
            {
                Point2d cornerPoint = new Point2d(trimRect.X + trimRect.Width, trimRect.Y);
                if (cornerPoint.X > imageWidth || cornerPoint.Y < 0)
                {
                    return true;
                }
            }
            // X-- Y++ 2象限
            else if (originPoint.X <= 0 && originPoint.Y >= 0)
            {
                Point2d cornerPoint = new Point2d(trimRect.X, trimRect.Y);
                if (cornerPoint.X < 0 || cornerPoint.Y < 0)
                {
                    return true;
                }
            }
            // X-- Y-- 3象限
            else if (originPoint.X <= 0 && originPoint.Y <= 0)
            {
                Point2d cornerPoint = new Point2d(trimRect.X, trimRect.Y + trimRect.Height);
                if (cornerPoint.X < 0 || cornerPoint.Y > imageHeight)
                {
                    return true;
                }
            }
            // X++ Y-- 4象限
            else if (originPoint.X >= 0 && originPoint.Y <= 0)
            {
                Point2d cornerPoint = new Point2d(trimRect.X + trimRect.Width, trimRect.Y + trimRect.Height);
                if (cornerPoint.X > imageWidth || cornerPoint.Y > imageHeight)
                {
                    return true;
                }
            }

            return false;
        }

        public static int CountStarFromMat(Mat starMat, double targetDiameter)
        {
            // ApproxNone keeps every boundary point; only the area of each contour is used here.
            Cv2.FindContours(starMat, out Point[][] contours, out HierarchyIndex[] _, RetrievalModes.List, ContourApproximationModes.ApproxNone);
            int starCount = 0;
            foreach (Point[] point in contours)
            {
                double r = Math.Sqrt(Cv2.ContourArea(point) / Math.PI) * 2;
                // Blobs larger than the target always count, e.g. with target 12 a blob of r = 5
                // or r = 20 counts but r = 4 does not.
                if (targetDiameter - r <= 7.5)
                {
                    // インフォーカス時のサイズとマスク後サイズの差分が7.5以内であれば星とみなす
                    starCount++;
                }
            }
            return starCount;
        }
    }
}
