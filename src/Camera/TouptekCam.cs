/*
 * Drives a Toupcam camera through the ICamera contract. StartConnect opens a VA225C, reads its
 * size, pixel size and gain and exposure ranges into fields, sets manual exposure, raw mode and
 * continuous capture, and starts pull mode with DelegateOnEventCallback as the event handler. On
 * each image event, GetImage pulls one frame into an 8-bit single-channel Mat, turns it into a
 * frozen BitmapSource, stores it and hands it to GetImageAction; a poller can instead check
 * IsCameraImageReady and fetch the frame with GetBitmapSource. The trigger, exposure and gain
 * setters write straight to _cam, so a successful StartConnect must come first.
 */
using System;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;

namespace EvmeVo.Camera
{
    public class TouptekCam : EvmeVo.Camera.ICamera
    {
        // カメラのオブジェクト Publicクラスの参照用
        private Toupcam _cam;
        // ビットマップ
        private System.Windows.Media.Imaging.BitmapSource _previewBitmap;
        // カメラのサイズ
        private int _imageWidth;
        // カメラのサイズ
        private int _imageHeight;
        private bool _isConnected;
        private bool _isPulseGuiding;
        private bool _isTriggerMode;
        /// <summary>
        /// Set by GetImage when a frame is stored and cleared by GetBitmapSource, so a poller sees
        /// a given frame as ready only until it reads it.
        /// </summary>
        private bool _isCameraImageReady;
        private Action<BitmapSource> _getImageAction;
        private Action _disconnectedAction;
        /// <summary>
        /// Replaced on each non-stop pulse; earlier timers are not stopped and still fire.
        /// </summary>
        private System.Timers.Timer _guidepulseTimer;
        // ピクセルサイズ X
        private float _pixelSizeX = 3.75f;
        // ピクセルサイズ Y
        private float _pixelSizeY = 3.75f;
        // 設定している Gain
        private ushort _gain = 100;
        // 設定している Gain の最小値
        private ushort _gainMin = 100;
        // 設定している Gain の最大値
        private ushort _gainMax = 5000;
        // 設定している ExposureTime
        private uint _expotime = 135;
        // 設定している ExposureTime の最小値
        private uint _expotimeMin = 135;
        // 設定している ExposureTime の最大値
        private uint _expotimeMax = 1000000000;
        public bool IsConnected
        {
            get { return _isConnected; }
        }
        public bool IsPulseGuiding
        {
            get { return _isPulseGuiding; }
        }
        public bool IsCameraImageReady
        {
            get { return _isCameraImageReady; }
        }
        public bool IsTriggerMode
        {
            get { return _isTriggerMode; }
            set
            {
                _isTriggerMode = value;
                // _cam must already be open from StartConnect; the field is stored before the
                // device call is made.
                if (_isTriggerMode)
                {
                    _cam.put_Option(Toupcam.eOPTION.OPTION_TRIGGER, 1);
                }
                else
                {
                    _cam.put_Option(Toupcam.eOPTION.OPTION_TRIGGER, 0);
                }
            }
        }

        public Action<BitmapSource> GetImageAction
        {
            set
            {
                _getImageAction = value;
            }
        }
        public Action DisconnectedAction
        {
            set
            {
                _disconnectedAction = value;
            }
        }

        /// <summary>
        /// _expotime holds millionths of a second, so 0.5 s is stored as 500000 and reads back as
        /// 0.5. The cast truncates: 0.0001355 s becomes 135.5 and is stored as 135.
        /// </summary>
        public double Exposure
        {
            get { return _expotime / (Math.Pow(10, 6)); }
            set 
            { 
                _expotime = (uint)(value * (Math.Pow(10, 6))); 
                _cam.put_ExpoTime(_expotime); 
            }
        }
        /// <summary>
        /// Until StartConnect reads the device range, this is the default 1e9 / 1e6 = 1000 s.
        /// </summary>
        public double ExposureMax
        {
            get { return _expotimeMax / Math.Pow(10, 6); }
        }

        public double ExposureMin
        {
            get { return _expotimeMin / Math.Pow(10, 6); }
        }
        /// <summary>
        /// The setter stores the value and sends it to the camera as analog gain; the default range
        /// of 100 to 5000 is replaced by the device range in StartConnect.
        /// </summary>
        public Int16 Gain
        {
            get { return (Int16)_gain; }
            set 
            { 
                _gain = (ushort)value; 
                _cam.put_ExpoAGain(_gain);  
            }
        }

        public Int16 GainMax
        {
            get { return (Int16)_gainMax; }
        }

        public Int16 GainMin
        {
            get { return (Int16)_gainMin; }
        }

        /// <summary>
        /// Zero until StartConnect reads the sensor size.
        /// </summary>
        public int CameraXSize
        {
            get { return _imageWidth; }
        }

