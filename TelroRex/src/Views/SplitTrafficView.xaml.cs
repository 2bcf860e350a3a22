/*
 * WPF user control; its constructor only loads the layout defined in its XAML.
 */
using System.Windows.Controls;

namespace TelroRex.Views
{
    public partial class SplitTrafficView : UserControl
    {
        public SplitTrafficView()
        {
            InitializeComponent();
        }
    }
}
