/*
 * Runs the camera image pipeline and the guiding workflow. SyncImage processes each frame: it
 * subtracts the dark frame, converts the Bayer image to gray, thresholds it, stores the raw and
 * binary images, redraws canvas slot 0 and sets the ready flag. DetectStar finds candidate stars
 * and SelectGuideStar fixes the guide-star box. The autoguide button runs StartCalibration on a
 * background thread, which pulses the mount to measure its response and hands off to the
 * StartAutoguide thread that plots offsets and sends corrections. Both threads get star positions
 * from RequireDetection, and StopAutoguide or Disconnect cancel the shared token and reset the UI.
 */
using CommunityToolkit.Mvvm.Input;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvmeVo.DataType;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using EvmeVo.Extension;
using EvmeVo.Camera;
using EvmeVo.CanvasItem;
using Rectangle = System.Windows.Shapes.Rectangle;
using EvmeVo.Dialog;
using MaterialDesignThemes.Wpf;
using System.Windows.Threading;
using System.IO;
using Point = OpenCvSharp.Point;
using EvmeVo.Settings;
using System.Windows.Controls;
using System.Management;

namespace EvmeVo
{
    using Util;
    using Properties;
    using Settings;
    using Extension;
    using Connect;
    using Consts;
    using OxyPlot;
    using OxyPlot.Series;
    using OxyPlot.Axes;
    using OxyPlot.Legends;
    using OxyPlot.Annotations;

    partial class MainViewModel
    {
        /// <summary>
        /// Builds the guide graph once, from the constructor. The Y axis is fixed at ±2.5 pixels
        /// with a tick every 2.5, so the labels are -2.5, 0 and 2.5 and larger offsets fall outside
        /// the plot. The X axis scales to the elapsed seconds.
        /// </summary>
        private void InitGraph()
        {
            // Axisの基本設定
            AxisX.Position = OxyPlot.Axes.AxisPosition.Bottom;
            AxisX.Title = "sec";
            AxisX.TitleFontSize = 12;
            GuidePlotModel.Axes.Add(AxisX);

            AxisY.Position = OxyPlot.Axes.AxisPosition.Left;
            AxisY.Title = "pixel";
            AxisY.TitleFontSize = 12;
            AxisY.Maximum = +2.5;
            AxisY.Minimum = -2.5;
            AxisY.MajorStep = 2.5;
            GuidePlotModel.Axes.Add(AxisY);

            // Lineを操作する必要がないので、Axisの変更は受け付けない
            AxisX.IsPanEnabled = false;
            AxisX.IsZoomEnabled = false;
            AxisY.IsPanEnabled = false;
            AxisY.IsZoomEnabled = false;

            // Series are added DEC first, so the RA line is drawn over it and the legend lists DEC
            // first.
            var lineDec = new LineSeries
            {
                Title = "DEC",
                Color = OxyColors.RoyalBlue,
                StrokeThickness = 2,
                ItemsSource = PlotDataDEC,
            };
            GuidePlotModel.Series.Add(lineDec);

            var lineRa = new LineSeries
            {
                Title = "RA",
                Color = OxyColors.Orange,
                StrokeThickness = 2,
                ItemsSource = PlotDataRA,
            };
            GuidePlotModel.Series.Add(lineRa);

            // 凡例
            Legend.LegendFontSize = 10;
            Legend.LegendMargin = 0;
            Legend.LegendPadding = 3;
            Legend.LegendSymbolLength = 15;
            Legend.LegendPosition = LegendPosition.TopLeft;
            GuidePlotModel.Legends.Add(Legend);

            // Applies the saved theme's colors so the graph matches the app theme from the start.
            var settings = SingletonSettings.GetInstance();
            SetThemeToGraph(settings.AppTheme);
        }

        /// <summary>
        /// カメラ接続
        /// </summary>
        private void Connect()
        {
            // If StartConnect returns false, the UI goes to the disconnected state and the rest of
            // the setup is skipped.
            if (!_camera.StartConnect())
            {
                // 接続失敗例外時にSDK初期化処理は実行されている。
                Disconnect();
                return;
            }
            this.InfoMessageQueue.Enqueue(_stringDictionary["Alert_CameraFound"]);

            // ガイドカメラ画像の合わせ込み
            double percent = _windowSize.Width / 4 * 3 / _camera.CameraXSize;

            // The percent computed above fits the sensor width into three quarters of the window.
            // For a 1000-pixel window and a 1920-pixel sensor, 750 / 1920 = 0.39, which chooses
            // 35%. A result below 0.25 matches no branch and keeps the previous selection.
            if (percent >= 1)
            {
                SelectedImageScaleId.Value = 100;
            }
            else if (percent < 1 && percent >= 0.75)
            {
                SelectedImageScaleId.Value = 75;

            }
            else if (percent < 0.75 && percent >= 0.50)
            {
                SelectedImageScaleId.Value = 50;

            }
            else if (percent < 0.50 && percent >= 0.35)
            {
                SelectedImageScaleId.Value = 35;

            }
            else if (percent < 0.35 && percent >= 0.25)
            {
                SelectedImageScaleId.Value = 25;

            }

            // UI有効化
            DetectButtonEnabled.Value = true;
            PresetComboBoxEnabled.Value = true;
            ExpoTimeSliderEnabled.Value = true;
            GainSliderEnabled.Value = true;
            // カメラから取得
            Gain.Value = _camera.Gain;
            GainMax.Value = _camera.GainMax;
            GainMin.Value = _camera.GainMin;
            ExpoTime.Value = 0.1;
            _camera.Exposure = 0.1;
            ExpoMaxTime.Value = 5.0;
            ExpoMinTime.Value = 0.1;
            DarkFilterButtonEnabled.Value = true;
            MonochromeButtonEnabled.Value = true;
            PolarAssistButtonEnabled.Value = true;
        }

