/*
 * Code-behind of the main window, which turns window and control events into commands of
 * MainViewModel, its DataContext. It also keeps a SettingViewModel for the settings dialog, reused
 * across openings, and one polar alignment window that is created on first use and shown again on
 * later clicks.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using EvmeVo.PolarAlignment;
using EvmeVo.Settings;

namespace EvmeVo
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel = new MainViewModel();
        private readonly SettingViewModel _settingViewModel = new SettingViewModel();
        private PolarAlignWindow _polarAlignWindow;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;
            // Settings changes to manual guiding reach the main view model through this delegate,
            // so the settings dialog needs no reference to MainViewModel.
            _settingViewModel.ManualGuideEnableAction = _viewModel.ChangeManualGuideEnable;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) => _viewModel.WindowLoadedCommand.Execute(this);

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e) => _viewModel.WindowSizeChangedCommand.Execute(e.NewSize);

        private void Window_Closing(object sender, CancelEventArgs e) => _viewModel.WindowClosingCommand.Execute(null);

        private void Preset_SelectionChanged(object sender, SelectionChangedEventArgs e) => _viewModel.ChangedPresetCommand.Execute(null);

        // The camera takes a new value only while the slider is enabled, that is while it is connected.
        private void Exposure_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UpdateSliderSource((Slider)sender)) _viewModel.ChangedExposureCommand.Execute(null);
        }

        private void Gain_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (UpdateSliderSource((Slider)sender)) _viewModel.ChangedGainCommand.Execute(null);
        }

        /// <summary>
        /// ValueChanged comes before the binding writes the view model, so the value is pushed first.
        /// </summary>
        private static bool UpdateSliderSource(Slider slider)
        {
            // With no binding on Value, the ?. skips the push and the command still runs while the
            // slider is enabled.
            slider.GetBindingExpression(RangeBase.ValueProperty)?.UpdateSource();
            return slider.IsEnabled;
        }

        /// <summary>
        /// Each direction button's Tag holds the command that starts its guide pulse; pressing
        /// starts it and releasing any of these buttons stops the pulse through one shared command.
        /// </summary>
        private void ManualGuide_Down(object sender, MouseButtonEventArgs e) => ((ICommand)((Button)sender).Tag).Execute(null);

        private void ManualGuide_Up(object sender, MouseButtonEventArgs e) => _viewModel.StopManualGuidePulseCommand.Execute(null);

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // Runs before every opening, because the same view model instance outlives each
            // dialog; ShowDialog blocks until the settings window closes.
            _settingViewModel.InitFocalLength();
            new SettingWindow(_settingViewModel) { Owner = this }.ShowDialog();
        }

        private void PolarAlign_Click(object sender, RoutedEventArgs e)
        {
            // The window and its view model are built only once, so later clicks reuse the same
            // PolarAlignViewModel.
            if (_polarAlignWindow == null)
            {
                _polarAlignWindow = new PolarAlignWindow { DataContext = new PolarAlignViewModel() };
            }
            var polarViewModel = (PolarAlignViewModel)_polarAlignWindow.DataContext;
            // The camera, dark frame, DPI scale and location are handed over again on every click,
            // not only at creation, so the polar view works with the main view model's current
            // objects.
            polarViewModel.SetCameraInstance(_viewModel.GetCameraInstance());
            polarViewModel.SetDarkframe(_viewModel.GetDarkImage());
            polarViewModel.SetPixelsPerDip(VisualTreeHelper.GetDpi(this).PixelsPerDip);
            polarViewModel.InitLocation();
            _polarAlignWindow.Show();
            _polarAlignWindow.Activate();
        }
    }

    /// <summary>
    /// Turns a style key of App.xaml, as the manual guide buttons' view model values hold, into the style.
    /// </summary>
    public class StyleKeyConverter : IValueConverter
    {
        /// <summary>
        /// A key with no resource, or a value that is not a string, gives null and so no style.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is string key ? Application.Current.TryFindResource(key) : null;

        /// <summary>
        /// The converter works one way only; a two-way binding would throw here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