        public int CameraYSize
        {
            get { return _imageHeight; }
        }
        /// <summary>
        /// 3.75 until StartConnect reads the camera's pixel size for resolution index 0.
        /// </summary>
        public double PixelSizeX
        {
            get { return _pixelSizeX; }
        }
        public double PixelSizeY
        {
            get { return _pixelSizeY; }
        }
        public bool StartConnect()
        {
           
            // A repeat call while connected returns at once, so the settings and the callback are
            // not applied a second time.
            if (_isConnected == true)
            {
                return true;
            }
            var devices = Toupcam.EnumV2();
            if (devices.Length == 0)
            {
                _isConnected = false;
                return false;
            }

            // The first device whose model is "VA225C" is opened. Connection fails when there is
            // none.
            int index = Array.FindIndex(devices, device => device.model.name == "VA225C");
            if (index < 0)
            {
                _isConnected = false;
                return false;
            }

            // A handle left over from an earlier connection is closed before the new one replaces
            // it.
            if (_cam != null)
            {
                _cam.Close();
            }
            _cam = Toupcam.Open(devices[index].id);
            
            // Each range call also returns a third value, which replaces the current gain and
            // exposure, so those properties report the camera's values after connecting.
            _cam.get_Size(out _imageWidth, out _imageHeight);
            _cam.get_PixelSize(0, out _pixelSizeX, out _pixelSizeY);
            _cam.get_ExpoAGainRange(out _gainMin, out _gainMax, out _gain);
            _cam.get_ExpTimeRange(out _expotimeMin, out _expotimeMax, out _expotime);
            // With auto exposure off, Exposure and Gain keep the values that are set. Trigger mode
            // starts off, which matches the false default of _isTriggerMode.
            _cam.put_AutoExpoEnable(false);
            _cam.put_Option(Toupcam.eOPTION.OPTION_RAW, 1);
            _cam.put_Option(Toupcam.eOPTION.OPTION_BITDEPTH, 0);
            _cam.put_Option(Toupcam.eOPTION.OPTION_CG, 1);
            _cam.put_Option(Toupcam.eOPTION.OPTION_TRIGGER, 0);
            _cam.put_Option(Toupcam.eOPTION.OPTION_CALLBACK_THREAD, 1);
            // From here on, frames and disconnects reach this instance only through
            // DelegateOnEventCallback.
            Toupcam.DelegateEventCallback pCallbackEvent = new Toupcam.DelegateEventCallback(DelegateOnEventCallback);
            _cam.StartPullModeWithCallback(pCallbackEvent);
            _isConnected = true;
            return true;
        }
        public bool CheckConnect()
        {
            // Reports connected while a camera opened by StartConnect is open and any Toupcam
            // device is present, not necessarily the one that was opened.
            if (Toupcam.EnumV2().Length == 0)
            {
                _isConnected = false;
                return _isConnected;
            }
            return _isConnected;
        }
        public void Trigger()
        {
            // Requests one frame; the image comes later through the EVENT_IMAGE callback, not as a
            // return value.
            _cam.Trigger(1);
        }
        /// <summary>
        /// Duration is in milliseconds. IsPulseGuiding stays true until a one-shot timer of the
        /// same length, at least 1 ms, fires. A stop command returns before setting the flag or
        /// starting the timer.
        /// </summary>
        public void PulseGuide(GuideDirections Direction, int Duration)
        {
            UInt32 value = (UInt32)Duration;
            System.Timers.Timer guidepulseTimer = new System.Timers.Timer();
            guidepulseTimer.AutoReset = false;
            guidepulseTimer.Interval = Math.Max(1, Duration);
            guidepulseTimer.Elapsed += GuidepulseTimer_Elapsed;
            switch (Direction)
            {
                case GuideDirections.guideNorth:
                    _cam.ST4PulseGuide(Toupcam.eDirection.DIRECTION_NORTH, value);
                    break;
                case GuideDirections.guideSouth:
                    _cam.ST4PulseGuide(Toupcam.eDirection.DIRECTION_SOUTH, value);
                    break;
                case GuideDirections.guideEast:
                    _cam.ST4PulseGuide(Toupcam.eDirection.DIRECTION_EAST, value);
                    break;
                case GuideDirections.guideWest:
                    _cam.ST4PulseGuide(Toupcam.eDirection.DIRECTION_WEST, value);
                    break;
                case GuideDirections.guideStop:
                    _cam.ST4PulseGuide(Toupcam.eDirection.DIRECTION_STOP, value);
                    return;
            }
            // Reached after any of the four direction cases, and also by a direction value that
            // matches no case, in which case no pulse is sent but the flag is still set.
            _isPulseGuiding = true;
            _guidepulseTimer = guidepulseTimer;
            guidepulseTimer.Enabled = true;
        }
        private void GuidepulseTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Only the timer of the latest pulse ends it; an earlier pulse's timer leaves the flag.
            if (sender == _guidepulseTimer) _isPulseGuiding = false;
        }
        private void GetImage()
        {
            // The Mat buffer is width × height bytes, matching the 8 bits per pixel requested from
            // PullImage.
            using (var m = new Mat(new OpenCvSharp.Size(_imageWidth, _imageHeight), MatType.CV_8UC1))
            {
                var info = default(Toupcam.FrameInfoV4);
                _cam.PullImage(m.Data, 0, 8, 0, out info);

                // ビットマップに変換       
                var image = m.ToBitmapSource();
                // Freezing lets the bitmap, made on the camera callback thread, be read from the
                // UI thread.
                image.Freeze();
                _previewBitmap = image;
                _isCameraImageReady = true;
            }
        }
        public System.Windows.Media.Imaging.BitmapSource GetBitmapSource()
        {
            // Returns the last stored frame, or null before the first one, whether or not the
            // ready flag was set.
            _isCameraImageReady = false;
            return _previewBitmap;
        }

        private void DelegateOnEventCallback(Toupcam.eEVENT nEvent)
        {
            if (nEvent == Toupcam.eEVENT.EVENT_IMAGE)
            {
                //撮影された画像を取得する
                GetImage();
                // The action receives the same bitmap that GetBitmapSource returns.
                _getImageAction?.Invoke(_previewBitmap);
            }
            else if (nEvent == Toupcam.eEVENT.EVENT_DISCONNECTED)
            {
                // DisconnectedAction must be set before a disconnect can occur, since it is
                // invoked with no null check.
                _disconnectedAction();
                _isConnected = false;
            }
        }
    }
}
