/*
 * Code-behind that only loads the control's markup when it is constructed.
 */
using System.Windows.Controls;

namespace TelroRex.Views
{
    public partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
