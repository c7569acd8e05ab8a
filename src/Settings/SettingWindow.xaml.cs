/*
 * Code-behind of the settings dialog: each control change runs the matching command on the
 * SettingViewModel passed in by the main window, which keeps that instance between openings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EvmeVo.Settings
{
    public partial class SettingWindow : Window
    {
        private readonly SettingViewModel _viewModel;

        public SettingWindow(SettingViewModel viewModel)
        {
            InitializeComponent();
            DataContext = _viewModel = viewModel;
        }

        private void GuideThreshold_SelectionChanged(object sender, SelectionChangedEventArgs e) => _viewModel.ChangedGuideThresholdCommand.Execute(null);

        private void BacklashCorrection_SelectionChanged(object sender, SelectionChangedEventArgs e) => _viewModel.ChangedBacklashCorrectionCommand.Execute(null);

        private void RASensitivity_SelectionChanged(object sender, SelectionChangedEventArgs e) => _viewModel.ChangedRASensitivityCommand.Execute(null);

        private void DECSensitivity_SelectionChanged(object sender, SelectionChangedEventArgs e) => _viewModel.ChangedDECSensitivityCommand.Execute(null);

        /// <summary>
        /// Enter or leaving the focal length box commits the entry.
        /// </summary>
        private void FocalLength_Commit(object sender, RoutedEventArgs e)
        {
            // KeyDown arrives as KeyEventArgs and returns unless the key is Enter; a focus-loss
            // event is not KeyEventArgs, so it always commits. Pressing Tab, for example, returns
            // here and then commits through the focus loss that follows.
            if (e is KeyEventArgs key && key.Key != Key.Enter) return;
            _viewModel.ChangeFocalLengthCommand.Execute(null);
        }

        /// <summary>
        /// IsChecked is read after the change, so checking runs the Checked command and unchecking
        /// the Unchecked one.
        /// </summary>
        private void UseLastCalibration_Changed(object sender, RoutedEventArgs e) =>
            (IsChecked(sender) ? _viewModel.CheckedUseLastCalibrationEnabledCommand : _viewModel.UncheckedUseLastCalibrationEnabledCommand).Execute(null);

        private void LockGuidePosition_Changed(object sender, RoutedEventArgs e) =>
            (IsChecked(sender) ? _viewModel.CheckedLockGuidePositionEnabledCommand : _viewModel.UncheckedLockGuidePositionEnabledCommand).Execute(null);

        private void ManualGuide_Changed(object sender, RoutedEventArgs e) =>
            (IsChecked(sender) ? _viewModel.CheckedManualGuideEnabledCommand : _viewModel.UncheckedManualGuideEnabledCommand).Execute(null);

        /// <summary>
        /// An indeterminate (null) state counts as unchecked; a sender that is not a CheckBox
        /// throws on the cast.
        /// </summary>
        private static bool IsChecked(object checkBox) => ((CheckBox)checkBox).IsChecked == true;

        /// <summary>
        /// Closed fires before ShowDialog in the main window returns.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e) => _viewModel.WindowClosedCommand.Execute(null);
    }
}
