// Stand-in for the guide camera maker's SDK class Toupcam, which is not available here.
// It simulates one camera on a mount so that the program runs with no camera attached: raw 8-bit
// Bayer frames of a fixed star field that drifts slowly and moves while ST4 guide pulses last.
// For a real camera, the maker's SDK file and its native library replace this file.
using System;
using System.Runtime.InteropServices;
using System.Threading;

public class Toupcam
{
    public enum eOPTION { OPTION_RAW, OPTION_BITDEPTH, OPTION_CG, OPTION_TRIGGER, OPTION_CALLBACK_THREAD }

    public enum eEVENT { EVENT_IMAGE, EVENT_DISCONNECTED }

    public enum eDirection { DIRECTION_NORTH, DIRECTION_SOUTH, DIRECTION_EAST, DIRECTION_WEST, DIRECTION_STOP }

    public delegate void DelegateEventCallback(eEVENT nEvent);

    public class ModelV2
    {
        public string name;
    }

    public class DeviceV2
    {
        public string id;
        public ModelV2 model;
    }

    public struct FrameInfoV4 { }

    private const int Width = 1280;
    private const int Height = 960;
    private const double GuideRatePixelPerSec = 3.0;
    private const double DriftXPixelPerSec = 0.15;
    private const double DriftYPixelPerSec = 0.05;

    // Star positions (pixels) and peak brightness at 0.1 s and gain 100.
    private static readonly double[,] Stars =
    {
        { 240, 200, 120 }, { 640, 180, 200 }, { 1040, 220, 90 }, { 300, 480, 150 },
        { 660, 470, 250 }, { 980, 520, 110 }, { 260, 760, 180 }, { 720, 780, 100 }, { 1060, 770, 140 }
    };

    private readonly object _lock = new object();
    private readonly AutoResetEvent _triggered = new AutoResetEvent(false);
    private readonly Random _random = new Random();
    private byte[] _frame = new byte[Width * Height];
    private DelegateEventCallback _callback;
    private volatile bool _running;
    /// <summary>
    /// Only OPTION_TRIGGER changes anything here; the other options of put_Option are ignored.
    /// </summary>
    private volatile bool _triggerMode;
    private uint _expoTime = 100000;
    private ushort _gain = 100;

    // Field offset in pixels, the time it was last brought up to date, and the running pulse.
    private double _offsetX;
    private double _offsetY;
    private DateTime _updated = DateTime.UtcNow;
    private eDirection _pulse = eDirection.DIRECTION_STOP;
    private DateTime _pulseEnd;

    /// <summary>
    /// Always lists one simulated device, whether or not a camera is attached, unlike the SDK,
    /// which lists the cameras actually connected.
    /// </summary>
    public static DeviceV2[] EnumV2()
    {
        return new[] { new DeviceV2 { id = "sim-0", model = new ModelV2 { name = "VA225C" } } };
    }

    public static Toupcam Open(string id) => new Toupcam();

    public void Close()
    {
        _running = false;
        _triggered.Set();
    }

    public void get_Size(out int width, out int height)
    {
        width = Width;
        height = Height;
    }

    public void get_PixelSize(int resolutionIndex, out float x, out float y)
    {
        x = 3.75f;
        y = 3.75f;
    }

    public void get_ExpoAGainRange(out ushort min, out ushort max, out ushort def)
    {
        min = 100;
        max = 5000;
        def = 100;
    }

    public void get_ExpTimeRange(out uint min, out uint max, out uint def)
    {
        min = 135;
        max = 60000000;
        def = 100000;
    }

    /// <summary>
    /// Does nothing in this stub, unlike the SDK, which turns automatic exposure on or off;
    /// exposure here follows only put_ExpoTime and put_ExpoAGain.
    /// </summary>
    public void put_AutoExpoEnable(bool enable) { }

    public void put_Option(eOPTION option, int value)
    {
        if (option == eOPTION.OPTION_TRIGGER) _triggerMode = value == 1;
    }

    public void put_ExpoTime(uint microseconds) => _expoTime = microseconds;

    public void put_ExpoAGain(ushort gain) => _gain = gain;

