/*
 * Switches the home screen between a wide two-column layout and a compact stacked one, and moves
 * the proxy/tunnel mode switch thumb. It keeps at most one view model subscribed through
 * _subscribedViewModel, moving that subscription on load, unload and data-context changes so an
 * old view model stops calling into the view. Layout is recomputed from the window width on load,
 * on data-context change and on every size change. The thumb snaps into place on load or context
 * change but animates when the view model reports a mode change. Server row and section clicks
 * hand the clicked server or a parsed section to the view model.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TelroRex.Core.Domain.Entities;
using TelroRex.ViewModels;

namespace TelroRex.Views
{
    public partial class HomeView : UserControl
    {
        /// <summary>
        /// Wide layout uses a star primary row and a fixed server column; compact makes the primary
        /// row auto-sized and gives the remaining height to a server row below it, hiding the
        /// column.
        /// </summary>
        private static readonly GridLength HiddenColumnWidth = new GridLength(0);
        private static readonly GridLength HiddenRowHeight = new GridLength(0);
        private static readonly GridLength WidePrimaryRowHeight = new GridLength(1, GridUnitType.Star);
        private static readonly GridLength CompactPrimaryRowHeight = GridLength.Auto;
        private static readonly GridLength VisibleCompactRowHeight = new GridLength(1, GridUnitType.Star);

        private static readonly GridLength WideServerColumnWidth = new GridLength(320);

        /// <summary>
        /// Window widths above this use the wide layout; this width or less uses the compact one.
        /// </summary>
        private const double CompactLayoutBreakpoint = 744;

        /// <summary>
        /// Thumb offset for proxy mode, at the switch's left end.
        /// </summary>
        private const double ProxyThumbX = 0;

        /// <summary>
        /// Thumb offset for tunnel mode; it has to match the width of the switch's thumb in the
        /// markup (the track's inner width less the thumb's).
        /// </summary>
        private const double TunThumbX = 139;

        /// <summary>
        /// Kept so the handler is removed from the same instance that got it, even after
        /// DataContext has already changed.
        /// </summary>
        private HomeViewModel? _subscribedViewModel;

        public HomeView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            DataContextChanged += OnDataContextChanged;
            SizeChanged += OnSizeChanged;
        }

        private void ServerRowButton_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's DataContext must be the server item; clicks on anything else,
            // or without a HomeViewModel, are ignored.
            if (sender is FrameworkElement element && element.DataContext is VpnServerEntity server
                && DataContext is HomeViewModel viewModel)
            {
                viewModel.OnServerSelectedFromUi(server);
            }
        }

        private void ServerSectionButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || DataContext is not HomeViewModel viewModel)
                return;

            // Parsed case-insensitively by enum name or number; a missing or unknown value leaves
            // the section unchanged.
            if (Enum.TryParse<HomeViewModel.HomeServerSection>(button.CommandParameter?.ToString(), true, out var section))
                viewModel.SetServerSection(section);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Repeats the data-context steps because OnUnloaded drops the subscription, and the
            // control can be loaded again afterwards.
            SubscribeToViewModel(DataContext as HomeViewModel);
            ApplyResponsiveLayout();
            UpdateModeThumbPosition(false);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            SubscribeToViewModel(null);
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            SubscribeToViewModel(e.NewValue as HomeViewModel);
            ApplyResponsiveLayout();
            UpdateModeThumbPosition(false);
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyResponsiveLayout();
        }

        private void SubscribeToViewModel(HomeViewModel? viewModel)
        {
            // Handing over the same instance twice, as Loaded and DataContextChanged can, must not
            // attach the handler twice.
            if (ReferenceEquals(_subscribedViewModel, viewModel))
                return;

            if (_subscribedViewModel != null)
                _subscribedViewModel.PropertyChanged -= OnViewModelPropertyChanged;

            _subscribedViewModel = viewModel;

            if (_subscribedViewModel != null)
                _subscribedViewModel.PropertyChanged += OnViewModelPropertyChanged;
        }

        private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only the two mode flags move the thumb. Dispatcher.Invoke starts the animation on
            // the UI thread whatever thread raised the event.
            if (e.PropertyName is nameof(HomeViewModel.IsProxyMode) or nameof(HomeViewModel.IsVpnMode))
            {
                Dispatcher.Invoke(() => UpdateModeThumbPosition(true));
            }
        }

        private void UpdateModeThumbPosition(bool animated)
        {
            if (ModeThumbTransform == null)
                return;

            // Proxy offset only for a HomeViewModel in proxy mode; any other case, including no
            // view model, uses the tunnel offset.
            var targetX = DataContext is HomeViewModel viewModel && viewModel.IsProxyMode
                ? ProxyThumbX
                : TunThumbX;

            if (!animated)
            {
                // Clearing the animation first is needed, since an active or held animation value
                // would override the direct X assignment.
                ModeThumbTransform.BeginAnimation(TranslateTransform.XProperty, null);
                ModeThumbTransform.X = targetX;
                return;
            }

            // No From is set, so the thumb moves from wherever it is; a mode flip mid-animation
            // turns smoothly toward the new target.
            var animation = new DoubleAnimation
            {
                To = targetX,
                Duration = TimeSpan.FromMilliseconds(280),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };

            ModeThumbTransform.BeginAnimation(TranslateTransform.XProperty, animation);
        }

        private void ApplyResponsiveLayout()
        {
            // Does nothing until every named element it touches has been set.
            if (MainContentGrid == null
                || PrimaryContentRowDefinition == null
                || CompactServerRowDefinition == null
                || ServerColumnDefinition == null
                || ConnectionCard == null
                || ServersPanel == null
                || ConnectionCardScaleTransform == null)
            {
                return;
            }

            // The window's width drives the breakpoint, not the control's; with no host window it
            // falls back to ActualWidth.
            var viewportWidth = Window.GetWindow(this)?.ActualWidth ?? ActualWidth;

            if (viewportWidth > CompactLayoutBreakpoint)
            {
                // Wide: the card is a framed, rounded panel at full scale in column 0, the servers
                // sit in the 320-wide column 1 of the same row, and the compact row collapses to
                // zero.
                PrimaryContentRowDefinition.Height = WidePrimaryRowHeight;
                CompactServerRowDefinition.Height = HiddenRowHeight;
                ServerColumnDefinition.Width = WideServerColumnWidth;

                Grid.SetRow(ConnectionCard, 0);
                Grid.SetColumn(ConnectionCard, 0);
                ConnectionCard.Margin = new Thickness(0, 12, 20, 0);
                ConnectionCard.Padding = new Thickness(52, 20, 52, 28);
                ConnectionCard.MinHeight = 440;
                // Falls back to transparent if the resource cannot be found from this control.
                ConnectionCard.Background = TryFindResource("BackgroundDarkBrush") as Brush ?? Brushes.Transparent;
                ConnectionCard.BorderBrush = new SolidColorBrush(Color.FromRgb(21, 22, 26));
                ConnectionCard.BorderThickness = new Thickness(1);
                ConnectionCard.CornerRadius = new CornerRadius(28);
                ConnectionCardContent.Margin = new Thickness(0);
                ConnectionCardContent.VerticalAlignment = VerticalAlignment.Center;
                ConnectionCardContent.HorizontalAlignment = HorizontalAlignment.Center;
                ConnectionCardScaleTransform.ScaleX = 1;
                ConnectionCardScaleTransform.ScaleY = 1;

                Grid.SetRow(ServersPanel, 0);
                Grid.SetColumn(ServersPanel, 1);
                return;
            }

            // Below 540 the card shrinks linearly within 0.88–1: width 480 gives (480 - 48) / 500
            // = 0.864, raised to 0.88; 540 gives 0.984, and anything wider than 540 uses 1.
            var compactScale = viewportWidth <= 540
                ? Math.Clamp((viewportWidth - 48) / 500, 0.88, 1)
                : 1;

            // Compact: the unframed card sits at the top of the auto-height first row, and the
            // servers panel moves into the star-sized second row while the server column
            // collapses.
            PrimaryContentRowDefinition.Height = CompactPrimaryRowHeight;
            CompactServerRowDefinition.Height = VisibleCompactRowHeight;
            ServerColumnDefinition.Width = HiddenColumnWidth;

            Grid.SetRow(ConnectionCard, 0);
            Grid.SetColumn(ConnectionCard, 0);
            ConnectionCard.Margin = new Thickness(0, 8, 0, 0);
            ConnectionCard.Padding = new Thickness(0);
            ConnectionCard.MinHeight = 0;
            ConnectionCard.Background = Brushes.Transparent;
            ConnectionCard.BorderBrush = Brushes.Transparent;
            ConnectionCard.BorderThickness = new Thickness(0);
            ConnectionCard.CornerRadius = new CornerRadius(0);
            ConnectionCardContent.Margin = new Thickness(0);
            ConnectionCardContent.VerticalAlignment = VerticalAlignment.Top;
            ConnectionCardContent.HorizontalAlignment = HorizontalAlignment.Center;
            ConnectionCardScaleTransform.ScaleX = compactScale;
            ConnectionCardScaleTransform.ScaleY = compactScale;

            Grid.SetRow(ServersPanel, 1);
            Grid.SetColumn(ServersPanel, 0);
        }
    }
}
