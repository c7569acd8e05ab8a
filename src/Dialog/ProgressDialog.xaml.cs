using System.Windows.Controls;

namespace EvmeVo.Dialog
{
    /// <summary>
    /// Shows its DataContext's Value with an indeterminate progress bar and a cancel button.
    /// </summary>
    public partial class ProgressDialog : UserControl
    {
        public ProgressDialog()
        {
            InitializeComponent();
        }
    }
}