    public void StartPullModeWithCallback(DelegateEventCallback callback)
    {
        _callback = callback;
        _running = true;
        new Thread(Run) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Each call releases at most one frame whatever the count; several calls before the capture
    /// thread waits still give one frame, since the event resets after one wait.
    /// </summary>
    public void Trigger(ushort count) => _triggered.Set();

    public void ST4PulseGuide(eDirection direction, uint milliseconds)
    {
        lock (_lock)
        {
            Advance(DateTime.UtcNow);
            _pulse = direction;
            _pulseEnd = _updated.AddMilliseconds(milliseconds);
        }
    }

    public void PullImage(IntPtr buffer, int resolutionIndex, int bits, int rowPitch, out FrameInfoV4 info)
    {
        int pitch = rowPitch > 0 ? rowPitch : Width;
        lock (_lock)
        {
            for (int y = 0; y < Height; y++)
                Marshal.Copy(_frame, y * Width, buffer + y * pitch, Width);
        }
        info = default;
    }

    private void Run()
    {
        while (_running)
        {
            if (_triggerMode && !_triggered.WaitOne(100)) continue;
            Thread.Sleep(Math.Max(100, (int)(_expoTime / 1000)));
            if (!_running) break;
            Render();
            _callback?.Invoke(eEVENT.EVENT_IMAGE);
        }
    }

    /// <summary>
    /// Moves the field by the drift and by the part of the running pulse up to now.
    /// </summary>
    private void Advance(DateTime now)
    {
        double seconds = (now - _updated).TotalSeconds;
        double pulseSeconds = Math.Max(0, Math.Min(seconds, (_pulseEnd - _updated).TotalSeconds));
        _offsetX += DriftXPixelPerSec * seconds;
        _offsetY += DriftYPixelPerSec * seconds;
        switch (_pulse)
        {
            case eDirection.DIRECTION_NORTH: _offsetY -= GuideRatePixelPerSec * pulseSeconds; break;
            case eDirection.DIRECTION_SOUTH: _offsetY += GuideRatePixelPerSec * pulseSeconds; break;
            case eDirection.DIRECTION_EAST: _offsetX -= GuideRatePixelPerSec * pulseSeconds; break;
            case eDirection.DIRECTION_WEST: _offsetX += GuideRatePixelPerSec * pulseSeconds; break;
        }
        _updated = now;
    }

    /// <summary>
    /// Draws a dark noisy background and Gaussian stars, each 2x2 Bayer cell one value.
    /// </summary>
    private void Render()
    {
        var frame = new byte[Width * Height];
        for (int i = 0; i < frame.Length; i++)
            frame[i] = (byte)(8 + _random.Next(5));

        double offsetX, offsetY;
        lock (_lock)
        {
            Advance(DateTime.UtcNow);
            offsetX = _offsetX;
            offsetY = _offsetY;
        }
        double brightness = _expoTime / 100000.0 * _gain / 100.0;
        const double sigma = 2.5;
        const int reach = 14;
        for (int s = 0; s < Stars.GetLength(0); s++)
        {
            double cx = Stars[s, 0] + offsetX;
            double cy = Stars[s, 1] + offsetY;
            double peak = Stars[s, 2] * brightness;
            int x0 = ((int)cx - reach) & ~1;
            int y0 = ((int)cy - reach) & ~1;
            for (int y = Math.Max(0, y0); y < Math.Min(Height - 1, y0 + 2 * reach); y += 2)
            {
                for (int x = Math.Max(0, x0); x < Math.Min(Width - 1, x0 + 2 * reach); x += 2)
                {
                    double dx = x + 1 - cx;
                    double dy = y + 1 - cy;
                    double value = frame[y * Width + x] + peak * Math.Exp(-(dx * dx + dy * dy) / (2 * sigma * sigma));
                    byte pixel = (byte)Math.Min(255, value);
                    frame[y * Width + x] = pixel;
                    frame[y * Width + x + 1] = pixel;
                    frame[(y + 1) * Width + x] = pixel;
                    frame[(y + 1) * Width + x + 1] = pixel;
                }
            }
        }
        lock (_lock)
        {
            _frame = frame;
        }
    }
}