        /// <summary>
        /// Puts everything into the not-connected state. Clearing the flags ends the autoguide loop
        /// and makes the button start a new run; cancelling the shared token stops calibration at
        /// its next check.
        /// </summary>
        private void Disconnect()
        {
            _isCalibrating = false;
            _isGuiding = false;
            _isTarget = false;
            _cancellationTokenSource.Cancel();

            GuideStarImage.Value = null;
            AutoguideButtonIcon.Value = PackIconKind.PlayCircleOutline;
            DetectButtonEnabled.Value = false;
            GuideButtonEnabled.Value = false;
            PresetComboBoxEnabled.Value = false;
            ExpoTimeSliderEnabled.Value = false;
            GainSliderEnabled.Value = false;
            DarkFilterButtonEnabled.Value = false;
            MonochromeButtonEnabled.Value = false;
            PolarAssistButtonEnabled.Value = false;
            // The canvas is emptied under the lock and the placeholder put back, so slot 0 exists
            // again for SyncImage and ClearCanvasItems.
            lock (_canvasItemsLock) this.CanvasItems.Clear();
            var item = new ImageItem
            {
                X = 0,
                Y = 0,
                Width = 0,
                Height = 0,
                Source = null
            };
            _canvasItems.Add(item);

            PlotDataDEC.Clear();
            PlotDataRA.Clear();
            GuidePlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// imageの同期処理
        /// </summary>
        /// <param name="source">画像</param>
        private void SyncImage(BitmapSource source)
        {
            // Runs the processing on a pool thread so the camera callback returns at once; each
            // frame gets its own task.
            Task.Run(() =>
            {
                // The raw frame is published before processing, so DetectStar can take it from the
                // queue and SelectGuideStar can crop it even if the rest of this task fails.
                _latestSourceImage = source;
                _imageQueue.Add(source);
                BitmapSource targetBmpSource = null;
                using (Mat image = source.ToMat())
                using (Mat gray = new Mat())
                using (Mat gaussian = new Mat())
                using (Mat binary = new Mat())
                {
                    // Dark subtraction uses OpenCV saturating arithmetic, so pixels darker than
                    // the dark frame become 0 instead of wrapping. The dark frame must match the
                    // frame's size and type.
                    if (_darkframeImage != null)
                    {
                        using (Mat darkMat = _darkframeImage.ToMat())
                        using (Mat subtractedMat = image - darkMat)
                        {
                            subtractedMat.CopyTo(image);
                        }
                    }
                    // The raw frame is a Bayer RG mosaic; converting it straight to gray gives the
                    // single channel that blur and threshold need.
                    Cv2.CvtColor(image, gray, ColorConversionCodes.BayerRG2GRAY);
                    // A 5x5 Gaussian blur with sigma 3 smooths single-pixel noise before
                    // thresholding.
                    Cv2.GaussianBlur(gray, gaussian, new OpenCvSharp.Size(5, 5), 3);
                    // With the Triangle flag, OpenCV picks the threshold from the image histogram
                    // and ignores the 0 given here. Pixels above it become 255 and the rest 0.
                    Cv2.Threshold(gaussian, binary, 0, 255, ThresholdTypes.Triangle);

                    var binaryImg = OpenCvSharp.WpfExtensions.BitmapSourceConverter.ToBitmapSource(binary);
                    // Frozen so that RequireDetection, on a calibration or guide thread, can read
                    // it outside the thread that created it.
                    binaryImg.Freeze();
                    _latestThresholdImage = binaryImg;

                    // The monochrome toggle shows the binary image instead of the gray one. Only
                    // the displayed image changes, not detection.
                    if (_isMonochrome)
                    {
                        targetBmpSource = _latestThresholdImage;
                    }
                    else
                    {
                        targetBmpSource = gray.ToBitmapSource();
                    }
                    // Set once the new threshold image is stored, which ends RequireDetection's
                    // wait. It is set before the canvas is updated.
                    _isCameraImageReady = true;
                }
                // If the canvas has been emptied, for example by Disconnect or StopAutoguide, the
                // frame is not drawn.
                if (targetBmpSource == null || CanvasItems.Count == 0)
                {
                    return;
                }

                targetBmpSource.Freeze();
                // Canvas size is the frame size times the selected scale; at 50, a 1920 x 1080
                // frame becomes 960 x 540.
                var scale = SelectedImageScaleId.Value / 100.0;

                var item = new ImageItem
                {
                    X = 0,
                    Y = 0,
                    Width = targetBmpSource.Width * scale,
                    Height = targetBmpSource.Height * scale,
                    Source = targetBmpSource
                };
                // Checked again under the lock, since the UI thread may have cleared the items.
                lock (_canvasItemsLock)
                {
                    if (CanvasItems.Count > 0) CanvasItems[0] = item;
                }

                // While a star is selected, the preview is cropped at the current box from the raw
                // frame, not the dark-subtracted one. The preview therefore follows the box as
                // AdjustGuideArea moves it.
                if (_isTarget)
                {
                    System.Windows.Int32Rect rect = new System.Windows.Int32Rect(_bmpGuideStarX, _bmpGuideStarY, _bmpGuideStarWidth, _bmpGuideStarHeight);
                    GuideStarImage.Value = ImageUtil.GetDeBayerTrimBitmap(source, rect);
                }
            });
        }

        /// <summary>
        /// 指定領域の恒星を検出
        /// </summary>
        [RelayCommand]
        private void DetectStar()
        {
            // Detection is skipped during polar assist and when no frame has arrived yet.
            if (SingletonSettings.GetInstance().IsPolarAssisting)
            { return;}

            if (_imageQueue.Count == 0)
            { return;}

            // Removes earlier overlays but keeps the image in slot 0, so the new path/rectangle
            // pairs start at index 1.
            ClearCanvasItems();
            GuideButtonEnabled.Value = false;
            GuideStarImage.Value = null;

            // Resets the selection so SyncImage stops cropping and the highlight index points at
            // the first candidate's path.
            _isTarget = false;
            _beforeTargetIndex = 1;

            List<BitmapSource> bitmapSources = new List<BitmapSource>();
            bitmapSources.Add(_imageQueue.Take());
            // For exposures of 1 s or less, a second frame is taken and the two are averaged.
            if (_camera.Exposure <= 1)
            {
                bitmapSources.Add(_imageQueue.Take());
            }

            using (Mat guideStarExtractMat = new Mat())
            {
                // Frames are summed in 16 bits so two 8-bit values cannot saturate, then divided
                // and converted back. For example, pixels 200 and 220 sum to 420 and average to
                // 210. The accumulator is sized from the camera's sensor, so each frame must have
                // that size.
                Mat addResultMat = Mat.Zeros(new OpenCvSharp.Size(_camera.CameraXSize, _camera.CameraYSize), MatType.CV_16UC1);
                foreach (var image in bitmapSources)
                {
                    using (Mat dst = new Mat())
                    using (Mat src = image.ToMat())
                    {
                        src.ConvertTo(dst, MatType.CV_16UC1);
                        addResultMat = addResultMat + dst;
                    }
                }
                addResultMat = addResultMat / bitmapSources.Count;
                addResultMat.ConvertTo(guideStarExtractMat, MatType.CV_8UC1);
                addResultMat.Dispose();

                // Scale factor handed to GetGuideStar; the candidate boxes it returns are used
                // directly as canvas coordinates.
                double percent = SelectedImageScaleId.Value / 100.0;

                // The dark frame is subtracted after averaging, from the 8-bit result.
                if (_darkframeImage != null)
                {
                    using (Mat darkMat = _darkframeImage.ToMat())
                    using (Mat subtractedMat = guideStarExtractMat - darkMat)
                    {
                        subtractedMat.CopyTo(guideStarExtractMat);
                    }
                }

                List<ItemSource> guideStarDataSources = ImageUtil.GetGuideStar(guideStarExtractMat, percent);

                // With no candidates, queued messages are dropped and a failure message shown. The
                // canvas keeps only the image, and guiding stays disabled.
                if (guideStarDataSources.Count == 0)
                {
                    this.InfoMessageQueue.Clear();
                    this.InfoMessageQueue.Enqueue(_stringDictionary["Alert_DetectionFailed"]);
                    return;
                }

                var items = new List<RectangleCommandItem>();
                for (int i = 0; i < guideStarDataSources.Count; i++)
                {
                    ItemSource rectangle = guideStarDataSources[i];
                    // Each candidate gets two canvas slots after the image at 0: its yellow path
                    // at 2i + 1 and its click rectangle at 2i + 2. Candidate 0 uses slots 1 and 2;
                    // candidate 2 uses slots 5 and 6. SelectGuideStar relies on this to replace
                    // the path at rect.Index and find the rectangle at index + 1.
                    rectangle.Index = i * 2 + 1;
                    var pathitem = new PathItem
                    {
                        X = rectangle.X,
                        Y = rectangle.Y,
                        Width = rectangle.Width,
                        Height = rectangle.Height,
                        Stroke = Brushes.Yellow,
                        StrokeThickness = 1,
                        Data = rectangle.Data,
                        Index = rectangle.Index
                    };
                    // The transparent rectangle over the path carries the click: it passes itself
                    // to SelectGuideStarCommand, and its Index names its path's slot.
                    var item = new RectangleCommandItem
                    {
                        X = rectangle.X,
                        Y = rectangle.Y,
                        Width = rectangle.Width,
                        Height = rectangle.Height,
                        Fill = CLEAR_COLOR,
                        Command = SelectGuideStarCommand,
                        Index = rectangle.Index
                    };

                    CanvasItems.Add(pathitem);
                    CanvasItems.Add(item);
                    items.Add(item);
                }

                // Image centre in canvas units. Width / 2 is integer division before scaling, so a
                // 1921-pixel width at 0.5 gives 480.
                double centerX = guideStarExtractMat.Width / 2 * percent;
                double centerY = guideStarExtractMat.Height / 2 * percent;

                // Candidates are ranked by Manhattan distance from their top-left corner to the
                // centre, and the nearest is selected at once. OrderBy is stable, so ties go to
                // the earlier candidate.
                var orderedItems = items.OrderBy(item => Math.Abs(item.X - centerX)
                    + Math.Abs(item.Y - centerY));

                SelectGuideStar(orderedItems.First());
            }
        }

        /// <summary>
        /// Created on first read and then reused, so DetectStar hands every rectangle the same
        /// command instance.
        /// </summary>
        public RelayCommand<RectangleCommandItem> SelectGuideStarCommand => _selectGuideStarCommand ?? (_selectGuideStarCommand = new RelayCommand<RectangleCommandItem>(SelectGuideStar));

        /// <summary>
        /// Turns a clicked candidate into the guide-star box in sensor pixels, 1.5 times the
        /// candidate's size and centred on it.
        /// </summary>
        private void SelectGuideStar(RectangleCommandItem rect)
        {
            double percent = SelectedImageScaleId.Value / 100.0;


            // Canvas values are divided by the scale to get back to sensor pixels. At scale 0.5, a
            // candidate at X 100, Y 50, 20 x 20 gives width round(20 / 0.5 * 1.5) = 60. X is
            // round((100 + 10) / 0.5 - 30) = 190 and Y is round((50 + 10) / 0.5 - 30) = 90.
            // _bmpGuideStarWidth / 2 is integer division, so an odd width of 45 subtracts 22.
            _bmpGuideStarWidth = (int)Math.Round(rect.Width / percent * 1.5);
            _bmpGuideStarHeight = (int)Math.Round(rect.Height / percent * 1.5);
            _bmpGuideStarX = (int)Math.Round((rect.X + rect.Width / 2) / percent - _bmpGuideStarWidth / 2);
            _bmpGuideStarY = (int)Math.Round((rect.Y + rect.Height / 2) / percent - _bmpGuideStarHeight / 2);
            System.Windows.Int32Rect bmpMat = new System.Windows.Int32Rect(_bmpGuideStarX, _bmpGuideStarY, _bmpGuideStarWidth, _bmpGuideStarHeight);

            // If cropping throws ArgumentException, the method returns. The box fields already
            // hold the new values, but the highlight, _isTarget and the guide button are left as
            // they were.
            try
            {
                var image = _latestSourceImage;

                GuideStarImage.Value = ImageUtil.GetDeBayerTrimBitmap(image, bmpMat);
            }
            catch (ArgumentException)
            {
                return;
            }

            // The azure box is drawn from the rounded sensor box scaled back, so it can differ
            // slightly from the candidate. Its path uses the width for both sides.
            var pathitem = new PathItem
            {
                X = _bmpGuideStarX * percent,
                Y = _bmpGuideStarY * percent,
                Width = _bmpGuideStarWidth * percent,
                Height = _bmpGuideStarHeight * percent,
                Stroke = Brushes.Azure,
                StrokeThickness = 2,
                Data = $"M0,0 L0,{_bmpGuideStarWidth * percent} L{_bmpGuideStarWidth * percent},{_bmpGuideStarWidth * percent} L{_bmpGuideStarWidth * percent},0 Z"
            };

            // Replaces the candidate's yellow path with the azure box in the same slot.
            CanvasItems[rect.Index] = pathitem;
            // Restores the previously highlighted candidate; its rectangle sits at
            // _beforeTargetIndex + 1 and supplies the geometry for a new yellow path. After
            // DetectStar the index is 1, so choosing the first candidate restores nothing.
            if (_beforeTargetIndex != rect.Index)
            {
                var beforeitem = (RectangleCommandItem)CanvasItems[_beforeTargetIndex + 1];
                string data = $"M0,0 L0,{beforeitem.Width} L{beforeitem.Width},{beforeitem.Width} L{beforeitem.Width},0 Z";
                CanvasItems[_beforeTargetIndex] = new PathItem
                {
                    X = beforeitem.X,
                    Y = beforeitem.Y,
                    Width = beforeitem.Width,
                    Height = beforeitem.Height,
                    Stroke = Brushes.Yellow,
                    StrokeThickness = 1,
                    Data = data,
                    Index = _beforeTargetIndex
                };
                _beforeTargetIndex = rect.Index;
            }
            // From here on, SyncImage crops the preview from each frame and autoguide can start.
            _isTarget = true;
            GuideButtonEnabled.Value = true;
        }

        [RelayCommand]
        private async Task ClickedAutoguideButton()
        {
            // The same button stops or starts. While calibrating or guiding, it asks for
            // confirmation and stops only on OK.
            if (_isCalibrating || _isGuiding)
            {
                if ((string)(await MessageOKCancelBox.Show((string)_stringDictionary["Alert_AutoguideStopQuestion"], (string)_stringDictionary["Description_Confirm"]))
                    == "OK")
                {
                    StopAutoguide();
                }
            }
            else
            {
                // Switches the button to its stop state and disables detection, polar assist and
                // scale changes for the run.
                AutoguideButtonIcon.Value = PackIconKind.PauseCircleOutline;
                AutoguideButtonToolTip.Value = (string)_stringDictionary["Description_AutoGuide_Stop"];
                DetectButtonEnabled.Value = false;
                PolarAssistButtonEnabled.Value = false;
                ImageScaleCmbEnabled.Value = false;
                // After clearing, the azure box added below becomes slot 1, which AdjustGuideArea
                // and calibration overwrite later. The status icon added next becomes slot 2.
                ClearCanvasItems();

                double percent = SelectedImageScaleId.Value / 100.0;

                var stardetected = new PathItem
                {
                    X = _bmpGuideStarX * percent,
                    Y = _bmpGuideStarY * percent,
                    Width = _bmpGuideStarWidth * percent,
                    Height = _bmpGuideStarHeight * percent,
                    Stroke = Brushes.Azure,
                    StrokeThickness = 2,
                    Data = $"M0,0 L0,{_bmpGuideStarWidth * percent} L{_bmpGuideStarWidth * percent},{_bmpGuideStarWidth * percent} L{_bmpGuideStarWidth * percent},0 Z"
                };

                CanvasItems.Add(stardetected);

                PlotDataRA.Clear();
                PlotDataDEC.Clear();
                GuidePlotModel.InvalidatePlot(true);


                StartCalibration();
            }
        }

        private void StartCalibration()
        {
            var properties = Properties.Settings.Default;

            // Saved values are reused only when the setting asks for it and both saved rates are
            // positive; otherwise a new calibration runs.
            if (SingletonSettings.GetInstance().IsUseLastCalibration)
            {
                if ((properties.PixelPerSecDEC > 0) && (properties.PixelPerSecRA > 0))
                {
                    _isReverseDEC = properties.IsReverseDEC;
                    _backlashDEC = properties.BacklashDEC;
                    _pixelPerSecRA = properties.PixelPerSecRA;
                    _pixelPerSecDEC = properties.PixelPerSecDEC;
                    _rotationAngle = properties.RotationAngle;
                    StartAutoguide();
                    return;
                }
            }

            // A fresh source is needed because the previous one may already be cancelled, which
            // would end the new run at its first check.
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;

            _calibrationThread = new Thread(new ThreadStart(() =>
            {
                // Everything below runs on the calibration thread, including the canvas and label
                // updates.
                _isCalibrating = true;

                // Status icon for calibration. It becomes slot 2, and StartAutoguide later
                // replaces it.
                CanvasItems.Add(new PathFillItem
                {
                    X = 5,
                    Y = 5,
                    Width = 24,
                    Height = 24,
                    Fill = Brushes.White,
                    Data = "M3,5V21H9V19.5H7V18H9V16.5H5V15H9V13.5H7V12H9V10.5H5V9H9V5H10.5V9H12V7H13.5V9H15V5H16.5V9H18V7H19.5V9H21V3H5A2,2 0 0,0 3,5M6,7A1,1 0 0,1 5,6A1,1 0 0,1 6,5A1,1 0 0,1 7,6A1,1 0 0,1 6,7Z",
                    ScaleX = 1.5,
                    ScaleY = 1.5
                });
                this.InfoMessageQueue.Enqueue(_stringDictionary["Alert_CalibrationStart"]);
                this.StatusLabel.Value = (string)_stringDictionary["Label_Calibration"];
                this.StatusLabelVisibility.Value = Visibility.Visible;
                this.visibilityTimer.Start();

                // Switches the camera to trigger mode; RequireDetection then calls Trigger before
                // each measurement, and StopAutoguide switches it back.
                _camera.IsTriggerMode = true;

                try
                {
                    var settings = SingletonSettings.GetInstance();
                    _averageWhiteArea = 0;
                    // Star positions from RequireDetection are relative to the box corner. The box
                    // centre in those units is the reference, and adding the box corner turns a
                    // position into sensor coordinates.
                    Point2d InitialStarCenterPoint = new Point2d(_bmpGuideStarWidth / 2.0, _bmpGuideStarHeight / 2.0);

                    Point2d GuideStarCenterPoint, MovedEndPoint, CurrentPoint;
                    Point2d TargetDriftCenter = new Point2d(0, 0);

                    // Computes resolution from pixel size and focal length, and from it the
                    // expected drift for one second of pulse. With pixel size 3.75 and focal
                    // length 200, resolution is 206 * 3.75 / 200 = 3.8625.
                    double resolution = 206 * _camera.PixelSizeX / (settings.FocalLength);
                    double estimatedPixelPerSec = Const.SIDEREAL_TRACKING_RATE * 2 / resolution;

                    Vec2d vecDecOffsetDirection = new Vec2d();
                    Vec2d vecRaOffsetDirection = new Vec2d();

                    int northPulseMilliseconds;
                    int pulseMilliSecondOfDecGuide;

                    //最初の画像取得
                    MovedEndPoint = RequireDetection(_cancellationToken, true);
                    // The first detection also seeds _averageWhiteArea, which was just reset, and
                    // the box is recentred on the star.
                    AdjustGuideArea(InitialStarCenterPoint, MovedEndPoint);

                    // Box corner after recentring, restored at the end when the guide position is
                    // locked.
                    double X = _bmpGuideStarX;
                    double Y = _bmpGuideStarY;

                    // The step size is a quarter of the box width, and the pulse lasts as long as
                    // the estimate needs to cover it. A 60-pixel box gives 15 pixels, and at an
                    // estimate of 7.5 px/s the pulse is 2000 ms.
                    int unitPixel = (int)(_bmpGuideStarWidth / 4.0);
                    int pulseMilliseconds = (int)(unitPixel / estimatedPixelPerSec * 1000.0);
                    double offsetDEC = 0;

                    List<double> resultUnits = new List<double>();
                    bool canBreak = false;


                    //最初のpulse dec
                    GuideStarCenterPoint = RequireDetection(_cancellationToken, true);
                    TargetDriftCenter = new Point2d(GuideStarCenterPoint.X + _bmpGuideStarX, GuideStarCenterPoint.Y + _bmpGuideStarY);

                    // South phase: sends pulses of equal length until the star is at least one
                    // step from where it started. Distances are compared in sensor coordinates, so
                    // moving the box in between does not disturb them.
                    while (!canBreak)
                    {
                        _cancellationToken.ThrowIfCancellationRequested();
                        _camera.PulseGuide(GuideDirections.guideSouth, pulseMilliseconds);
                        // Waits for the pulse plus 50 ms, so the pulse has ended before the next
                        // frame is requested.
                        Thread.Sleep(pulseMilliseconds + 50);
                        MovedEndPoint = RequireDetection(_cancellationToken, true);

                        // The sensor position is computed before AdjustGuideArea moves the box,
                        // because the detected position is relative to the box corner at detection
                        // time.
                        CurrentPoint = new Point2d(MovedEndPoint.X + _bmpGuideStarX, MovedEndPoint.Y + _bmpGuideStarY);
                        offsetDEC = TargetDriftCenter.DistanceTo(CurrentPoint);
                        resultUnits.Add(offsetDEC);

                        // Recentres once the star is half a step from the box centre, keeping it
                        // inside the cropped area.
                        if (InitialStarCenterPoint.DistanceTo(MovedEndPoint) >= unitPixel / 2.0)
                        {
                            AdjustGuideArea(InitialStarCenterPoint, MovedEndPoint);
                        }

                        // Reaching one step ends the phase. The move vector gives the DEC
                        // direction in the image, and the end point becomes the start of the next
                        // phase.
                        if (offsetDEC >= unitPixel)
                        {
                            canBreak = true;
                            vecDecOffsetDirection = (CurrentPoint - TargetDriftCenter).ToVec2d();

                            GuideStarCenterPoint = MovedEndPoint;
                            TargetDriftCenter = CurrentPoint;

                        }
                    }

                    //calcurate pixel/sec
                    if (resultUnits.Count >= 2)
                    {
                        // The DEC rate comes from the last step alone: distances 6, 13 and 20
                        // pixels with 2000 ms pulses give (20 - 13) / 2 = 3.5 px/s. With a single
                        // step, the whole distance is used.
                        var last = resultUnits.Count - 1;
                        _pixelPerSecDEC = (resultUnits[last] - resultUnits[last - 1]) / (pulseMilliseconds / 1000.0);
                    }
                    else
                    {
                        _pixelPerSecDEC = resultUnits[0] / (pulseMilliseconds / 1000.0);
                    }

                    // North pulse long enough to move estimatedPixelPerSec pixels at the measured
                    // rate: 7.5 / 3.5 * 1000 gives 2142 ms.
                    northPulseMilliseconds = (int)(estimatedPixelPerSec / _pixelPerSecDEC * 1000);


                    GuideStarCenterPoint = RequireDetection(_cancellationToken, true);
                    TargetDriftCenter = new Point2d(GuideStarCenterPoint.X + _bmpGuideStarX, GuideStarCenterPoint.Y + _bmpGuideStarY);

                    canBreak = false;
                    int northIterationCount = 0;
                    // North phase, reversing DEC: pulses repeat until the star moves more than
                    // estimatedPixelPerSec pixels from the phase start.
                    while (!canBreak)
                    {
                        _cancellationToken.ThrowIfCancellationRequested();
                        _camera.PulseGuide(GuideDirections.guideNorth, northPulseMilliseconds);
                        Thread.Sleep(northPulseMilliseconds + 50);
                        MovedEndPoint = RequireDetection(_cancellationToken, true);

                        CurrentPoint = new Point2d(MovedEndPoint.X + _bmpGuideStarX, MovedEndPoint.Y + _bmpGuideStarY);
                        offsetDEC = TargetDriftCenter.DistanceTo(CurrentPoint);

                        if (offsetDEC > estimatedPixelPerSec)
                        {
                            canBreak = true;
                            var overMoved = offsetDEC - estimatedPixelPerSec;
                            var overMovedMill = overMoved / _pixelPerSecDEC * 1000;
                            // northIterationCount counts the pulses before the breaking one.
                            // Breaking on the fourth 2142 ms pulse with 1 pixel of overshoot at
                            // 3.5 px/s gives (2142 * 3 - 285.7 - 2142) * 0.9 = 3598 ms. Breaking
                            // on the first pulse gives a negative value.
                            _backlashDEC = (int)((northPulseMilliseconds * northIterationCount - overMovedMill - northPulseMilliseconds) * 0.9);

                            GuideStarCenterPoint = MovedEndPoint;
                            TargetDriftCenter = CurrentPoint;
                        }
                        northIterationCount++;
                    }

                    // A negative result, as when the first north pulse already moves far enough,
                    // falls back to 200 ms.
                    if (_backlashDEC < 0)
                    {
                        _backlashDEC = 200;

                    }

                    // Marks north as the last DEC move, so guiding adds backlash on its first
                    // south correction.
                    _latestGuideDirectionDEC = GuideDirections.guideNorth;

                    AdjustGuideArea(InitialStarCenterPoint, MovedEndPoint);
                    //単位移動　pixelPerSecDEC

                    pulseMilliSecondOfDecGuide = (int)(unitPixel / _pixelPerSecDEC * 1000);
                    _cancellationToken.ThrowIfCancellationRequested();
                    // Check pulse of one step at the measured DEC rate.
                    _camera.PulseGuide(GuideDirections.guideNorth, pulseMilliSecondOfDecGuide);
                    Thread.Sleep(pulseMilliSecondOfDecGuide + 50);

                    MovedEndPoint = RequireDetection(_cancellationToken, true);
                    CurrentPoint = new Point2d(MovedEndPoint.X + _bmpGuideStarX, MovedEndPoint.Y + _bmpGuideStarY);
                    offsetDEC = TargetDriftCenter.DistanceTo(CurrentPoint);

                    // The rate from the check pulse replaces the old one only when the two differ
                    // by at most 1.5 px/s.
                    double newpixelPerSecDEC = offsetDEC / (pulseMilliSecondOfDecGuide / 1000.0);

                    if (Math.Abs(newpixelPerSecDEC - _pixelPerSecDEC) <= 1.5)
                        _pixelPerSecDEC = newpixelPerSecDEC;

                    _latestGuideDirectionDEC = GuideDirections.guideNorth;
                    AdjustGuideArea(InitialStarCenterPoint, MovedEndPoint);
                    GuideStarCenterPoint = MovedEndPoint;
                    TargetDriftCenter = CurrentPoint;

                    // Angles of the RA move are measured from the image's negative X direction.
                    Vec2d vecReference = new Vec2d(-1, 0);

                    // The RA step is the box width / 4.5, so a 60-pixel box gives 13 pixels. Its
                    // pulse length uses the DEC rate, because the RA rate is not yet known.
                    unitPixel = (int)(_bmpGuideStarWidth / 4.5);
                    pulseMilliseconds = (int)(unitPixel / _pixelPerSecDEC * 1000.0);

                    resultUnits.Clear();
                    canBreak = false;
                    // East phase: steps the same way as the south phase, recording distances to
                    // derive the RA rate.
                    while (!canBreak)
                    {
                        _cancellationToken.ThrowIfCancellationRequested();
                        _camera.PulseGuide(GuideDirections.guideEast, pulseMilliseconds);
                        Thread.Sleep(pulseMilliseconds + 50);
                        MovedEndPoint = RequireDetection(_cancellationToken, true);

                        CurrentPoint = new Point2d(MovedEndPoint.X + _bmpGuideStarX, MovedEndPoint.Y + _bmpGuideStarY);
                        offsetDEC = TargetDriftCenter.DistanceTo(CurrentPoint);
                        resultUnits.Add(offsetDEC);

                        if (InitialStarCenterPoint.DistanceTo(MovedEndPoint) >= unitPixel / 2.0)
                        {
                            AdjustGuideArea(InitialStarCenterPoint, MovedEndPoint);
                        }
                        if (offsetDEC >= unitPixel)
                        {
                            canBreak = true;
                        }
                    }

                    // The RA rate comes from the last step, as for DEC.
                    if (resultUnits.Count >= 2)
                    {
                        var last = resultUnits.Count - 1;
                        _pixelPerSecRA = (resultUnits[last] - resultUnits[last - 1]) / (pulseMilliseconds / 1000.0);
                    }
                    else
                    {
                        _pixelPerSecRA = resultUnits[0] / (pulseMilliseconds / 1000.0);
                    }

                    // The east move vector sets the rotation angle that guiding uses. Its angle to
                    // the DEC move decides whether DEC offsets are mirrored.
                    vecRaOffsetDirection = (CurrentPoint - TargetDriftCenter).ToVec2d();
                    _rotationAngle = VectorUtil.AngleBetween(vecReference, vecRaOffsetDirection);

                    if (VectorUtil.AngleBetween(vecRaOffsetDirection, vecDecOffsetDirection) > 0)
                    {
                        _isReverseDEC = true;
                    }
                    else
                    {
                        _isReverseDEC = false;
                    }
                    // With the guide position locked, a west pulse covering the full east distance
                    // at the RA rate is sent, and the box returns to its position before
                    // calibration without a new detection. Otherwise one step west is sent and the
                    // box follows the detected star.
                    if (settings.IsLockGuidePosition)
                    {
                        //ガイド位置保持がONの時
                        pulseMilliseconds = (int)(offsetDEC / _pixelPerSecRA * 1000.0);
                        _cancellationToken.ThrowIfCancellationRequested();
                        _camera.PulseGuide(GuideDirections.guideWest, pulseMilliseconds);
                        Thread.Sleep(pulseMilliseconds + 50);

                        _bmpGuideStarX = (int)X;
                        _bmpGuideStarY = (int)Y;

                        double percent = SelectedImageScaleId.Value / 100.0;

                        var targetpoint = new PathItem
                        {
                            X = _bmpGuideStarX * percent,
                            Y = _bmpGuideStarY * percent,
                            Width = _bmpGuideStarWidth * percent,
                            Height = _bmpGuideStarHeight * percent,
                            Stroke = Brushes.Azure,
                            StrokeThickness = 2,
                            Data = $"M0,0 L0,{_bmpGuideStarWidth * percent} L{_bmpGuideStarWidth * percent},{_bmpGuideStarWidth * percent} L{_bmpGuideStarWidth * percent},0 Z"
                        };
                        CanvasItems[1] = targetpoint;

                    }
                    else
                    {
                        pulseMilliseconds = (int)(unitPixel / _pixelPerSecRA * 1000.0);
                        _cancellationToken.ThrowIfCancellationRequested();
                        _camera.PulseGuide(GuideDirections.guideWest, pulseMilliseconds);
                        Thread.Sleep(pulseMilliseconds + 50);
                        MovedEndPoint = RequireDetection(_cancellationToken, true);
                        AdjustGuideArea(InitialStarCenterPoint, MovedEndPoint);
                    }

                    // Results go to application settings so a later run can reuse them.
                    properties.IsReverseDEC = _isReverseDEC;
                    properties.BacklashDEC = _backlashDEC;
                    properties.PixelPerSecRA = _pixelPerSecRA;
                    properties.PixelPerSecDEC = _pixelPerSecDEC;
                    properties.RotationAngle = _rotationAngle;
                    properties.Save();
                    this.InfoMessageQueue.Enqueue(_stringDictionary["Alert_CalibrationCompleted"]);
                    // Guiding starts from this thread; StartAutoguide replaces the token source,
                    // and the calibration thread ends here.
                    StartAutoguide();

                }
                catch (PullImageFailException)
                {
                    // Frame and detection failures stop the run, and each shows its own message.
                    StopAutoguide();
                    this.InfoMessageQueue.Enqueue(_stringDictionary["Alert_PullImageFailed"]);
                }
                catch (DetectionFailException)
                {
                    StopAutoguide();
                    this.InfoMessageQueue.Enqueue(_stringDictionary["Alert_CalibrationFailed"]);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation comes from StopAutoguide, Disconnect or closing, which have
                    // already reset the state, so the thread just ends.
                    return;
                }
                catch (ThreadAbortException)
                {
                    return;
                }
                catch (Exception e)
                {
                    StopAutoguide();
                    this.InfoMessageQueue.Enqueue(_stringDictionary["Alert_CalibrationFailed"]);
                    // Any other error stops the run and appends the exception type, message and
                    // stack trace to Logs/error.log under the application folder, creating the
                    // folder if needed.
                    string filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "error.log");
                    Directory.CreateDirectory(Path.GetDirectoryName(filename));
                    File.AppendAllText(filename, $"[{DateTime.Now}] {e.GetType()} : {e.Message}\n{e.StackTrace}");
                }
            }));
            _calibrationThread.Priority = ThreadPriority.AboveNormal;

            _calibrationThread.Start();
        }


