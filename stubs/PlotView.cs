// Stand-in for OxyPlot.Wpf, which the package registry here does not serve.
// A PlotView that renders its model with OxyPlot.SkiaSharp and shows the picture; no pan, zoom
// or tracker.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OxyPlot.SkiaSharp;
using SkiaSharp;

namespace OxyPlot.Wpf
{
    public class PlotView : ContentControl, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            nameof(Model), typeof(PlotModel), typeof(PlotView),
            new PropertyMetadata(null, (d, e) => ((PlotView)d).OnModelChanged((PlotModel)e.OldValue, (PlotModel)e.NewValue)));

        public static readonly DependencyProperty ControllerProperty = DependencyProperty.Register(
            nameof(Controller), typeof(IPlotController), typeof(PlotView));

        private readonly Image _image = new Image { Stretch = Stretch.None };

        // The model as a plain field too: InvalidatePlot comes from other threads, which may not
        // read a dependency property.
        private PlotModel _model;

        public PlotView()
        {
            Content = _image;
            SizeChanged += (s, e) => InvalidatePlot(false);
        }

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public IPlotController Controller
        {
            get => (IPlotController)GetValue(ControllerProperty);
            set => SetValue(ControllerProperty, value);
        }

        public PlotModel ActualModel => _model;

        Model IView.ActualModel => _model;

        public IController ActualController => Controller;

        public OxyRect ClientArea => new OxyRect(0, 0, ActualWidth, ActualHeight);

        private void OnModelChanged(PlotModel oldModel, PlotModel newModel)
        {
            ((IPlotModel)oldModel)?.AttachPlotView(null);
            ((IPlotModel)newModel)?.AttachPlotView(this);
            _model = newModel;
            InvalidatePlot(true);
        }

        /// <summary>
        /// Called from any thread. As OxyPlot's own views do, the data is read here, on the thread
        /// that changes it; the picture is drawn on the dispatcher at the control's size.
        /// </summary>
        public void InvalidatePlot(bool updateData = true)
        {
            var model = _model;
            if (model == null) return;
            lock (model.SyncRoot) ((IPlotModel)model).Update(updateData);
            Dispatcher.BeginInvoke(new Action(Render));
        }

        private void Render()
        {
            var model = _model;
            int width = (int)ActualWidth, height = (int)ActualHeight;
            if (model == null || width < 1 || height < 1) return;
            using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(bitmap))
            using (var context = new SkiaRenderContext { SkCanvas = canvas, RenderTarget = RenderTarget.Screen })
            {
                canvas.Clear(SKColors.Transparent);
                lock (model.SyncRoot) ((IPlotModel)model).Render(context, new OxyRect(0, 0, width, height));
            }
            _image.Source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null,
                bitmap.GetPixels(), bitmap.ByteCount, bitmap.RowBytes);
        }

        public void HideTracker() { }

        public void HideZoomRectangle() { }

        public void SetClipboardText(string text) { }

        public void SetCursorType(CursorType cursorType) { }

        public void ShowTracker(TrackerHitResult trackerHitResult) { }

        public void ShowZoomRectangle(OxyRect rectangle) { }
    }
}
