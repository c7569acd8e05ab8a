// Plain stand-in for MaterialDesignThemes.Wpf, which the package registry here does not serve.
// Only the members the program calls, plus a Snackbar control to show the queued messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        PlayCircleOutline,
        PauseCircleOutline
    }

    public enum BaseTheme
    {
        Light,
        Dark
    }

    /// <summary>
    /// Messages for a Snackbar; they wait here until a Snackbar takes them. Enqueue and Clear may
    /// be called from any thread.
    /// </summary>
    public class SnackbarMessageQueue
    {
        private readonly Queue<object> _messages = new Queue<object>();

        internal event Action MessageQueued;

        public void Enqueue(object content)
        {
            lock (_messages) _messages.Enqueue(content);
            MessageQueued?.Invoke();
        }

        /// <summary>
        /// Drops the messages still waiting.
        /// </summary>
        public void Clear()
        {
            lock (_messages) _messages.Clear();
        }

        internal bool TryTake(out object content)
        {
            lock (_messages)
            {
                var any = _messages.Count > 0;
                content = any ? _messages.Dequeue() : null;
                return any;
            }
        }
    }

    /// <summary>
    /// Shows the messages of its queue one after another, each for a few seconds.
    /// </summary>
    public class Snackbar : Border
    {
        public static readonly DependencyProperty MessageQueueProperty = DependencyProperty.Register(
            nameof(MessageQueue), typeof(SnackbarMessageQueue), typeof(Snackbar),
            new PropertyMetadata(null, (d, e) => ((Snackbar)d).Attach((SnackbarMessageQueue)e.OldValue, (SnackbarMessageQueue)e.NewValue)));

        private readonly TextBlock _text = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        private readonly DispatcherTimer _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };

        public Snackbar()
        {
            Child = _text;
            Background = new SolidColorBrush(Color.FromRgb(50, 50, 50));
            Padding = new Thickness(16, 8, 16, 8);
            CornerRadius = new CornerRadius(4);
            Visibility = Visibility.Collapsed;
            _hideTimer.Tick += (s, e) =>
            {
                _hideTimer.Stop();
                ShowNext();
            };
        }

        public SnackbarMessageQueue MessageQueue
        {
            get => (SnackbarMessageQueue)GetValue(MessageQueueProperty);
            set => SetValue(MessageQueueProperty, value);
        }

        private void Attach(SnackbarMessageQueue oldQueue, SnackbarMessageQueue newQueue)
        {
            if (oldQueue != null) oldQueue.MessageQueued -= OnMessageQueued;
            if (newQueue == null) return;
            newQueue.MessageQueued += OnMessageQueued;
            // Messages enqueued before this Snackbar listened are waiting already.
            OnMessageQueued();
        }

        private void OnMessageQueued() => Dispatcher.BeginInvoke(new Action(ShowNext));

        /// <summary>
        /// Once the shown message has had its time, shows the next one, or hides when none waits.
        /// </summary>
        private void ShowNext()
        {
            if (_hideTimer.IsEnabled) return;
            object content = null;
            var shown = MessageQueue?.TryTake(out content) == true;
            _text.Text = content?.ToString();
            Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            if (shown) _hideTimer.Start();
        }
    }

    /// <summary>
    /// Shows dialog content in a small window owned by the active window, which takes no input
    /// until the dialog closes.
    /// </summary>
    public static class DialogHost
    {
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand(nameof(CloseDialogCommand), typeof(DialogHost));

        public static Task<object> Show(object content)
        {
            var result = new TaskCompletionSource<object>();
            var windows = Application.Current.Windows.OfType<Window>();
            var owner = windows.FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
            var window = new Window
            {
                Content = content,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = owner
            };
            window.SetResourceReference(Control.BackgroundProperty, "BackgroundBrush");
            window.SetResourceReference(Control.ForegroundProperty, "ForegroundBrush");
            object parameter = null;
            window.CommandBindings.Add(new CommandBinding(CloseDialogCommand, (s, e) =>
            {
                parameter = e.Parameter;
                window.Close();
            }));
            // The owner takes input again before the caller goes on, which may open the next dialog.
            window.Closed += (s, e) =>
            {
                owner.IsEnabled = true;
                result.TrySetResult(parameter);
            };
            owner.IsEnabled = false;
            window.Show();
            // The buttons ask again whether CloseDialogCommand can run, now that the window handles it.
            CommandManager.InvalidateRequerySuggested();
            return result.Task;
        }
    }

    public class Theme
    {
        public BaseTheme BaseTheme { get; private set; }

        public Theme(BaseTheme baseTheme) => BaseTheme = baseTheme;

        public void SetBaseTheme(BaseTheme baseTheme) => BaseTheme = baseTheme;
    }

    /// <summary>
    /// Switches the application's "BackgroundBrush" and "ForegroundBrush" resources.
    /// </summary>
    public class PaletteHelper
    {
        public Theme GetTheme()
        {
            var background = Application.Current.Resources["BackgroundBrush"] as SolidColorBrush;
            var isLight = background != null && background.Color.R > 127;
            return new Theme(isLight ? BaseTheme.Light : BaseTheme.Dark);
        }

        public void SetTheme(Theme theme)
        {
            var isLight = theme.BaseTheme == BaseTheme.Light;
            var resources = Application.Current.Resources;
            resources["BackgroundBrush"] = new SolidColorBrush(isLight ? Color.FromRgb(250, 250, 250) : Color.FromRgb(48, 48, 48));
            resources["ForegroundBrush"] = new SolidColorBrush(isLight ? Color.FromRgb(33, 33, 33) : Color.FromRgb(238, 238, 238));
        }
    }
}