        /// <summary>
        /// autoguide開始
        /// </summary>
        private void StartAutoguide()
        {
            // Guiding runs on its own above-normal-priority thread with a new token source,
            // because the previous one may be cancelled.
            _cancellationTokenSource = new CancellationTokenSource();
            _cancellationToken = _cancellationTokenSource.Token;

            _autoguideThread = new Thread(new ThreadStart(() =>
            {
                var settings = SingletonSettings.GetInstance();

                // Stops the calibration blink and leaves the status label empty but visible.
                visibilityTimer.Stop();
                this.StatusLabel.Value = string.Empty;
                this.StatusLabelVisibility.Value = Visibility.Visible;

                // Trigger mode is set here too, because guiding can start without calibration.
                _camera.IsTriggerMode = true;

                // The white-area reference restarts from the first guiding frame.
                _averageWhiteArea = 0;

                InfoMessageQueue.Enqueue(_stringDictionary["Alert_AutoguideStart"]);
                _isGuiding = true;



                // With reused calibration, the canvas holds only the image and the box, so the
                // icon is added as slot 2. After calibration, the calibration icon already sits in
                // slot 2 and is replaced.
                if (CanvasItems.Count() <= 2)
                {

                    CanvasItems.Add(new PathFillItem
                    {
                        X = 5,
                        Y = 5,
                        Width = 24,
                        Height = 24,
                        Fill = Brushes.White,
                        Data = "M8,5.14V19.14L19,12.14L8,5.14Z",
                        ScaleX = 1.5,
                        ScaleY = 1.5
                    });

                }
                else
                {

                    CanvasItems[2] = new PathFillItem
                    {
                        X = 5,
                        Y = 5,
                        Width = 24,
                        Height = 24,
                        Fill = Brushes.White,
                        Data = "M8,5.14V19.14L19,12.14L8,5.14Z",
                        ScaleX = 1.5,
                        ScaleY = 1.5
                    };
                }

                // Start time for the graph's X values.
                var sw = DateTime.Now;
                // The reference is the box centre in ROI coordinates.
                Point2d center = new Point2d(_bmpGuideStarWidth / 2.0, _bmpGuideStarHeight / 2.0);
                // Remembers that the previous pass lost the star, so the next good detection
                // restores the icon and message.
                bool isPointNan = false;

                while (_isGuiding)
                {

                    try
                    {
                        // Arrow highlights are reset each pass, so only the current correction
                        // shows.
                        ManualGuideUpButtonStyle.Value = "MaterialDesignRaisedButton";
                        ManualGuideDownButtonStyle.Value = "MaterialDesignRaisedButton";
                        ManualGuideRightButtonStyle.Value = "MaterialDesignRaisedButton";
                        ManualGuideLeftButtonStyle.Value = "MaterialDesignRaisedButton";

                        // Without the calibration flag, a rejected frame or a missing star returns
                        // NaN coordinates instead of throwing. This loop does not move the box, so
                        // each offset is measured from the fixed box centre.
                        Point2d point = RequireDetection(_cancellationToken);
                        Point2d sp = point - center;
                        Vec2d vec = sp.ToVec2d();
                        // Rotated by the calibration angle so that Item0 is the RA offset and
                        // Item1 the DEC offset. DEC is mirrored when calibration found it
                        // reversed.
                        vec = VectorUtil.Rotate(vec, _rotationAngle);
                        if (_isReverseDEC) vec = new Vec2d(vec.Item0, -vec.Item1);

                        var elapsed = (DateTime.Now - sw);
                        var rapoint = new DataPoint(elapsed.TotalSeconds, vec.Item0);
                        var decpoint = new DataPoint(elapsed.TotalSeconds, vec.Item1);

                        // When the star is lost, the icon changes, a stop pulse is sent and NaN
                        // points are plotted for this time.
                        if (double.IsNaN(point.X))
                        {
                            this.InfoMessageQueue.Clear();
                            this.InfoMessageQueue.Enqueue(_stringDictionary["Alert_AutoguideInterrupt"]);

                            CanvasItems[2] = new PathFillItem
                            {
                                X = 5,
                                Y = 5,
                                Width = 24,
                                Height = 24,
                                Fill = Brushes.White,
                                Data = "M14,19H18V5H14M6,19H10V5H6V19Z",
                                ScaleX = 1.5,
                                ScaleY = 1.5
                            };
                            _camera.PulseGuide(GuideDirections.guideStop, 1000);
                            rapoint = new DataPoint(elapsed.TotalSeconds, double.NaN);
                            decpoint = new DataPoint(elapsed.TotalSeconds, double.NaN);
                            isPointNan = true;

                        }
                        else if(isPointNan)
                        {
                            // The first good detection after a loss restores the icon and
                            // announces the restart.
                            this.InfoMessageQueue.Clear();
                            CanvasItems[2] = new PathFillItem
                            {
                                X = 5,
                                Y = 5,
                                Width = 24,
                                Height = 24,
                                Fill = Brushes.White,
                                Data = "M8,5.14V19.14L19,12.14L8,5.14Z",
                                ScaleX = 1.5,
                                ScaleY = 1.5
                            };

                            InfoMessageQueue.Enqueue(this._stringDictionary["Alert_AutoguideRestart"]);

                            isPointNan = false;
                        }


                        // Keeps a sliding window: at 101 points the oldest is dropped before the
                        // new one is added, so each list holds at most 101 points. Both lists grow
                        // together, so removing from both keeps them aligned.
                        if (PlotDataRA.Count > 100 || PlotDataDEC.Count > 100)
                        {
                            PlotDataRA.RemoveAt(0);
                            PlotDataDEC.RemoveAt(0);
                        }

                        PlotDataRA.Add(rapoint);
                        PlotDataDEC.Add(decpoint);
                        GuidePlotModel.InvalidatePlot(true);

                        // With manual guiding enabled, or while the star is lost, the loop only
                        // measures and plots.
                        if (settings.IsManualGuideEnabled || isPointNan)
                            continue;

                        // 閾値以内の時は補正しない
                        if (Math.Sqrt(Math.Pow(vec.Item0, 2) + Math.Pow(vec.Item1, 2))
                                <= settings.GuideThreshold)
                            continue;

                        // A stop after the detection above ends the loop before a pulse is sent.
                        _cancellationToken.ThrowIfCancellationRequested();

                        // Only one axis is corrected per pass: the one needing the longer pulse,
                        // with ties going to DEC. For an offset of (2, -1) with RA 4 px/s and DEC
                        // 3.5 px/s, RA needs 500 ms and DEC 285 ms, so RA is corrected.
                        int pulseMilliSecondRa = Math.Abs((int)(vec.Item0 / _pixelPerSecRA * 1000.0));
                        int pulseMilliSecondDec = Math.Abs((int)(vec.Item1 / _pixelPerSecDEC * 1000.0));

                        // The RA pulse is scaled by SensitivityRA, so 500 ms at 0.7 becomes 350
                        // ms. A positive offset pulses east, a negative one west.
                        if (pulseMilliSecondRa > pulseMilliSecondDec)
                        {
                            //RA Dev

                            pulseMilliSecondRa = (int)(pulseMilliSecondRa * settings.SensitivityRA);

                            if (vec.Item0 >= 0)
                            {
                                _camera.PulseGuide(GuideDirections.guideEast, Math.Abs(pulseMilliSecondRa));
                                ManualGuideRightButtonStyle.Value = "MaterialDesignRaisedSecondaryButton";
                            }
                            else
                            {

                                _camera.PulseGuide(GuideDirections.guideWest, Math.Abs(pulseMilliSecondRa));
                                ManualGuideLeftButtonStyle.Value = "MaterialDesignRaisedSecondaryButton";
                            }

                            // Waits out the pulse before the next detection.
                            Thread.Sleep(pulseMilliSecondRa);
                        }
                        else
                        {
                            //DEC Dev

                            pulseMilliSecondDec = (int)(pulseMilliSecondDec * settings.SensitivityDEC);

                            // DEC pulses are scaled by SensitivityDEC. When the direction differs
                            // from the last DEC pulse, _backlashDEC times BacklashCorrection is
                            // added. For example, 300 ms north after a south pulse becomes 300 +
                            // 3598 * 0.5 = 2099 ms at a correction of 0.5; the wait below includes
                            // this time.
                            if (vec.Item1 >= 0)
                            {
                                //バックラッシュ考慮
                                if (_latestGuideDirectionDEC == GuideDirections.guideSouth)
                                {
                                    pulseMilliSecondDec += (int)(_backlashDEC * settings.BacklashCorrection);
                                }
                                _camera.PulseGuide(GuideDirections.guideNorth, Math.Abs(pulseMilliSecondDec));
                                ManualGuideUpButtonStyle.Value = "MaterialDesignRaisedSecondaryButton";
                                _latestGuideDirectionDEC = GuideDirections.guideNorth;
                            }
                            else
                            {
                                //バックラッシュ考慮
                                if (_latestGuideDirectionDEC == GuideDirections.guideNorth)
                                {
                                    pulseMilliSecondDec += (int)(_backlashDEC * settings.BacklashCorrection);
                                }
                                _camera.PulseGuide(GuideDirections.guideSouth, Math.Abs(pulseMilliSecondDec));
                                ManualGuideDownButtonStyle.Value = "MaterialDesignRaisedSecondaryButton";
                                _latestGuideDirectionDEC = GuideDirections.guideSouth;
                            }

                            Thread.Sleep(pulseMilliSecondDec);
                        }
                    }
                    catch (PullImageFailException)
                    {

                        // A frame timeout is reported but guiding continues with the next pass; a
                        // detection failure is skipped silently.
                        InfoMessageQueue.Enqueue(_stringDictionary["Alert_PullImageFailed"]);

                    }
                    catch (DetectionFailException)
                    {
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancelling the token, or aborting the thread from WindowClosing, ends
                        // the loop and the thread.
                        break;
                    }
                    catch (ThreadAbortException)
                    {
                        break;
                    }
                }
            }));
            _autoguideThread.Priority = ThreadPriority.AboveNormal;
            _autoguideThread.Start();
        }


