using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace EvmeVo.Dialog
{
    /// <summary>
    /// A message with OK, or with OK and Cancel; the task's result is "OK" or "Cancel", null when
    /// the window is closed by its frame.
    /// </summary>
    public partial class MessageOKBox : UserControl
    {
        public MessageOKBox()
        {
            InitializeComponent();
        }

        public static Task<object> Show(string message, string title) => Show(message, title, false);

        internal static Task<object> Show(string message, string title, bool withCancel)
        {
            var box = new MessageOKBox();
            box.TitleText.Text = title;
            box.MessageText.Text = message;
            box.CancelButton.Visibility = withCancel ? Visibility.Visible : Visibility.Collapsed;
            return DialogHost.Show(box);
        }
    }

    /// <summary>
    /// A question with OK and Cancel.
    /// </summary>
    public static class MessageOKCancelBox
    {
        public static Task<object> Show(string message, string title) => MessageOKBox.Show(message, title, true);
    }
}
