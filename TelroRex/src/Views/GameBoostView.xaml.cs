using System.Windows.Controls;

namespace TelroRex.Views
{
    public partial class GameBoostView : UserControl
    {
        /// <summary>
        /// Code-behind holds only the generated component setup.
        /// </summary>
        public GameBoostView()
        {
            InitializeComponent();
        }
    }
}