        /// <summary>
        /// カメラにトリガーを送り、画像受理後にガイド星の中心位置を返却
        /// なお、検出失敗時はNaNの座標を返却する(キャリブレーション中は例外)。
        /// </summary>
        /// <returns></returns>
        private Point2d RequireDetection(CancellationToken token, bool isCalibration = false)
        {
            // Triggers a frame, waits for SyncImage to process it, and returns the star centroid
            // in guide-box coordinates.
            bool isNotError = true;
            Point2d starCenter = new Point2d(double.NaN, double.NaN);

            // Cleared before the trigger, so only a frame processed after this point ends the
            // wait.
            _isCameraImageReady = false;

            _camera.Trigger();

            int tryCounter = 0;
            // Polls every 100 ms for about 1.5 times the exposure, checking for cancellation each
            // time. At 1 s, maxTryCount is 15 and the exception comes after the 17th poll; at 0.1
            // s it is 1 and comes after the third.
            int maxTryCount = (int)(_camera.Exposure * 1000 * 1.5) / 100;
            while (!_isCameraImageReady)
            {
                Thread.Sleep(100);
                token.ThrowIfCancellationRequested();
                if (maxTryCount < tryCounter)
                {
                    throw new PullImageFailException();
                }
                tryCounter++;
            }

            using (Mat binaryImg = _latestThresholdImage.ToMat())
            {
                // Rejects frames whose white area is below half or above 1.5 times the running
                // average; accepted counts update it to (average + count) / 2. With an average of
                // 1000, a count of 1400 passes and sets 1200, while 400 is rejected. The first
                // frame after a reset only sets the average.
                int counter = Cv2.CountNonZero(binaryImg);
                if (_averageWhiteArea == 0)
                {
                    _averageWhiteArea = counter;
                }
                else
                {
                    var rate = (double)counter / (double)_averageWhiteArea;
                    if (rate < 0.5 || rate > 1.5)
                    {
                        // A rejected frame fails calibration but returns NaN during guiding.
                        if (isCalibration)
                        {
                            throw new DetectionFailException();
                        }
                        else
                        {
                            return starCenter;
                        }
                    }
                    _averageWhiteArea = (_averageWhiteArea + counter) / 2;
                }

                // Crops the threshold image to the guide box; OpenCV rejects a box that extends
                // past the image.
                OpenCvSharp.Rect roi_rect = new OpenCvSharp.Rect(_bmpGuideStarX
                                         , _bmpGuideStarY
                                         , _bmpGuideStarWidth
                                         , _bmpGuideStarHeight);

                Mat roi_Mat = binaryImg[roi_rect];
                // Every contour in the box, outer or inner, is listed without approximation, and
                // each is judged by the diameter of a circle of equal area.
                Cv2.FindContours(roi_Mat, out Point[][] contours, out HierarchyIndex[] hierarchy, RetrievalModes.List, ContourApproximationModes.ApproxNone);
                Point[] targetContour = null;
                double pickedCircle = 0;
                foreach (var contour in contours)
                {
                    //数画素の恒星もあるらしい。とりあえず、そんなんはノイズだきゃらパスしたほないい
                    double checkCircle = (Math.Sqrt(Cv2.ContourArea(contour, false) / Math.PI) * 2);
                    // Blobs of 2 pixels or less are skipped as noise and those of 60 or more as
                    // too large; of the rest, the largest wins. An area of 50 gives a diameter of
                    // 2 * sqrt(50 / π) ≈ 7.98.
                    if (checkCircle > 2.0 && checkCircle < 60.0)
                    {
                        if (targetContour == null)
                        {
                            targetContour = contour;
                            pickedCircle = checkCircle;
                        }
                        else
                        {
                            if (checkCircle > pickedCircle)
                            {
                                targetContour = contour;
                                pickedCircle = checkCircle;
                            }
                        }
                    }
                }
                // With no usable blob, calibration throws and guiding returns NaN.
                if (targetContour == null)
                {
                    if (isCalibration)
                    {
                        throw new DetectionFailException();
                    }
                    else
                    {
                        isNotError = false;
                    }

                }
                if (isNotError)
                {
                    // The centroid from the contour moments is relative to the box corner; callers
                    // add _bmpGuideStarX and _bmpGuideStarY to get sensor coordinates.
                    Moments moment = Cv2.Moments(targetContour, false);
                    starCenter.X = moment.M10 / moment.M00;
                    starCenter.Y = moment.M01 / moment.M00;
                }

                roi_Mat.Dispose();
            }
            return starCenter;
        }


