/*
 * Declares two bool dependency properties, AlignRight and StretchWidth, both false by default, so
 * markup, styles or bindings can set them on each panel instance.
 */
using System.Windows;
using System.Windows.Controls;

namespace TelroRex.Views
{
    public partial class ConnectionStatsPanel : UserControl
    {
        public static readonly DependencyProperty AlignRightProperty =
            DependencyProperty.Register(
                "AlignRight",
                typeof(bool),
                typeof(ConnectionStatsPanel),
                new PropertyMetadata(false));

        public static readonly DependencyProperty StretchWidthProperty =
            DependencyProperty.Register(
                "StretchWidth",
                typeof(bool),
                typeof(ConnectionStatsPanel),
                new PropertyMetadata(false));

        public ConnectionStatsPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// These wrappers only forward to GetValue and SetValue, because XAML and bindings set the
        /// registered property directly and would skip any extra logic placed here.
        /// </summary>
        public bool AlignRight
        {
            get => (bool)GetValue(AlignRightProperty);
            set => SetValue(AlignRightProperty, value);
        }

        public bool StretchWidth
        {
            get => (bool)GetValue(StretchWidthProperty);
            set => SetValue(StretchWidthProperty, value);
        }
    }
}
