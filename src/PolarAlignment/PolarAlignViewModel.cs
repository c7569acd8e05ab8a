/*
 * Runs a polar-alignment screen. It keeps the observer's latitude and longitude, entered as
 * degree, minute and second text and saved to settings. A background task plate-solves two
 * thresholded camera frames, one before and one after a confirmation dialog, and looks for the
 * pixel where the two solvers' linear pixel maps agree. It reports that point's offset as altitude
 * and azimuth error, then keeps re-solving new frames to update the error. StartPolarAlign starts
 * the run and StopPolarAlign cancels it through a shared CancellationTokenSource. Results are
 * drawn into Items, which InitializeCanvas resets and the ChangeScaleTo methods rewrite under
 * _canvasItemsLock.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Device.Location;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using EvmeVo.CanvasItem;
using EvmeVo.DataType;
using EvmeVo.Dialog;
using EvmeVo.Camera;
using EvmeVo.Extension;
using EvmeVo.Properties;
using EvmeVo.Settings;
using EvmeVo.Util;
using MathNet.Spatial.Euclidean;

namespace EvmeVo.PolarAlignment
{
    public partial class PolarAlignViewModel
    {
        /// <summary>
        /// Bound canvas contents in a fixed order: slots 0 and 1 are the axis lines, 2 and 3 the
        /// scale labels, and 4 the red dot, which the ChangeScaleTo methods write or append.
        /// </summary>
        public ObservableCollection<Item> Items
        {
            get => _items;
            set => _items = value;
        }
        /// <summary>
        /// Cleared by ChangedLatitude when the saved latitude is south of the equator and set again
        /// for zero or north.
        /// </summary>
        public Ref<bool> StartButtonEnabled { get; } = new Ref<bool>(true);
        /// <summary>
        /// Holds the stop label while a run is active and the start label after InitializeCanvas.
        /// </summary>
        public Ref<string> StartButtonStr { get; } = new Ref<string>("");
        /// <summary>
        /// Starts false and is set by Watcher_PositionChanged once a fix has been stored, so
        /// CurrentLocation has a position to copy.
        /// </summary>
        public Ref<bool> CurrentLocationButtonEnabled { get; } = new Ref<bool>(false);
        /// <summary>
        /// When true, RequireThresholdImage averages two consecutive frames before thresholding.
        /// </summary>
        public Ref<bool> StackEnabled { get; } = new Ref<bool>(false);
        public Ref<string> PixelSizeStr { get; } = new Ref<string>("3.75");
        public Ref<string> LatitudeDegreeStr { get; } = new Ref<string>("");
        public Ref<string> LatitudeMinuteStr { get; } = new Ref<string>("");
        public Ref<string> LatitudeSecondStr { get; } = new Ref<string>("");
        public Ref<string> LatitudeLabelStr { get; } = new Ref<string>("");
        public Ref<string> LongitudeDegreeStr { get; } = new Ref<string>("");
        public Ref<string> LongitudeMinuteStr { get; } = new Ref<string>("");
        public Ref<string> LongitudeSecondStr { get; } = new Ref<string>("");
        public Ref<string> LongitudeLabelStr { get; } = new Ref<string>("");

        /// <summary>
        /// Written by PolarAlign after the first calculation and again on every pass of its
        /// tracking loop.
        /// </summary>
        public Ref<string> DiffAltitudeStr { get; } = new Ref<string>("");
        public Ref<string> DiffAzimuthStr { get; } = new Ref<string>("");
        public Ref<string> DiffStatusStr { get; } = new Ref<string>("");

        /// <summary>
        /// Guarded by _canvasItemsLock, which is registered with WPF in the constructor so the
        /// binding can read the list while the background task edits it.
        /// </summary>
        private ObservableCollection<Item> _items = new ObservableCollection<Item>();
        public SnackbarMessageQueue InfoMessageQueue = new SnackbarMessageQueue();
        /// <summary>
        /// Placeholders that PolarAlign replaces at the start of each run with solvers built from
        /// the focal length and camera pixel size; BlockDistance reads the fits of both.
        /// </summary>
        private PlateSolve _plateSolverOne = new PlateSolve(0, 0);
        private PlateSolve _plateSolverTwo = new PlateSolve(0, 0);
        private readonly object _canvasItemsLock = new object();
        private ResourceDictionary _stringDictionary = new ResourceDictionary();
        private ICamera _camera;
        private BitmapSource _darkframeImage;
        private double _pixelsPerDip;
        private double _currentLatitude;
        private double _currentLongitude;
        /// <summary>
        /// Replaced by PolarAlign for each run, so StopPolarAlign cancels only the current run.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// _isPlateSolving keeps a capture step retrying until a solve succeeds; _isPolarAssisting
        /// keeps the tracking loop going until InitializeCanvas clears it.
        /// </summary>
        private bool _isPlateSolving = false;
        private bool _isPolarAssisting = false;
        private GeoCoordinateWatcher _watcher = new GeoCoordinateWatcher();
        private PolarCoordinate _northPolar;

        public PolarAlignViewModel()
        {
            // Only Japanese has its own string file; every other culture falls back to English.
            var language = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            if (language != "ja")
            {
                language = "en";
            }

            _stringDictionary.Source = new Uri("Resources/StringResource." + language + ".xaml", UriKind.Relative);
            // The view enumerates _items under the same lock the background task takes, so every
            // edit from that task must hold _canvasItemsLock.
            BindingOperations.EnableCollectionSynchronization(_items, _canvasItemsLock);

            // The handler stores a fix and stops the watcher, so a new fix needs another start
            // from WindowLoaded.
            _watcher.PositionChanged += Watcher_PositionChanged;

            // One second of time is 15 arcseconds, 1/240 degree or about 7.27e-5 rad; 90° is π/2.
            _northPolar = new PolarCoordinate(HMS2Rad(0, 0, 1), DegreeMS2Rad(90, 0, 0));
            // Needs _stringDictionary loaded first, because it sets the start label from it.
            InitializeCanvas();
        }

        /// <summary>
        /// Fills the text boxes from the saved settings and clears any error text. It does not
        /// rerun the ChangedLatitude checks, so StartButtonEnabled keeps its current value.
        /// </summary>
        public void InitLocation()
        {
            SetLatitudeDegree(Properties.Settings.Default.Latitude);
            SetLongitudeDegree(Properties.Settings.Default.Longitude);
            LatitudeLabelStr.Value = "";
            LongitudeLabelStr.Value = "";
        }

        /// <summary>
        /// Reads the fix from _watcher.Position rather than from e, then stops the watcher. The
        /// values are shown only when CurrentLocation is invoked.
        /// </summary>
        void Watcher_PositionChanged(object sender, GeoPositionChangedEventArgs<GeoCoordinate> e)
        {
            _currentLatitude = _watcher.Position.Location.Latitude;
            _currentLongitude = _watcher.Position.Location.Longitude;
            _watcher.Stop();
            CurrentLocationButtonEnabled.Value = true;
        }

        /// <summary>
        /// Checks the three boxes in a fixed order: parse, degree range, minutes, seconds, then the
        /// combined value. It stops at the first failure, showing its message and saving nothing.
        /// For example 35, 30, 0 saves 35.5, and -35, 30, 0 saves -35.5 and disables the start
        /// button. A degree of 90 with 0 minutes and 30 seconds passes the degree check but fails
        /// the combined check.
        /// </summary>
        [RelayCommand]
        private void ChangedLatitude()
        {
            var label = "";

            // Any box that is not a whole number leaves the saved latitude unchanged.
            if (!int.TryParse(LatitudeDegreeStr.Value, out var degree)
            || !int.TryParse(LatitudeMinuteStr.Value, out var minute)
            || !int.TryParse(LatitudeSecondStr.Value, out var second))
            {
                label = (string)_stringDictionary["Alert_Error_FocalLength"];
                LatitudeLabelStr.Value = label;
                return;
            }

            if (degree > 90 || degree < -90)
            {
                label = (string)_stringDictionary["Alert_Error_Input_Latitude"];
                LatitudeLabelStr.Value = label;
                return;
            }

            if (minute > 60 || minute < 0)
            {
                label = (string)_stringDictionary["Alert_Error_Input_Minute"];
                LatitudeLabelStr.Value = label;
                return;
            }

            if (second > 60 || second < 0)
            {
                label = (string)_stringDictionary["Alert_Error_Input_Second"];
                LatitudeLabelStr.Value = label;
                return;
            }

            // Minutes and seconds always add to the magnitude; the sign is applied afterwards from
            // the text.
            double latitude = Math.Abs(degree) + (minute / 60.0) + (second / 3600.0);
            if (latitude.CompareTo(90.0) > 0)
            {
                label = (string)_stringDictionary["Alert_Error_Input_Latitude"];
                LatitudeLabelStr.Value = label;
                return;
            }

            // The sign is read from the text, so "-0" gives a latitude between -1° and 0°.
            if (LatitudeDegreeStr.Value.Trim().StartsWith("-", StringComparison.Ordinal)) latitude = -latitude;
            // A southern latitude disables starting; zero or north enables it.
            if (latitude < 0)
            {
                StartButtonEnabled.Value = false;
            }
            else
            {
                StartButtonEnabled.Value = true;
            }

            // Persisted, so InitLocation restores this value on the next start and PolarAlign
            // reads it.
            Properties.Settings.Default.Latitude = latitude;
            Properties.Settings.Default.Save();
            LatitudeLabelStr.Value = label;
        }

        /// <summary>
        /// Runs the same checks as ChangedLatitude with a 180° limit, but the sign never changes
        /// the start button. For example -139, 45, 0 saves -139.75.
        /// </summary>
        [RelayCommand]
        private void ChangedLongitude()
        {
            var label = "";

            if (!int.TryParse(LongitudeDegreeStr.Value, out var degree)
            || !int.TryParse(LongitudeMinuteStr.Value, out var minute)
            || !int.TryParse(LongitudeSecondStr.Value, out var second))
            {
                label = (string)_stringDictionary["Alert_Error_FocalLength"];
                LongitudeLabelStr.Value = label;
                return;
            }

            if (degree > 180 || degree < -180)
            {
                label = (string)_stringDictionary["Alert_Error_Input_Longitude"];
                LongitudeLabelStr.Value = label;
                return;
            }

            if (minute > 60 || minute < 0)
            {
                label = (string)_stringDictionary["Alert_Error_Input_Minute"];
                LongitudeLabelStr.Value = label;
                return;
            }
            if (second > 60 || second < 0)
            {
                label = (string)_stringDictionary["Alert_Error_Input_Second"];
                LongitudeLabelStr.Value = label;
                return;
            }
            double longitude = Math.Abs(degree) + (minute / 60.0) + second / 3600.0;

            if (longitude.CompareTo(180.0) > 0)
            {
                label = (string)_stringDictionary["Alert_Error_Input_Longitude"];
                LongitudeLabelStr.Value = label;
                return;
            }
            // As for latitude, the sign comes from the degree text, so "-0" gives a longitude
            // between -1° and 0°.
            if (LongitudeDegreeStr.Value.Trim().StartsWith("-", StringComparison.Ordinal)) longitude = -longitude;

            Properties.Settings.Default.Longitude = longitude;
            Properties.Settings.Default.Save();
            LongitudeLabelStr.Value = label;
        }

        /// <summary>
        /// Splits decimal degrees as SetLatitudeDegree does: 139.75 gives 139, 45 and 0. Floor
        /// truncates the parts, so 139.7499999 shows 139, 44 and 59.
        /// </summary>
        void SetLongitudeDegree(double longitude)
        {
            var longitudeDegree = (float)Math.Truncate(longitude);
            var longitudeMinute = (float)Math.Floor(Math.Abs(longitude - longitudeDegree) * 60.0);
            var longitudeSecond = (float)Math.Floor((Math.Abs(longitude - longitudeDegree) * 60.0 - longitudeMinute) * 60.0);
            LongitudeDegreeStr.Value = (longitude < 0 ? "-" : "") + Math.Abs(longitudeDegree).ToString();
            LongitudeMinuteStr.Value = longitudeMinute.ToString();
            LongitudeSecondStr.Value = longitudeSecond.ToString();
        }

        void SetLatitudeDegree(double latitude)
        {
            // Splits decimal degrees into whole parts, for example 35.5 gives 35, 30 and 0, -35.5
            // gives -35, 30 and 0 and -0.5 gives -0, 30 and 0: the sign stays on the degrees, as
            // ChangedLatitude reads them back.
            var latitudeDegree = (int)Math.Truncate(latitude);
            var latitudeMinute = (float)Math.Floor(Math.Abs(latitude - latitudeDegree) * 60.0);
            var latitudeSecond = (float)Math.Floor((Math.Abs(latitude - latitudeDegree) * 60.0 - latitudeMinute) * 60.0);
            LatitudeDegreeStr.Value = (latitude < 0 ? "-" : "") + Math.Abs(latitudeDegree).ToString();
            LatitudeMinuteStr.Value = latitudeMinute.ToString();
            LatitudeSecondStr.Value = latitudeSecond.ToString();
        }

        /// <summary>
        /// One command toggles the run. While a run is active it stops; otherwise it asks for
        /// confirmation and starts PolarAlign only on an OK result. PolarAlign returns as soon as
        /// its task is queued, so this command finishes long before the alignment does.
        /// </summary>
        [RelayCommand]
        private async Task StartPolarAlign()
        {
            if (_isPolarAssisting)
            {
                StopPolarAlign();
                return;
            }
            //開始前の通知
            var guideOutput = await MessageOKCancelBox.Show((string)_stringDictionary["Alert_StartPolarAlignment"], (string)_stringDictionary["Description_Confirm"]);
            // Any other dialog result leaves everything unchanged.
            if ((string)guideOutput == "OK")
            {
                PolarAlign();
            }
        }

        /// <summary>
        /// Cancels the current token, which is passed into RequireThresholdImage and the plate
        /// solver. It then resets the canvas at once, which also clears _isPolarAssisting so the
        /// tracking loop ends on its next check.
        /// </summary>
        public void StopPolarAlign()
        {
            _cancellationTokenSource.Cancel();
            lock (_canvasItemsLock) InitializeCanvas();
        }

        /// <summary>
        /// Sets the run flags and stop label on the calling thread, then starts the work on a
        /// thread-pool task. The work solves a first frame, waits for a dialog, and solves a second
        /// frame. From the two fits it computes the offset, then re-solves frames with the first
        /// solver until stopped. Because the work is an async lambda, a cancellation exception ends
        /// it as canceled, not faulted, so the OnlyOnFaulted continuation does not run for a stop.
        /// </summary>
        private void PolarAlign()
        {
            // A fresh source per run, so a cancel from an earlier stop cannot end this run.
            _cancellationTokenSource = new CancellationTokenSource();
            var token = _cancellationTokenSource.Token;
            _isPolarAssisting = true;
            SingletonSettings.GetInstance().IsPolarAssisting = true;
            StartButtonStr.Value = (string)_stringDictionary["Description_Stop"];

            // Used only for its Dispatcher, so the task can show dialogs on the thread that
            // created it.
            var dialog = new MessageOKBox();
            Task.Run(async () =>
            {
                //キャリブレーション
                var settings = SingletonSettings.GetInstance();
                // Rebuilt for each run; both read _camera, so SetCameraInstance must have been
                // called.
                _plateSolverOne = new PlateSolve(settings.FocalLength, _camera.PixelSizeX);
                _plateSolverTwo = new PlateSolve(settings.FocalLength, _camera.PixelSizeX);
                PolarCoordinate polar = new PolarCoordinate();
                List<Vector3D> northPolarDiffVectors = new List<Vector3D>(3);
                var latitude = Properties.Settings.Default.Latitude;
                var longitude = Properties.Settings.Default.Longitude;
                // Degrees to radians, for example 35.5° gives about 0.6196 rad.
                var latRad = (latitude * Math.PI / 180.0);
                var lonRad = (longitude * Math.PI / 180.0);
                _isPlateSolving = true;
                // Retries until a frame solves: a NaN result shows the failure message and
                // captures another frame. The loop leaves only on success or when an exception is
                // thrown, as on cancellation.
                while (_isPlateSolving)
                {
                    using (var mat = RequireThresholdImage(token).ToMat())
                    {
                        polar = _plateSolverOne.PolarPlateSolve(mat, token);
                        if (!polar.IsNaN())
                        {
                            _isPlateSolving = false;
                            break;
                        }
                        InfoMessageQueue.Clear();
                        InfoMessageQueue.Enqueue((string)_stringDictionary["Alert_FailedPlateSolve"]);
                    }
                }
                northPolarDiffVectors.Add(polar.toXYZ());

                // Invoke returns the Task from the async lambda and the await waits for it, so the
                // second capture starts only after the dialog is closed.
                await dialog.Dispatcher.Invoke(async () => { await MessageOKBox.Show((string)_stringDictionary["Alert_StartPolarCalculation"], (string)_stringDictionary["Description_Confirm"]); });
                _isPlateSolving = true;
                while (_isPlateSolving)
                {
                    using (var mat = RequireThresholdImage(token).ToMat())
                    {
                        polar = _plateSolverTwo.PolarPlateSolve(mat, token);
                        if (!polar.IsNaN())
                        {
                            _isPlateSolving = false;
                            break;
                        }
                        InfoMessageQueue.Clear();
                        InfoMessageQueue.Enqueue((string)_stringDictionary["Alert_FailedPlateSolve"]);
                    }
                }
                northPolarDiffVectors.Add(polar.toXYZ());
                var siderealTime = MatrixUtil.GetSiderealTime(MatrixUtil.GetMJDmsecNow(), longitude);
                // The second solve, precessed to now and turned into the local horizontal frame,
                // is the reference that the tracking loop measures later frames against.
                var transXYZ = northPolarDiffVectors[1];
                var finalXYZOne = transXYZ.TransformBy(MatrixUtil.PrecessionMatrixNow()).TransformBy(MatrixUtil.HorizontalMatrix(siderealTime, latRad));
                var convertNorthPolarOne = new PolarCoordinate(finalXYZOne);
                // Nelder–Mead needs no gradient. It searches pixel positions for the smallest
                // BlockDistance, starting at the image centre, for example (960, 540) for a 1920
                // by 1080 frame. The tolerance is 1e-6 with at most 1000 iterations.
                var objectiveFunction = ObjectiveFunction.Value(BlockDistance);
                var solver = new NelderMeadSimplex(1e-6, 1000);
                var initialGuess = Vector<double>.Build.DenseOfArray(new[] { _plateSolverOne.width / 2.0, _plateSolverOne.height / 2.0 });
                // If the search does not converge within the iteration limit, the library throws,
                // and the run ends through the OnlyOnFaulted continuation.
                var result = solver.FindMinimum(objectiveFunction, initialGuess);
                var point = new OpenCvSharp.Point2d(result.MinimizingPoint[0], result.MinimizingPoint[1]);
                // The agreeing pixel is turned into equatorial coordinates through the first
                // solver's projection.
                var polarDD = _plateSolverOne.ToEquatorialCoordinateFromImageProjection(point);
                var axisXYZ = polarDD.toXYZ();
                var transXYZFinal = axisXYZ.TransformBy(MatrixUtil.PrecessionMatrixNow());
                var convertNorthPolarFinal = new PolarCoordinate(transXYZFinal);
                siderealTime = MatrixUtil.GetSiderealTime(MatrixUtil.GetMJDmsecNow(), longitude);
                var finalXYZ = transXYZFinal.TransformBy(MatrixUtil.HorizontalMatrix(siderealTime, latRad));
                var polarXYZ = new PolarCoordinate(finalXYZ);
                // The pole at declination 90° in the same horizontal frame and at the same
                // sidereal time, so both directions are compared at one instant.
                var northXYZ = new PolarCoordinate(0, DegreeMS2Rad(90, 0, 0)).toXYZ().TransformBy(MatrixUtil.HorizontalMatrix(siderealTime, latRad));
                var convertNorthXYZPolarXYZ = new PolarCoordinate(northXYZ);
                //高度誤差
                var diffLatitude = polarXYZ.Declination - convertNorthXYZPolarXYZ.Declination;
                // Puts the right ascension around zero: values below π are kept and any of π or
                // more has 2π subtracted. For example 6.2 rad becomes about -0.083.
                var diffRAWork = polarXYZ.RightAscension;
                double diffRA;
                if (diffRAWork - Math.PI < 0.0)
                {
                    diffRA = polarXYZ.RightAscension;
                }
                else
                {
                    diffRA = polarXYZ.RightAscension - (2.0 * Math.PI);
                }
                var diff = new PolarCoordinate(diffRA, diffLatitude);
                DiffAltitudeStr.Value = diff.toAltitudeString();
                DiffAzimuthStr.Value = diff.toAzimuthString();
                // Offset size in radians, treated as a flat distance. 0.000872 rad is about 3
                // arcminutes, 0.00436 about 15 arcminutes and 0.0174533 one degree. Each band
                // picks a canvas scale wide enough for the dot; the two middle bands show the same
                // status text but use different scales.
                var distance = Math.Sqrt(Math.Pow(diffLatitude, 2) + Math.Pow(diffRA, 2));
                if (distance <= 0.000872)
                {
                    DiffStatusStr.Value = (string)_stringDictionary["Description_Diff_Status_Excellent"];
                    lock (_canvasItemsLock) ChangeScaleToFifteenMinute(diff);
                }
                else if (distance <= 0.00436)
                {
                    DiffStatusStr.Value = (string)_stringDictionary["Description_Diff_Status_Good"];
                    lock (_canvasItemsLock) ChangeScaleToFifteenMinute(diff);
                }
                else if (distance <= 0.0174533)
                {
                    DiffStatusStr.Value = (string)_stringDictionary["Description_Diff_Status_Good"];
                    lock (_canvasItemsLock) ChangeScaleToOneDegree(diff);
                }
                else
                {
                    DiffStatusStr.Value = (string)_stringDictionary["Description_Diff_Status_Poor"];
                    lock (_canvasItemsLock) ChangeScaleToTenDegree(diff);
                }

                await dialog.Dispatcher.Invoke(async () => { await MessageOKBox.Show((string)_stringDictionary["Alert_CompletedPolarCalculation"], (string)_stringDictionary["Description_Confirm"]); });

                // Each pass solves a fresh frame with the first solver and converts it to the
                // horizontal frame at the current sidereal time. Its change from the reference is
                // added to the first offset, so moving the mount moves the dot. The loop runs
                // until InitializeCanvas clears _isPolarAssisting or cancellation throws.
                while (_isPolarAssisting)
                {
                    using (var mat = RequireThresholdImage(token).ToMat())
                    {
                        polar = _plateSolverOne.PolarPlateSolve(mat, token);
                        // The frame is disposed before continue, and the readouts keep their
                        // previous values.
                        if (polar.IsNaN())
                        {
                            InfoMessageQueue.Clear();
                            InfoMessageQueue.Enqueue((string)_stringDictionary["Alert_FailedPlateSolve"]);
                            continue;
                        }
                    }
                    var plateXYZ = polar.toXYZ();
                    var transPlateXYZ = plateXYZ.TransformBy(MatrixUtil.PrecessionMatrixNow());
                    var convertSiderealTime = MatrixUtil.GetSiderealTime(MatrixUtil.GetMJDmsecNow(), longitude);
                    var siderealPlateXYZ = transPlateXYZ.TransformBy(MatrixUtil.HorizontalMatrix(convertSiderealTime, latRad));
                    var polarPlateXYZ = new PolarCoordinate(siderealPlateXYZ);
                    // Measured against the reference from the second solve, not against the
                    // previous frame.
                    var latitudeDiff = polarPlateXYZ.Declination - convertNorthPolarOne.Declination;
                    var raDiff = polarPlateXYZ.RightAscension - convertNorthPolarOne.RightAscension;
                    // Wraps the difference into -π to π: 6.2 - 0.1 = 6.1 becomes about -0.183.
                    if (raDiff > Math.PI)
                    {
                        raDiff = raDiff - (2.0 * Math.PI);
                    }
                    else if (raDiff < -Math.PI)
                    {
                        raDiff = raDiff + (2.0 * Math.PI);
                    }
                    var diffAlign = new PolarCoordinate(diff.RightAscension + raDiff, diff.Declination + latitudeDiff);
                    DiffAltitudeStr.Value = diffAlign.toAltitudeString();
                    DiffAzimuthStr.Value = diffAlign.toAzimuthString();
                    // Uses the same bands and scales as the first calculation.
                    var distanceAlign = Math.Sqrt(Math.Pow(diffAlign.Declination, 2) + Math.Pow(diffAlign.RightAscension, 2));
                    if (distanceAlign <= 0.000872)
                    {
                        DiffStatusStr.Value = (string)_stringDictionary["Description_Diff_Status_Excellent"];
                        lock (_canvasItemsLock) ChangeScaleToFifteenMinute(diffAlign);
                    }
                    else if (distanceAlign <= 0.00436)
                    {
                        DiffStatusStr.Value = (string)_stringDictionary["Description_Diff_Status_Good"];
                        lock (_canvasItemsLock) ChangeScaleToFifteenMinute(diffAlign);
                    }
                    else if (distanceAlign <= 0.0174533) //1度
                    {
                        DiffStatusStr.Value = (string)_stringDictionary["Description_Diff_Status_Good"];
                        lock (_canvasItemsLock) ChangeScaleToOneDegree(diffAlign);
                    }
                    else
                    {
                        DiffStatusStr.Value = (string)_stringDictionary["Description_Diff_Status_Poor"];
                        lock (_canvasItemsLock) ChangeScaleToTenDegree(diffAlign);
                    }
                }
            }, token).ContinueWith(task =>
            {
                // A run that fails, for example when plate solving throws, ends as Stop does and
                // says so.
                lock (_canvasItemsLock) InitializeCanvas();
                InfoMessageQueue.Enqueue((string)_stringDictionary["Alert_FailedPolarAlignment"]);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Objective for the minimizer. It evaluates each solver's affine map at the same pixel,
        /// with rows 0 and 1 as the x and y coefficients and row 2 as the offset. It returns the
        /// squared distance between the two results, which is zero where both maps agree. For
        /// example, maps giving (10, 20) and (13, 24) return 9 + 16 = 25.
        /// </summary>
        public double BlockDistance(Vector<double> pixel)
        {
            var x = pixel[0];
            var y = pixel[1];

            var convertMatrixX = _plateSolverOne.abc_X;
            var convertMatrixY = _plateSolverOne.abc_Y;
            var convertNorthMatrixX = _plateSolverTwo.abc_X;
            var convertNorthMatrixY = _plateSolverTwo.abc_Y;
            var transX = convertMatrixX[0, 0] * x + convertMatrixX[1, 0] * y + convertMatrixX[2, 0];
            var transY = convertMatrixY[0, 0] * x + convertMatrixY[1, 0] * y + convertMatrixY[2, 0];
            var northTransX = convertNorthMatrixX[0, 0] * x + convertNorthMatrixX[1, 0] * y + convertNorthMatrixX[2, 0];
            var northTransY = convertNorthMatrixY[0, 0] * x + convertNorthMatrixY[1, 0] * y + convertNorthMatrixY[2, 0];
            var diffX = transX - northTransX;
            var diffY = transY - northTransY;
            return Math.Pow(diffX, 2) + Math.Pow(diffY, 2);
        }

        /// <summary>
        /// Produces one frozen, binary frame for plate solving. It waits for the camera, optionally
        /// averages two frames, subtracts the dark frame, converts from the Bayer layout to grey,
        /// blurs, and thresholds. It blocks while polling, which is why only the background task
        /// calls it. Freezing lets the bitmap be used off the thread that created it.
        /// </summary>
        private BitmapSource RequireThresholdImage(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // A disconnected camera resets the canvas and throws a cancellation exception, which
            // ends the async run as canceled.
            if (!_camera.IsConnected)
            {
                lock (_canvasItemsLock) InitializeCanvas();
                throw new TaskCanceledException();
            }

            // Polls every 200 ms and checks for cancellation between sleeps.
            while (!_camera.IsCameraImageReady)
            {
                Thread.Sleep(200);
                token.ThrowIfCancellationRequested();
            }
            var src = _camera.GetBitmapSource();

            // For 8-bit frames, summing in 16 bits avoids clipping before the halving. For example
            // 200 and 180 sum to 380 and halve to 190, where an 8-bit sum would stop at 255.
            if (StackEnabled.Value)
            {
                while (!_camera.IsCameraImageReady)
                {
                    Thread.Sleep(200);
                    token.ThrowIfCancellationRequested();
                }
                var addSrc = _camera.GetBitmapSource();

                // Sized from the camera, so it must match the frame size for Add to work.
                Mat pixWork = Mat.Zeros(new OpenCvSharp.Size(_camera.CameraXSize, _camera.CameraYSize), MatType.CV_16UC1);
                using (var imgOut = new Mat())
                {
                    using (var pixOne = src.ToMat())
                    using (var pixTwo = addSrc.ToMat())
                    using (var pixAdd = new Mat())
                    using (var srcAdd = new Mat())
                    {
                        pixOne.ConvertTo(pixAdd, MatType.CV_16UC1);
                        Cv2.Add(pixWork, pixAdd, pixWork);
                        pixTwo.ConvertTo(srcAdd, MatType.CV_16UC1);

                        // それらを足し算する
                        Cv2.Add(pixWork, srcAdd, pixWork);
                        // 2で割る
                        pixWork.ConvertTo(pixWork, MatType.CV_16UC1, 0.5);
                        // The conversion to 8 bits saturates any value above 255.
                        pixWork.ConvertTo(imgOut, MatType.CV_8UC1);

                        // 結果出力
                        src = imgOut.ToBitmapSource();
                    }
                }
                pixWork?.Dispose();
            }

            using (Mat src2 = src.ToMat())
            using (var img = new Mat())
            using (var gaussianImg = new Mat())
            using (var binaryImg = new Mat())
            {
                // Mat subtraction saturates for unsigned pixels, so pixels darker than the dark
                // frame become 0 rather than wrapping; both images must share size and type.
                if(_darkframeImage != null)
                {
                    using (var darkFrameMat = _darkframeImage.ToMat())
                    using (Mat changeDarkFrameMat = src2 - darkFrameMat)
                    {
                        changeDarkFrameMat.CopyTo(src2);
                    }
                }

                // Demosaics the single-channel raw frame straight to grey.
                Cv2.CvtColor(src2, img, ColorConversionCodes.BayerRG2GRAY);

                // The 3 by 3 kernel with sigma 3 softens single bright pixels so they are less
                // likely to pass the threshold.
                Cv2.GaussianBlur(img, gaussianImg, new OpenCvSharp.Size(3, 3), 3);

                // The triangle method picks the threshold from the histogram, so the 0 passed here
                // is ignored. Pixels above the threshold become 255 and the rest become 0.
                Cv2.Threshold(gaussianImg, binaryImg, 0, 255, ThresholdTypes.Triangle);
                src = binaryImg.ToBitmapSource();

                src.Freeze();
            }
            return src;
        }

        /// <summary>
        /// Reads a fixed image from the user's Pictures folder and thresholds it like the live
        /// path, but without blur or dark-frame subtraction. The returned Mat is not disposed here,
        /// so the caller owns it.
        /// </summary>
        private Mat GetTestMatOne()
        {
            using (var newImage = new Mat(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "capture_18_46_15_086.jpg"), ImreadModes.Color))
            using (var grayImage = new Mat())
            using (var gaussianImage = new Mat())
            {
                var binaryImage = new Mat();
                Cv2.CvtColor(newImage, grayImage, ColorConversionCodes.RGB2GRAY, 0);
                Cv2.Threshold(grayImage, binaryImage, 0, 255, ThresholdTypes.Triangle);
                return binaryImage;
            }
        }

        /// <summary>
        /// Same as GetTestMatOne with a second fixed file.
        /// </summary>
        private Mat GetTestMatTwo()
        {
            using (var newImage = new Mat(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "capture_18_46_45_416.jpg"), ImreadModes.Color))
            using (var grayImage = new Mat())
            using (var gaussianImage = new Mat())
            {
                var binaryImage = new Mat();
                Cv2.CvtColor(newImage, grayImage, ColorConversionCodes.RGB2GRAY, 0);
                Cv2.Threshold(grayImage, binaryImage, 0, 255, ThresholdTypes.Triangle);
                return binaryImage;
            }
        }

        /// <summary>
        /// Copies the last fix into the boxes, then runs the same checks as typed input, so the
        /// values are saved and the start button is updated.
        /// </summary>
        [RelayCommand]
        private void CurrentLocation()
        {
            SetLatitudeDegree(_currentLatitude);
            SetLongitudeDegree(_currentLongitude);
            // Checked and saved as a typed entry is.
            ChangedLatitude();
            ChangedLongitude();
        }

        /// <summary>
        /// Resets to the idle state. It clears the run flags and status text and rebuilds a 300 by
        /// 300 canvas: a vertical and a horizontal line through the centre and two "10°" labels at
        /// the ends of the horizontal line. Clear followed by Add keeps slots 0 to 3 in the order
        /// the ChangeScaleTo methods overwrite. Callers other than the constructor hold
        /// _canvasItemsLock.
        /// </summary>
        private void InitializeCanvas()
        {
            _isPolarAssisting = false;
            SingletonSettings.GetInstance().IsPolarAssisting = false;
            StartButtonStr.Value = (string)_stringDictionary["Description_Start"];
            DiffStatusStr.Value = "";

            Items.Clear();
            // A 2-pixel line starting at 149 covers 149 to 151, centring it on 150.
            Items.Add(new RectangleItem()
            {
                Fill = Brushes.Gray,
                Height = 300,
                Width = 2.0,
                X = 149,
                Y = 0
            }); //縦線
            Items.Add(new RectangleItem()
            {
                Fill = Brushes.Gray,
                Height = 2,
                Width = 300.0,
                X = 0,
                Y = 149
            });//横線
            var text = "10°";
            var font = new Typeface("Helvetica");
            // Measured so each label can be centred on an end of the line: a width of 30 gives X =
            // -15 at the left end.
            var formattedText = new FormattedText(
                text,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                font,
                20,
                Brushes.LightGray,
                _pixelsPerDip);

            Items.Add(new TextBlockItem()
            {
                Foreground = Brushes.LightGray,
                FontSize = 20,
                FontWeight = FontWeights.Regular,
                FontStyle = FontStyles.Normal,
                Text = "10°",
                Width = formattedText.Width,
                Height = formattedText.Height,
                Y = 150,
                X = (0 - formattedText.Width / 2)
            });
            Items.Add(new TextBlockItem()
            {
                Foreground = Brushes.LightGray,
                FontSize = 20,
                FontWeight = FontWeights.Regular,
                FontStyle = FontStyles.Normal,
                Text = "10°",
                Width = formattedText.Width,
                Height = formattedText.Height,
                Y = 150,
                X = (300 - formattedText.Width / 2)
            });
        }

        /// <summary>
        /// Relabels the scale and places the 10-pixel red dot so that 15 arcminutes spans the 150
        /// pixels from centre to edge. The scale is 150 / 0.004363 ≈ 34377 px per radian. A zero
        /// offset puts the dot's corner at 145, centring it on 150. An RA offset of 0.001 rad gives
        /// x = 189.4, drawn at X = 110.6, so positive RA moves left and positive declination moves
        /// down. Needs slots 2 and 3, so InitializeCanvas must have run.
        /// </summary>
        public void ChangeScaleToFifteenMinute(PolarCoordinate diff)
        {
            var text = "15'";
            var font = new Typeface("Helvetica");
            var formattedText = new FormattedText(
                text,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                font,
                20,
                Brushes.LightGray,
                _pixelsPerDip);

            Items[2] = new TextBlockItem()
            {
                Foreground = Brushes.LightGray,
                FontSize = 20,
                FontWeight = FontWeights.Regular,
                FontStyle = FontStyles.Normal,
                Text = text,
                Width = formattedText.Width,
                Height = formattedText.Height,
                Y = 150,
                X = (0 - formattedText.Width / 2)
            };
            Items[3] = new TextBlockItem()
            {
                Foreground = Brushes.LightGray,
                FontSize = 20,
                FontWeight = FontWeights.Regular,
                FontStyle = FontStyles.Normal,
                Text = text,
                Width = formattedText.Width,
                Height = formattedText.Height,
                Y = 150,
                X = (300 - formattedText.Width / 2)
            };
            var scale = (300.0 / 2) / (15 / 60.0 * Math.PI / 180.0);
            var phi = 10f;
            var x = diff.RightAscension * scale + phi / 2.0 + 150;
            var y = (-diff.Declination) * scale + phi / 2.0 + 150;

            // Slot 4 exists after the first call; before that the canvas holds four items, so the
            // dot is appended.
            if (Items.Count >= 5)
            {
                Items[4] = new EllipseItem()
                {
                    Fill = Brushes.Red,
                    Height = phi,
                    Width = phi,
                    X = 300 - x,
                    Y = 300 - y
                };
            }
            else
            {
                Items.Add(new EllipseItem()
                {
                    Fill = Brushes.Red,
                    Height = phi,
                    Width = phi,
                    X = 300 - x,
                    Y = 300 - y
                });
            }
        }

        /// <summary>
        /// Same layout with 1° from centre to edge: 150 / 0.017453 ≈ 8594 px per radian, so an
        /// offset of 0.01 rad lands about 86 pixels from centre.
        /// </summary>
        public void ChangeScaleToOneDegree(PolarCoordinate diff)
        {
            var text = "1°";
            var font = new Typeface("Helvetica");
            var formattedText = new FormattedText(
                text,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                font,
                20,
                Brushes.LightGray,
                _pixelsPerDip);

            Items[2] = new TextBlockItem()
            {
                Foreground = Brushes.LightGray,
                FontSize = 20,
                FontWeight = FontWeights.Regular,
                FontStyle = FontStyles.Normal,
                Text = text,
                Width = formattedText.Width,
                Height = formattedText.Height,
                Y = 150,
                X = (0 - formattedText.Width / 2)
            };
            Items[3] = new TextBlockItem()
            {
                Foreground = Brushes.LightGray,
                FontSize = 20,
                FontWeight = FontWeights.Regular,
                FontStyle = FontStyles.Normal,
                Text = text,
                Width = formattedText.Width,
                Height = formattedText.Height,
                Y = 150,
                X = (300 - formattedText.Width / 2)
            };
            var scale = (300.0 / 2) / (1 * Math.PI / 180.0);
            var phi = 10f;
            var x = diff.RightAscension * scale + phi / 2.0 + 150;
            var y = (-diff.Declination) * scale + phi / 2.0 + 150;

            if (Items.Count >= 5)
            {
                Items[4] = new EllipseItem()
                {
                    Fill = Brushes.Red,
                    Height = phi,
                    Width = phi,
                    X = 300 - x,
                    Y = 300 - y
                };
            }
            else
            {
                Items.Add(new EllipseItem()
                {
                    Fill = Brushes.Red,
                    Height = phi,
                    Width = phi,
                    X = 300 - x,
                    Y = 300 - y
                });
            }
        }

        /// <summary>
        /// Same layout with 10° from centre to edge: about 859 px per radian. Offsets beyond 0.1745
        /// rad place the dot outside the 300-pixel square.
        /// </summary>
        public void ChangeScaleToTenDegree(PolarCoordinate diff)
        {
            var text = "10°";
            var font = new Typeface("Helvetica");
            var formattedText = new FormattedText(
                text,
                CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                font,
                20,
                Brushes.LightGray,
                _pixelsPerDip);

            Items[2] = new TextBlockItem()
            {
                Foreground = Brushes.LightGray,
                FontSize = 20,
                FontWeight = FontWeights.Regular,
                FontStyle = FontStyles.Normal,
                Text = text,
                Width = formattedText.Width,
                Height = formattedText.Height,
                Y = 150,
                X = (0 - formattedText.Width / 2)
            };
            Items[3] = new TextBlockItem()
            {
                Foreground = Brushes.LightGray,
                FontSize = 20,
                FontWeight = FontWeights.Regular,
                FontStyle = FontStyles.Normal,
                Text = text,
                Width = formattedText.Width,
                Height = formattedText.Height,
                Y = 150,
                X = (300 - formattedText.Width / 2)
            };
            var scale = (300.0 / 2) / (10 * Math.PI / 180.0);
            var phi = 10f;
            var x = diff.RightAscension * scale + phi / 2.0 + 150;
            var y = (-diff.Declination) * scale + phi / 2.0 + 150;

            if (Items.Count >= 5)
            {
                Items[4] = new EllipseItem()
                {
                    Fill = Brushes.Red,
                    Height = phi,
                    Width = phi,
                    X = 300 - x,
                    Y = 300 - y
                };
            }
            else
            {
                Items.Add(new EllipseItem()
                {
                    Fill = Brushes.Red,
                    Height = phi,
                    Width = phi,
                    X = 300 - x,
                    Y = 300 - y
                });
            }
        }

        /// <summary>
        /// Starts the watcher off the UI thread, because TryStart can block for up to its 2000 ms
        /// timeout. Stopping first lets a repeated start begin from the stopped state.
        /// </summary>
        [RelayCommand]
        private void WindowLoaded()
        {
            var task = new Task(() =>
            {
                _watcher.Stop();
                _watcher.TryStart(false, TimeSpan.FromMilliseconds(2000));
            });
            task.Start();
        }

        [RelayCommand]
        private void WindowClosed()
        {

        }

        /// <summary>
        /// Hours, minutes and seconds of time to radians at 15° per hour, 1/4° per minute and
        /// 1/240° per second; 6 h gives 90°, which is π/2.
        /// </summary>
        double HMS2Rad(double h, double m, double s)
        {
            return ((15.0 * h) + (1 / 4.0 * m) + (1 / 240.0 * s)) * Math.PI / 180.0;
        }

        /// <summary>
        /// Degrees, arcminutes and arcseconds to radians, with the sign of a nonzero deg applied to
        /// the whole value. For example -35, 30, 0 gives -35.5°, about -0.6196 rad.
        /// </summary>
        double DegreeMS2Rad(double deg, double m, double s)
        {
            if (deg > 0)
            {
                return ((deg) + (1 / 60.0 * m) + (1 / 3600.0 * s)) * Math.PI / 180.0;
            }
            else
            {
                return -((-deg) + (1 / 60.0 * m) + (1 / 3600.0 * s)) * Math.PI / 180.0;
            }

        }

        /// <summary>
        /// Must be called before a run: solver construction and every capture read _camera.
        /// </summary>
        public void SetCameraInstance(ICamera camera)
        {
            _camera = camera;
        }

        /// <summary>
        /// Null turns off subtraction; a frame given here must match the camera frames in size and
        /// type.
        /// </summary>
        public void SetDarkframe(BitmapSource image)
        {
            _darkframeImage = image;
        }

        /// <summary>
        /// Used when measuring label widths for centring; only labels built after this call use the
        /// new value.
        /// </summary>
        public void SetPixelsPerDip(double pixelsPerDip)
        {
            _pixelsPerDip = pixelsPerDip;
        }
    }
}