        /// <summary>
        /// ガイド処理を泛化中に起こったくるくる問題の調整
        /// </summary>
        /// <param name="center">ターゲットの中心</param>
        /// <param name="end">重心の先</param>
        private void AdjustGuideArea(Point2d center, Point2d end)
        {
            // Moves the guide box so the detected star sits at the reference point. Both points
            // get the same offset, so the shift is end - center, truncated toward zero. For
            // example, center (30, 30) and end (37.6, 25.2) move the box by +7 and -4.
            Point2d centerPoint = new Point2d(center.X + _bmpGuideStarX, center.Y + _bmpGuideStarY);
            Point2d endPoint = new Point2d(end.X + _bmpGuideStarX, end.Y + _bmpGuideStarY);
            _bmpGuideStarX += (int)(endPoint.X - centerPoint.X);
            _bmpGuideStarY += (int)(endPoint.Y - centerPoint.Y);

            double percent = SelectedImageScaleId.Value / 100.0;

            var targetpoint = new PathItem
            {
                X = _bmpGuideStarX * percent,
                Y = _bmpGuideStarY * percent,
                Width = _bmpGuideStarWidth * percent,
                Height = _bmpGuideStarHeight * percent,
                Stroke = Brushes.Azure,
                StrokeThickness = 2,
                Data = $"M0,0 L0,{_bmpGuideStarWidth * percent} L{_bmpGuideStarWidth * percent},{_bmpGuideStarWidth * percent} L{_bmpGuideStarWidth * percent},0 Z"
            };
            // Slot 1 must exist; ClickedAutoguideButton puts the azure box there before
            // calibration.
            CanvasItems[1] = targetpoint;

        }


