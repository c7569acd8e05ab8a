/*
 * Declares the view model's bindable state and builds it in the constructor. UI-facing values are
 * Ref<T> wrappers whose Value the bound controls read. Private fields hold the guide-star box,
 * calibration results and flags that the image-processing task and the calibration and autoguide
 * threads share. The constructor loads the string resources, presets and logo, puts a placeholder
 * ImageItem into slot 0 of CanvasItems, and sets up the graph and cross-thread collection access.
 * It then creates the camera, wires its frame and disconnect callbacks, tries to connect and
 * starts watching for device changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeVo.DataType;
using Microsoft.Win32;
using EvmeVo.Extension;
using EvmeVo.Camera;
using EvmeVo.CanvasItem;
using Rectangle = System.Windows.Shapes.Rectangle;
using EvmeVo.Dialog;
using MaterialDesignThemes.Wpf;
using System.Windows.Threading;
using Point = OpenCvSharp.Point;

namespace EvmeVo
{
    using Util;
    using Properties;
    using Settings;
    using Extension;
    using Connect;
    using Consts;
    using System.Windows.Controls;
    using System.Management;
    using OxyPlot;
    using OxyPlot.Series;
    using OxyPlot.Axes;
    using OxyPlot.Legends;
    using OxyPlot.Annotations;

    partial class MainViewModel
    {
        /// <summary>
        /// Fully transparent brush used as the Fill of the clickable candidate rectangles. Unlike a
        /// null fill, a transparent fill still receives mouse hits in WPF, so the rectangle can be
        /// clicked without hiding the star under it.
        /// </summary>
        private static Brush CLEAR_COLOR = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

        private ObservableCollection<Preset> _presets;

        /// <summary>
        /// Presetリスト
        /// </summary>
        public ObservableCollection<Preset> Presets
        {
            get { return _presets; }
            set { _presets = value; }
        }

        /// <summary>
        /// Each Id is the display scale in percent. Code divides SelectedImageScaleId by 100.0 to
        /// get the factor between sensor pixels and canvas units, so Id 35 gives 0.35. Connect
        /// chooses one of these Ids from the window width.
        /// </summary>
        private ObservableCollection<ImageScale> _imageScales = new ObservableCollection<ImageScale>
        {
            new ImageScale
            {
                Id = 100,
                Name = "100%"
            },
            new ImageScale
            {
                Id = 75,
                Name = "75%"
            },
            new ImageScale
            {
                Id = 50,
                Name = "50%"
            },
            new ImageScale
            {
                Id = 35,
                Name = "35%"
            },
            new ImageScale
            {
                Id = 25,
                Name = "25%"
            }
        };

        /// <summary>
        /// キャプチャイメージ拡大縮小倍率
        /// </summary>
        public ObservableCollection<ImageScale> ImageScales
        {
            get { return _imageScales; }
            set { _imageScales = value; }
        }


        /// <summary>
        /// SnackbarMessage
        /// </summary>
        public SnackbarMessageQueue InfoMessageQueue { get; }

        /// <summary>
        /// Overlay list drawn on the image canvas and addressed by position. Slot 0 holds the
        /// camera ImageItem, and DetectStar fills slots 1, 2 and onward with path/rectangle pairs.
        /// While calibrating or guiding, slot 1 is the guide-star box and slot 2 the status icon.
        /// Every write to CanvasItems[n] relies on this layout.
        /// </summary>
        private ObservableCollection<Item> _canvasItems = new ObservableCollection<Item>();

        public ObservableCollection<Item> CanvasItems
        {
            get { return _canvasItems; }
            set { _canvasItems = value; }
        }

        /// <summary>
        /// Lock registered with WPF for _canvasItems in the constructor. Code that clears the list
        /// or replaces slot 0 from another thread takes it, so the bound view does not read a
        /// half-changed list.
        /// </summary>
        readonly private Object _canvasItemsLock = new Object();

        /// <summary>
        /// VixenLogo
        /// </summary>
        public Ref<BitmapSource> VixenLogoImage
        {
            get;
        } = new Ref<BitmapSource>(null);

        /// <summary>
        /// スターイメージ
        /// </summary>
        public Ref<BitmapSource> GuideStarImage
        {
            get;
        } = new Ref<BitmapSource>(null);

        /// <summary>
        /// StatusLabel表示文字列
        /// </summary>
        public Ref<string> StatusLabel
        {
            get;
        } = new Ref<string>("");

        /// <summary>
        /// StatusLabelVisibility
        /// </summary>
        public Ref<Visibility> StatusLabelVisibility
        {
            get;
        } = new Ref<Visibility>(Visibility.Visible);

        /// <summary>
        /// キャプチャ画像拡縮倍率ComboBox選択値
        /// </summary>
        public Ref<int> SelectedImageScaleId
        {
            // Start value only; Connect overwrites it from the window width and sensor size once a
            // camera answers.
            get;
        } = new Ref<int>(100);

        /// <summary>
        /// キャプチャ画像拡縮倍率ComboBoxIsEnabled
        /// </summary>
        public Ref<bool> ImageScaleCmbEnabled
        {
            get;
        } = new Ref<bool>(true);

        /// <summary>
        /// ChangeBrightnessButtonIsEnabled
        /// </summary>
        public Ref<bool> ChangeBrightnessButtonEnabled
        {
            get;
        } = new Ref<bool>(true);

        /// <summary>
        /// DetectButtonIsEnabled
        /// </summary>
        public Ref<bool> DetectButtonEnabled
        {
            // Detection starts disabled and is enabled by Connect. Guiding is enabled by
            // SelectGuideStar once a star box exists. Disconnect turns both off again.
            get;
        } = new Ref<bool>(false);

        /// <summary>
        /// GuideButtonIsEnabled
        /// </summary>
        public Ref<bool> GuideButtonEnabled
        {
            get;
        } = new Ref<bool>(false);

        /// <summary>
        /// DarkFilterButtonIsEnabled
        /// </summary>
        public Ref<bool> DarkFilterButtonEnabled
        {
            get;
        } = new Ref<bool>(false);

        /// <summary>
        /// MonochromeButtonIsEnabled
        /// </summary>
        public Ref<bool> MonochromeButtonEnabled
        {
            get;
        } = new Ref<bool>(false);
        /// <summary>
        /// PolarAssistButtonIsEnabled
        /// </summary>
        public Ref<bool> PolarAssistButtonEnabled
        {
            get;
        } = new Ref<bool>(false);

        public Ref<bool> ManualGuidePulseButtonEnabled
        {
            get;
        } = new Ref<bool>(false);

        public Ref<string> AutoguideButtonToolTip
        {
            get;
        } = new Ref<string>(null);

        /// <summary>
        /// AutoguideButtonIcon
        /// </summary>
        public Ref<PackIconKind> AutoguideButtonIcon
        {
            get;
        } = new Ref<PackIconKind>(PackIconKind.PlayCircleOutline);

        /// <summary>
        /// ExpoTimeSliderIsEnabled
        /// </summary>
        public Ref<bool> ExpoTimeSliderEnabled
        {
            get;
        } = new Ref<bool>(false);

        /// <summary>
        /// 露光時間
        /// </summary>
        public Ref<double> ExpoTime
        {
            // Exposure in seconds, bound to the slider. The start value 0 is replaced by 0.1 in
            // Connect, which also narrows the slider range to 0.1–5.0 s, so the 1000 maximum below
            // holds only before a camera connects.
            get;
        } = new Ref<double>(0);

        /// <summary>
        /// 露光時間表記(string)
        /// </summary>
        public Ref<string> ExpoTimeStr
        {
            get;
        } = new Ref<string>("0.1s");

        /// <summary>
        /// 露光時間最大
        /// </summary>
        public Ref<double> ExpoMaxTime
        {
            get;
        } = new Ref<double>(1000);

        /// <summary>
        /// 露光時間最小
        /// </summary>
        public Ref<double> ExpoMinTime
        {
            get;
        } = new Ref<double>(0.1);

        /// <summary>
        /// GainSliderIsEnabled
        /// </summary>
        public Ref<bool> GainSliderEnabled
        {
            get;
        } = new Ref<bool>(false);

        /// <summary>
        /// Gain
        /// </summary>
        public Ref<double> Gain
        {
            // Gain in the camera's units, shown with a percent sign by ChangedGain. Connect
            // replaces this value and both limits with the camera's own Gain, GainMax and GainMin.
            get;
        } = new Ref<double>(100);

        /// <summary>
        /// Gain(string)
        /// </summary>
        public Ref<string> GainStr
        {
            get;
        } = new Ref<string>("100%");


        /// <summary>
        /// GainMax
        /// </summary>
        public Ref<double> GainMax
        {
            get;
        } = new Ref<double>(10000);

        /// <summary>
        /// GainMin
        /// </summary>
        public Ref<double> GainMin
        {
            get;
        } = new Ref<double>(100);


        /// <summary>
        /// Style resource key for each manual-guide arrow. The autoguide loop resets all four to
        /// the raised style at the top of each pass. It sets the one matching the direction it
        /// pulses to the secondary style, so the arrow of the latest correction is highlighted.
        /// </summary>
        public Ref<string> ManualGuideUpButtonStyle { get; }
            = new Ref<string>("MaterialDesignRaisedButton");

        public Ref<string> ManualGuideDownButtonStyle { get; }
            = new Ref<string>("MaterialDesignRaisedButton");

        public Ref<string> ManualGuideRightButtonStyle { get; }
            = new Ref<string>("MaterialDesignRaisedButton");

        public Ref<string> ManualGuideLeftButtonStyle { get; }
            = new Ref<string>("MaterialDesignRaisedButton");

        public Ref<bool> PresetComboBoxEnabled { get; } = new Ref<bool>(false);

        /// <summary>
        /// 0 matches none of the preset Ids 1–3, so ChangedPreset leaves exposure and gain alone
        /// until a preset is chosen.
        /// </summary>
        public Ref<int> SelectedPresetId { get; } = new Ref<int>(0);

        #region グラフ関係
        /// <summary>
        /// Guide graph. InitGraph adds AxisX, AxisY, Legend and two line series whose ItemsSource
        /// are PlotDataRA and PlotDataDEC. Each change to those collections in this class is
        /// followed by InvalidatePlot(true) to redraw.
        /// </summary>
        public PlotModel GuidePlotModel { get; } = new PlotModel();
        public PlotController GuidePlotController { get; } = new PlotController();

        //ObservablePropertyだめなので仮置き。
        public OxyPlot.Axes.LinearAxis AxisX { get; } = new OxyPlot.Axes.LinearAxis();
        public OxyPlot.Axes.LinearAxis AxisY { get; } = new OxyPlot.Axes.LinearAxis();
        public OxyPlot.Legends.Legend Legend { get; } = new OxyPlot.Legends.Legend();

        public ObservableCollection<DataPoint> PlotDataRA { get; private set; } = new ObservableCollection<DataPoint>();

        public ObservableCollection<DataPoint> PlotDataDEC { get; private set; } = new ObservableCollection<DataPoint>();

        /// <summary>
        /// プロットの高さ
        /// </summary>
        public Ref<int> PlotHeight
        {
            // Graph height in pixels, derived as (window height - 50) / 5 by WindowLoaded and
            // WindowSizeChanged; a 725-pixel window gives 135.
            get;
        } = new Ref<int>(0);

        #endregion

        private BrightnessController _brightnessController = new BrightnessController();
        /// <summary>
        /// Assumed window size until WindowLoaded reports the real one. Connect, run from the
        /// constructor, uses three quarters of its width to choose the display scale.
        /// </summary>
        private System.Windows.Size _windowSize = new System.Windows.Size(1000, 725);
        /// <summary>
        /// ガイドカメラ画像
        /// </summary>
        private ICamera _camera;

        /// <summary>
        /// 露光せずにえらびとるためのもの
        /// </summary>
        private BitmapSource _latestSourceImage;
        /// <summary>
        /// The latest raw frame (_latestSourceImage) and its frozen binary threshold image are both
        /// written by SyncImage for every frame. SelectGuideStar and CaptureImage read the raw
        /// frame. RequireDetection measures the star in the threshold image.
        /// </summary>
        private BitmapSource _latestThresholdImage;
        /// <summary>
        /// Reports device insertion and removal through DeviceInsertedEvent and DeviceRemovedEvent
        /// once StartWatcher is called in the constructor.
        /// </summary>
        private USBWatcher _watcher = new USBWatcher();

        private ResourceDictionary _stringDictionary = new ResourceDictionary();

        /// <summary>
        /// Averaged dark frame built by TakeDarkFrame. While it is set, SyncImage and DetectStar
        /// subtract it from each frame. DarkFilter sets it back to null.
        /// </summary>
        private BitmapSource _darkframeImage = null;


        /// <summary>
        /// Guide-star box in full-resolution sensor pixels, not canvas units; multiply by the scale
        /// factor to draw it. SelectGuideStar sets it, AdjustGuideArea moves it during calibration,
        /// and RequireDetection crops the threshold image to it. Star positions are therefore
        /// returned relative to this box's corner.
        /// </summary>
        private int _bmpGuideStarX;
        private int _bmpGuideStarY;
        private int _bmpGuideStarWidth;
        private int _bmpGuideStarHeight;

        /// <summary>
        /// Running average of white pixels in the threshold image, which RequireDetection uses to
        /// reject unusual frames. 0 means no reference yet; calibration and autoguide reset it to 0
        /// before their first measurement.
        /// </summary>
        private int _averageWhiteArea;
        private bool _isReverseDEC = false;

        /// <summary>
        /// Milliseconds added to a DEC pulse that reverses the previous DEC direction. The value is
        /// measured in calibration or loaded from saved settings.
        /// </summary>
        private int _backlashDEC = 0;
        /// <summary>
        /// Canvas index of the highlighted candidate path; 1 is the path of the first candidate
        /// that DetectStar adds.
        /// </summary>
        private int _beforeTargetIndex = 1;

        /// <summary>
        /// Calibration results: mount drift in pixels per second of guide pulse on each axis, and
        /// the angle that turns image offsets into RA/DEC axes. StartCalibration measures and saves
        /// them, or loads them from settings, before StartAutoguide uses them.
        /// </summary>
        private double _pixelPerSecRA = 0;
        private double _pixelPerSecDEC = 0;
        private double _rotationAngle = 0;
        /// <summary>
        /// Set once a guide star has been selected. While it is set, SyncImage crops the star
        /// preview from each frame; Disconnect clears it.
        /// </summary>
        private bool _isTarget = false;
        private bool _isMonochrome = false;
        /// <summary>
        /// ClickedAutoguideButton reads these mode flags to decide between starting and stopping.
        /// _isGuiding also keeps the autoguide loop running until StopAutoguide or Disconnect
        /// clears it.
        /// </summary>
        private bool _isCalibrating = false;
        private bool _isGuiding = false;
        /// <summary>
        /// Handshake between SyncImage and RequireDetection. RequireDetection clears it, triggers
        /// the camera and polls it; SyncImage sets it after storing the threshold image.
        /// </summary>
        private bool _isCameraImageReady = false;


        private Thread _calibrationThread;
        private Thread _autoguideThread;
        private readonly DispatcherTimer visibilityTimer;
        /// <summary>
        /// Frames handed over by SyncImage for DetectStar, which takes one or two of them; its
        /// capacity comes from Const.MAX_QUE.
        /// </summary>
        private MostRecentBlockingCollection<BitmapSource> _imageQueue = new MostRecentBlockingCollection<BitmapSource>(Const.MAX_QUE);
        /// <summary>
        /// Last DEC direction pulsed. The autoguide loop compares it with the next DEC direction to
        /// decide whether to add the backlash time.
        /// </summary>
        private GuideDirections _latestGuideDirectionDEC = GuideDirections.guideStop;

        /// <summary>
        /// Source shared by calibration, autoguide and dark-frame capture. Each start replaces it
        /// with a new source, and StopAutoguide, Disconnect and WindowClosing cancel the current
        /// one. Manual guide pulses use their own source, so stopping them leaves guiding running.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private CancellationTokenSource _cancellationTokenSourceForManualGuideTask = new CancellationTokenSource();
        /// <summary>
        /// Token of the current shared source, stored when calibration or autoguide starts and read
        /// by their threads.
        /// </summary>
        private CancellationToken _cancellationToken;

        private RelayCommand<RectangleCommandItem> _selectGuideStarCommand;

        public MainViewModel()
        {
            // 言語リソースを読み込む。
            string languageName = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            // Any culture whose two-letter language is not Japanese falls back to the English
            // string resource file.
            if (languageName != "ja") { languageName = "en"; }
            _stringDictionary.Source = new Uri("Resources/StringResource." + languageName + ".xaml", UriKind.Relative);

            // Presets
            this._presets = new ObservableCollection<Preset>
            {
                new Preset
                {
                    Id = 1,
                    Name = (string) _stringDictionary[ "Preset_Urban"]
                },
                new Preset
                {
                    Id = 2,
                    Name = (string)_stringDictionary["Preset_Suburban"]
                },
                new Preset
                {
                    Id = 3,
                    Name = (string)_stringDictionary["Preset_Darksky"]
                }
            };
            // イメージ読み込み

            var decoder = new PngBitmapDecoder(Assembly.GetExecutingAssembly().GetManifestResourceStream("EvmeVo.Image.vixen_logo.png"),
                 BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
            VixenLogoImage.Value = decoder.Frames[0];

            this.AutoguideButtonToolTip.Value = (string)_stringDictionary["Description_AutoGuide"];

            // Canvasイメージ
            var image = new ImageItem
            {
                X = 0.0,
                Y = 0.0,
                Width = 0.0,
                Height = 0.0,
                Source = null
            };
            // Placeholder for slot 0. SyncImage replaces it with each processed frame, and
            // ClearCanvasItems casts slot 0 to ImageItem, so this item must stay first.
            _canvasItems.Add(image);

            //グラフ初期化
            InitGraph();

            // 通知メッセージキュー
            InfoMessageQueue = new SnackbarMessageQueue();
            // Registers _canvasItemsLock with WPF, so the binding takes the same lock when it
            // reads the collection. This lets locked code on other threads change it.
            BindingOperations.EnableCollectionSynchronization(_canvasItems, _canvasItemsLock);

            ChangeBrightnessButtonEnabled.Value = _brightnessController.IsEnabled;

            // カメラ接続
            _camera = new TouptekCam();
            // Callbacks are attached before Connect so that frames and disconnect notices from the
            // first connection reach this view model.
            _camera.GetImageAction = this.SyncImage;
            _camera.DisconnectedAction = this.Disconnect;
            // If no camera answers now, DeviceInsertedEvent retries Connect whenever the watcher
            // reports a new device.
            this.Connect();
            this._watcher.StartWatcher(this.DeviceInsertedEvent, this.DeviceRemovedEvent);

            // Blinks the status label once a second while calibrating. It is created stopped;
            // StartCalibration starts it, and StartAutoguide and StopAutoguide stop it.
            this.visibilityTimer = new DispatcherTimer(DispatcherPriority.Background);
            this.visibilityTimer.Interval = TimeSpan.FromSeconds(1);
            this.visibilityTimer.Tick += this.VisibilityTimer_Tick;


        }
    }
}
