/*
 * Code-behind for the polar alignment window. The constructor merges the Japanese string resources
 * when the current culture is Japanese and the English ones otherwise, and does this before
 * InitializeComponent. Closing stops alignment and hides the window instead of closing it. Load,
 * close and data-context changes hand off to the PolarAlignViewModel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EvmeVo.PolarAlignment
{
    public partial class PolarAlignWindow : Window
    {
        public PolarAlignWindow()
        {
            // 一番最初にリソースをマージ、読み替える
            var twoLetterLang = System.Globalization.
                CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
            // Only "ja" is kept; every other language, such as "de", falls back to "en", so only
            // two resource files are looked up.
            switch (twoLetterLang)
            {
                case "ja":
                    twoLetterLang = "ja";
                    break;
                default:
                    twoLetterLang = "en";
                    break;
            }
            var dic = new ResourceDictionary
            {
                Source = new Uri(
                    "Resources/StringResource." + twoLetterLang + ".xaml",
                    UriKind.Relative
                )
            };
            this.Resources.MergedDictionaries.Add(dic);
            InitializeComponent();
        }

        /// <summary>
        /// 極軸合わせを止めて、Windowを非表示にする
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The cast throws if DataContext is not a PolarAlignViewModel.
            var viewModel = (PolarAlignViewModel)DataContext;
            viewModel.StopPolarAlign();
            // Cancelling keeps this window object alive, so it can be shown again later.
            e.Cancel = true;
            this.Visibility = Visibility.Hidden;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) => ((PolarAlignViewModel)DataContext).WindowLoadedCommand.Execute(null);

        private void Window_Closed(object sender, EventArgs e) => ((PolarAlignViewModel)DataContext).WindowClosedCommand.Execute(null);

        // The message queue is a field of the view model, so it is handed to the Snackbar here.
        private void Window_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e) =>
            InfoSnackbar.MessageQueue = ((PolarAlignViewModel)e.NewValue).InfoMessageQueue;

        /// <summary>
        /// Enter or leaving a latitude or longitude box runs the command that its row holds in Tag.
        /// </summary>
        private void Location_Commit(object sender, RoutedEventArgs e)
        {
            // The same handler serves key and focus events: a key other than Enter is ignored,
            // while any non-key event, such as losing focus, runs the command.
            if (e is KeyEventArgs key && key.Key != Key.Enter) return;
            ((ICommand)((FrameworkElement)((FrameworkElement)sender).Parent).Tag).Execute(null);
        }
    }
}