        /// <summary>
        /// Autoguide Stop
        /// </summary>
        private void StopAutoguide()
        {
            // Cancels first so the calibration or guide thread leaves at its next check, then
            // sends a stop pulse and resets the UI.
            _cancellationTokenSource.Cancel();
            _camera.PulseGuide(GuideDirections.guideStop, 3000);
            this.visibilityTimer.Stop();
            this.StatusLabel.Value = string.Empty;
            this.StatusLabelVisibility.Value = Visibility.Visible;
            ManualGuideUpButtonStyle.Value = "MaterialDesignRaisedButton";
            ManualGuideDownButtonStyle.Value = "MaterialDesignRaisedButton";
            ManualGuideRightButtonStyle.Value = "MaterialDesignRaisedButton";
            ManualGuideLeftButtonStyle.Value = "MaterialDesignRaisedButton";

            _isCalibrating = false;
            _isGuiding = false;

            AutoguideButtonIcon.Value = PackIconKind.PlayCircleOutline;
            AutoguideButtonToolTip.Value = (string)_stringDictionary["Description_AutoGuide"];
            GuideButtonEnabled.Value = false;
            DetectButtonEnabled.Value = true;
            PolarAssistButtonEnabled.Value = true;
            ImageScaleCmbEnabled.Value = true;

            // Turns off the trigger mode set by calibration and guiding.
            _camera.IsTriggerMode = false;
            // The canvas goes back to the placeholder only, and the guide button stays disabled,
            // so a new detection is needed before guiding again.
            lock (_canvasItemsLock) this.CanvasItems.Clear();
            var item = new ImageItem
            {
                X = 0,
                Y = 0,
                Width = 0,
                Height = 0,
                Source = null
            };
            _canvasItems.Add(item);

            PlotDataRA.Clear();
            PlotDataDEC.Clear();
            GuidePlotModel.InvalidatePlot(true);
        }

