/*
 * Declares the camera operations the program uses: connecting and checking the link, trigger mode,
 * exposure and gain with their limits, sensor and pixel size, image delivery by callback or by
 * polling, and pulse guiding.
 */
using System;
using System.Windows.Media.Imaging;

namespace EvmeVo.Camera
{
    public interface ICamera
    {
        Action<BitmapSource> GetImageAction { set; }
        Action DisconnectedAction { set; }
        bool IsCameraImageReady { get; }
        bool IsConnected { get; }
        bool IsTriggerMode { get; set; }
        bool IsPulseGuiding { get; }
        double PixelSizeX { get; }
        double PixelSizeY { get; }
        int CameraXSize { get; }
        int CameraYSize { get; }
        /// <summary>
        /// TouptekCam reads and writes this in seconds.
        /// </summary>
        double Exposure { get; set; }
        double ExposureMax { get; }
        double ExposureMin { get; }
        Int16 Gain { get; set; }
        Int16 GainMax { get; }
        Int16 GainMin { get; }
        bool StartConnect();
        bool CheckConnect();
        void Trigger();
        BitmapSource GetBitmapSource();
        void PulseGuide(GuideDirections Direction, int Duration);
    }
}
