/*
 * Code-behind for a XAML user control; it only loads the markup.
 */
using System.Windows.Controls;

namespace TelroRex.Controls;

public partial class ValreDorLoadingLogo : UserControl
{
    public ValreDorLoadingLogo() => InitializeComponent();
}