        [RelayCommand]
        private void ChangedPreset()
        {

            // Presets set only the bound exposure and gain values; this method does not write them
            // to the camera. An Id outside 1–3 changes nothing.
            switch (SelectedPresetId.Value)
            {
                case 1:
                    //都市部
                    ExpoTime.Value = 1;
                    Gain.Value = 2000;
                    break;
                case 2:
                    //近郊
                    ExpoTime.Value = 1;
                    Gain.Value = 4000;
                    break;
                case 3:
                    //暗い
                    ExpoTime.Value = 1.5;
                    Gain.Value = 3000;
                    break;
            }

        }

        [RelayCommand]
        private void ChangedGain()
        {
            // Shows the gain as a percent string, so 2000 becomes "2000%", then sends it to the
            // camera as a short.
            GainStr.Value = $"{Gain.Value}%";
            //ゲイン反映device
            _camera.Gain = (short)Gain.Value;

        }

        [RelayCommand]
        private void ChangedExposure()
        {
            // Formats to one decimal, so 1.5 becomes "1.5s"; the camera gets the unrounded value.
            ExpoTimeStr.Value = $"{ExpoTime.Value:0.0}s";
            //露光反映
            _camera.Exposure = ExpoTime.Value;
        }

        [RelayCommand]
        private void ToggleMonochrome()
        {
            // SyncImage reads this on the next frame to choose the displayed image.
            _isMonochrome = !_isMonochrome;
        }

        [RelayCommand]
        private async Task DarkFilter()
        {
            // The same command deletes an existing dark frame or takes a new one, each after
            // confirmation.
            if (_darkframeImage != null)
            {
                if ((string)(await MessageOKCancelBox.Show((string)_stringDictionary["Alert_DarkFrameDeleteQuestion"], (string)_stringDictionary["Description_Confirm"]))
                        == "OK")
                {
                    _darkframeImage = null;
                    InfoMessageQueue.Enqueue(_stringDictionary["Alert_DarkFrameDelete"]);
                }
            }
            else
            {
                if ((string)(await MessageOKCancelBox.Show((string)_stringDictionary["Alert_DarkFrameTake"], (string)_stringDictionary["Description_Confirm"]))
                        == "OK")
                {
                    TakeDarkFrame();
                }

            }
        }

        private void TakeDarkFrame()
        {

            // Replaces the shared token source; its token only keeps the task from starting if
            // cancelled first.
            _cancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = _cancellationTokenSource.Token;

            var dialog = new ProgressDialog();
            dialog.DataContext = new Ref<string>((string)_stringDictionary["Description_DarkFrameTaking"]);
            // DialogHost.Show returns a task that completes when the dialog closes, so its
            // IsCompleted tells the worker the dialog is gone.
            var canceled = DialogHost.Show(dialog);


            _ = Task.Run(() =>
             {
                 List<BitmapSource> sources = new List<BitmapSource>();
                 // Three frames are collected. After each request, the worker polls every 200 ms
                 // until the camera reports a frame ready, and gives up with a message if the
                 // dialog has been closed.
                 for (int i = 0; i < 3; i++)
                 {
                     sources.Add(_camera.GetBitmapSource());
                     while (!_camera.IsCameraImageReady)
                     {
                         Thread.Sleep(200);
                         if (canceled.IsCompleted)
                         {
                             InfoMessageQueue.Enqueue(_stringDictionary["Alert_DarkFrameTakeStop"]);
                             return;
                         }
                     }
                 }

                 using (Mat resultMat = new Mat())
                 {
                     // Averaged the same way as in DetectStar: summed in 16 bits, divided by 3 and
                     // converted back to 8 bits.
                     Mat addResultMat = Mat.Zeros(new OpenCvSharp.Size(_camera.CameraXSize, _camera.CameraYSize), MatType.CV_16UC1);

                     foreach (var image in sources)
                     {
                         using (Mat dst = new Mat())
                         using (Mat src = image.ToMat())
                         {
                             src.ConvertTo(dst, MatType.CV_16UC1);
                             addResultMat = addResultMat + dst;
                         }
                     }
                     addResultMat = addResultMat / sources.Count;
                     addResultMat.ConvertTo(resultMat, MatType.CV_8UC1);
                     addResultMat.Dispose();

                     BitmapSource bitmapSource = resultMat.ToBitmapSource();
                     // Frozen so that SyncImage and DetectStar, on other threads, can read it.
                     bitmapSource.Freeze();
                     _darkframeImage = bitmapSource;

                     // The dialog belongs to the UI thread, so it is closed through its
                     // dispatcher.
                     dialog.Dispatcher.BeginInvoke(new Action(() =>
                     {
                         DialogHost.CloseDialogCommand.Execute(null, dialog);
                     }));
                     InfoMessageQueue.Enqueue(_stringDictionary["Alert_DarkFrameEndTaking"]);
                 }
             }, cancellationToken);
        }

        private void VisibilityTimer_Tick(object sender, EventArgs e)
        {
            // Toggles on every tick, so with the 1 s interval the label shows for 1 s and hides
            // for 1 s.
            StatusLabelVisibility.Value = StatusLabelVisibility.Value == Visibility.Visible ? Visibility.Hidden : Visibility.Visible;
        }

