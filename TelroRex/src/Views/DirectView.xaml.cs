/*
 * WPF user control whose constructor only builds the layout its XAML declares.
 */
using System.Windows.Controls;

namespace TelroRex.Views
{
    public partial class DirectView : UserControl
    {
        public DirectView()
        {
            InitializeComponent();
        }
    }
}
