using System.Threading.Tasks;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace EvmeVo.Dialog
{
    /// <summary>
    /// A question with OK and Cancel; the task's result is "OK" or "Cancel".
    /// </summary>
    public partial class MessageOKCancelBox : UserControl
    {
        public MessageOKCancelBox()
        {
            InitializeComponent();
        }

        public static Task<object> Show(string message, string title)
        {
            var box = new MessageOKCancelBox();
            box.TitleText.Text = title;
            box.MessageText.Text = message;
            return DialogHost.Show(box);
        }
    }
}