        [RelayCommand]
        private void MountMoveUp()
        {
            StartManualGuidePulseTask(GuideDirections.guideNorth);
        }

        [RelayCommand]
        private void MountMoveDown()
        {
            StartManualGuidePulseTask(GuideDirections.guideSouth);
        }

        [RelayCommand]
        private void MountMoveRight()
        {
            StartManualGuidePulseTask(GuideDirections.guideEast);
        }

        [RelayCommand]
        private void MountMoveLeft()
        {
            StartManualGuidePulseTask(GuideDirections.guideWest);
        }

        /// <summary>
        /// マニュアルガイド開始
        /// </summary>
        private void StartManualGuidePulseTask(GuideDirections direction)
        {
            // Without a connected camera, the press is ignored.
            if (!_camera.IsConnected) { return; }

            _cancellationTokenSourceForManualGuideTask = new CancellationTokenSource();
            CancellationToken token = _cancellationTokenSourceForManualGuideTask.Token;

            Task.Run(() =>
            {
                // Repeats 3000 ms pulses. The token is checked after each wait, so a stop ends the
                // loop up to 3 s later.
                while (true)//無限ループ
                {
                    _camera.PulseGuide(direction, 3000);
                    Thread.Sleep(3000);
                    token.ThrowIfCancellationRequested();
                }
            }, token);
        }

        /// <summary>
        /// マニュアルガイド停止
        /// </summary>
        [RelayCommand]
        private void StopManualGuidePulse()
        {
            if (!_camera.IsConnected) { return; }

            // The stop pulse goes out before the cancellation, so the mount stops at once rather
            // than when the repeating task notices.
            _camera.PulseGuide(GuideDirections.guideStop, 3000);
            _cancellationTokenSourceForManualGuideTask.Cancel();
        }

        [RelayCommand]
        private void ChangeBrightness()
        {
            // Toggles between brightness 0 and the controller's default level: any nonzero level
            // goes to 0, and 0 goes to the default.
            if (_brightnessController.NowLevel != 0)
            {
                _brightnessController.SetBrightness(0);
                return;
            }

            var level = _brightnessController.DefaultLevel;
            _brightnessController.SetBrightness(level);
        }

        [RelayCommand]
        private void CaptureImage()
        {
            // Saves the latest raw frame, debayered to gray and without dark subtraction, as
            // capture_HH_mm_ss_fff.png. The file goes in a folder named by the date under the
            // user's Pictures folder.
            if (_camera == null || _latestSourceImage == null) { return; }

            var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            folder = Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd"));

            if (!Directory.Exists(folder))
                Directory.CreateDirectory(folder);

            var now = DateTime.Now;
            string timestamp = now.ToString("HH_mm_ss_fff");
            // The name contains no dot, so GetFileNameWithoutExtension returns it unchanged.
            var name = Path.GetFileNameWithoutExtension("capture_" + timestamp);
            var path = Path.Combine(folder, $"{name}.png");
            using (Mat captureImage = _latestSourceImage.ToMat())
            using (Mat grayImage = new Mat())
            {
                Cv2.CvtColor(captureImage, grayImage, ColorConversionCodes.BayerRG2GRAY);
                grayImage.SaveImage(path);
                this.InfoMessageQueue.Enqueue($"{path}を保存しました。");
            }
        }

        /// <summary>
        /// 接続機器を検知するメソッド
        /// </summary>
        private void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            // Any device insertion triggers a connect attempt unless a camera is already
            // connected.
            if (_camera.IsConnected)
                return;

            this.Connect();
        }

        /// <summary>
        /// 切断された機器を検知するメソッド
        /// </summary>
        private void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            if (_camera == null)
                return;

            if (!_camera.IsConnected)
                return;

            // Any device removal fires this event, so the camera is checked before disconnecting.
            if (!_camera.CheckConnect())
            {
                this.InfoMessageQueue.Enqueue(_stringDictionary["Alert_CameraLost"]);
                Disconnect();
            }
        }

        [RelayCommand]
        private void WindowLoaded(System.Windows.Window mainWindow)
        {
            // Stores the real window size for scale selection on later connects and sets the graph
            // height: 725 gives (725 - 50) / 5 = 135.
            _windowSize.Width = mainWindow.ActualWidth;
            _windowSize.Height = mainWindow.ActualHeight;

            PlotHeight.Value = (int)((_windowSize.Height - 50) / 5);
        }

        [RelayCommand]
        private void WindowSizeChanged(System.Windows.Size newSize)
        {
            _windowSize = newSize;

            // プロット高さ計算
            PlotHeight.Value = (int)((_windowSize.Height - 50) / 5);
        }

        [RelayCommand]
        private void WindowClosing()
        {
            // Cancels calibration or guiding and aborts the autoguide thread, whose loop catches
            // ThreadAbortException and breaks.
            _cancellationTokenSource.Cancel();
            if (_autoguideThread != null)
            {
                _autoguideThread.Abort();
            }
        }

        [RelayCommand]
        private void ChangeTheme()
        {
            var settings = SingletonSettings.GetInstance();
            // Flips between light and dark, then applies the result to both the MaterialDesign
            // palette and the graph.
            switch (settings.AppTheme)
            {
                case BaseTheme.Light:
                    settings.AppTheme = BaseTheme.Dark;
                    break;
                case BaseTheme.Dark:
                    settings.AppTheme = BaseTheme.Light;
                    break;
            }

            SetTheme(settings.AppTheme);
            SetThemeToGraph(settings.AppTheme);
        }

        private void SetThemeToGraph(BaseTheme baseTheme)
        {
            // Light uses dark cyan and dark uses gray for the plot border, axes and legend text;
            // the plot is redrawn afterwards.
            switch (baseTheme)
            {
                case BaseTheme.Light:
                    GuidePlotModel.PlotAreaBorderColor = OxyPlot.OxyColors.DarkCyan;
                    AxisX.TitleColor = OxyPlot.OxyColors.DarkCyan;
                    AxisX.AxislineColor = OxyPlot.OxyColors.DarkCyan;
                    AxisX.TicklineColor = OxyPlot.OxyColors.DarkCyan;
                    AxisX.TextColor = OxyPlot.OxyColors.DarkCyan;
                    AxisY.TitleColor = OxyPlot.OxyColors.DarkCyan;
                    AxisY.AxislineColor = OxyPlot.OxyColors.DarkCyan;
                    AxisY.TicklineColor = OxyPlot.OxyColors.DarkCyan;
                    AxisY.TextColor = OxyPlot.OxyColors.DarkCyan;
                    Legend.LegendTextColor = OxyPlot.OxyColors.DarkCyan;
                    break;
                case BaseTheme.Dark:
                    GuidePlotModel.PlotAreaBorderColor = OxyPlot.OxyColors.Gray;
                    AxisX.TitleColor = OxyPlot.OxyColors.Gray;
                    AxisX.AxislineColor = OxyPlot.OxyColors.Gray;
                    AxisX.TicklineColor = OxyPlot.OxyColors.Gray;
                    AxisX.TextColor = OxyPlot.OxyColors.Gray;
                    AxisY.TitleColor = OxyPlot.OxyColors.Gray;
                    AxisY.AxislineColor = OxyPlot.OxyColors.Gray;
                    AxisY.TicklineColor = OxyPlot.OxyColors.Gray;
                    AxisY.TextColor = OxyPlot.OxyColors.Gray;
                    Legend.LegendTextColor = OxyPlot.OxyColors.Gray;
                    break;
            }
            GuidePlotModel.InvalidatePlot(true);

        }

        private void SetTheme(BaseTheme baseTheme)
        {
            // Reads the current MaterialDesign theme, changes only its base theme and applies it.
            var paletteHelper = new PaletteHelper();
            var theme = paletteHelper.GetTheme();
            theme.SetBaseTheme(baseTheme);
            paletteHelper.SetTheme(theme);
        }

        public void ChangeManualGuideEnable()
        {
            var settings = SingletonSettings.GetInstance();
            // Mirrors the manual-guide setting onto the manual pulse buttons. While the setting is
            // on, the autoguide loop measures and plots but sends no pulses.
            if (settings.IsManualGuideEnabled)
            {
                ManualGuidePulseButtonEnabled.Value = true;
            }
            else
            {
                ManualGuidePulseButtonEnabled.Value = false;
            }
        }
        private void ClearCanvasItems()
        {
            // Keeps only the image in slot 0, which must exist and be an ImageItem or the index or
            // cast throws. The Count check skips the re-add if another thread has already put an
            // item back after the clear.
            ImageItem image = (ImageItem)_canvasItems[0];
            lock (_canvasItemsLock) _canvasItems.Clear();
            if (this._canvasItems.Count == 0)
            {
                _canvasItems.Add(image);
            }
        }

        /// <summary>
        /// Exposes the camera and, below, the dark frame to code outside this class.
        /// </summary>
        public ICamera GetCameraInstance()
        {
            return _camera;
        }

        public BitmapSource GetDarkImage()
        {
            return this._darkframeImage;
        }
    }
}
