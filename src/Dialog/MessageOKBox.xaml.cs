using System.Threading.Tasks;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace EvmeVo.Dialog
{
    /// <summary>
    /// A message with OK only; the task's result is "OK".
    /// </summary>
    public partial class MessageOKBox : UserControl
    {
        public MessageOKBox()
        {
            InitializeComponent();
        }

        public static Task<object> Show(string message, string title)
        {
            var box = new MessageOKBox();
            box.TitleText.Text = title;
            box.MessageText.Text = message;
            return DialogHost.Show(box);
        }
    }
}
