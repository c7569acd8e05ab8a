// Stand-in for OpenCvSharp4.WpfExtensions, which the package registry here does not serve.
// Only what the program calls: 8-bit single-channel Mats to and from Gray8 bitmaps.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OpenCvSharp.WpfExtensions
{
    public static class BitmapSourceConverter
    {
        public static BitmapSource ToBitmapSource(this Mat src)
        {
            if (src.Type() != MatType.CV_8UC1)
                throw new NotSupportedException("Only CV_8UC1 images are supported.");
            int stride = (int)src.Step();
            return BitmapSource.Create(src.Width, src.Height, 96, 96, PixelFormats.Gray8, null,
                src.Data, stride * src.Height, stride);
        }

        public static Mat ToMat(this BitmapSource src)
        {
            if (src.Format != PixelFormats.Gray8)
                throw new NotSupportedException("Only Gray8 bitmaps are supported.");
            var mat = new Mat(src.PixelHeight, src.PixelWidth, MatType.CV_8UC1);
            int stride = (int)mat.Step();
            src.CopyPixels(Int32Rect.Empty, mat.Data, stride * mat.Height, stride);
            return mat;
        }
    }
}
