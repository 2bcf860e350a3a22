/*
 * Keeps a date-grouped release list and the view model's calendar in step in both directions.
 * Scrolling the release viewer picks the group nearest the top of the viewport and pushes its day,
 * month and group into the view model. A selection change on the list scrolls the selected group
 * into view, unless the scroll path itself made that selection. Wheel input over the list drives
 * the outer viewer, and size changes report the width left beside a fixed sidebar.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TelroRex.ViewModels;

namespace TelroRex.Views
{
    public partial class DiscoverView : UserControl
    {
        /// <summary>
        /// True only while the scroll path writes the selection, so the SelectionChanged it raises
        /// does not scroll the list again.
        /// </summary>
        private bool _selectionFromScroll;

        public DiscoverView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Reports the child's desired size clamped to any finite constraint, so the control never
        /// asks for more than it is offered; an infinite dimension passes the child's size through.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            if (Content is UIElement child)
            {
                child.Measure(constraint);
                double w = double.IsInfinity(constraint.Width) ? child.DesiredSize.Width : Math.Min(child.DesiredSize.Width, constraint.Width);
                double h = double.IsInfinity(constraint.Height) ? child.DesiredSize.Height : Math.Min(child.DesiredSize.Height, constraint.Height);
                return new Size(w, h);
            }
            return base.MeasureOverride(constraint);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps one handler each, since Loaded fires again whenever the
            // control re-enters the visual tree.
            ReleaseGroupsList.SelectionChanged -= OnReleaseGroupSelectionChanged;
            ReleaseGroupsList.SelectionChanged += OnReleaseGroupSelectionChanged;
            ReleaseScrollViewer.ScrollChanged -= OnReleaseScrollChanged;
            ReleaseScrollViewer.ScrollChanged += OnReleaseScrollChanged;
        }

        private void ReleaseGroupsList_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Subtracting the delta and clamping to [0, ScrollableHeight]: offset 100 with a +120
            // notch goes to 0, not -20. Handling the event keeps the list from consuming the
            // wheel.
            if (e.Delta == 0) return;
            var sv = ReleaseScrollViewer;
            var newOffset = sv.VerticalOffset - e.Delta;
            newOffset = Math.Max(0, Math.Min(newOffset, sv.ScrollableHeight));
            sv.ScrollToVerticalOffset(newOffset);
            e.Handled = true;
        }

        private void OnReleaseScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Size-only or horizontal changes leave VerticalChange at 0 and do not touch the
            // selection.
            if (e.VerticalChange == 0) return;
            if (!(DataContext is DiscoverViewModel vm)) return;
            UpdateSelectedDateFromScroll(vm);
        }

        /// <summary>
        /// Takes the first group overlapping the band from the offset to half a viewport below it,
        /// else the last one starting at or above the offset. Example: offset 500, viewport 400,
        /// tops 0 (height 300), 300 (150), 450 (200): the first two end before 500, the third spans
        /// 450–650 and starts before 700, so it wins.
        /// </summary>
        private void UpdateSelectedDateFromScroll(DiscoverViewModel vm)
        {
            var groups = vm.ReleaseGroupsByDate;
            if (groups.Count == 0) return;

            var sv = ReleaseScrollViewer;
            var offset = sv.VerticalOffset;
            var viewportHeight = sv.ViewportHeight;

            ReleaseDayGroup? best = null;

            for (int i = 0; i < groups.Count; i++)
            {
                var container = ReleaseGroupsList.ItemContainerGenerator.ContainerFromItem(groups[i]) as FrameworkElement;
                // ContainerFromItem gives null for items with no generated container, and hidden
                // containers have no usable position.
                if (container == null || container.IsVisible != true) continue;

                // Measured against the scrolled list, not the viewer, so the top is in content
                // coordinates like the vertical offset it is compared with.
                var top = container.TransformToAncestor(ReleaseGroupsList).Transform(new Point(0, 0)).Y;

                if (top + container.ActualHeight >= offset && top <= offset + viewportHeight * 0.5)
                {
                    best = groups[i];
                    break;
                }
                if (top <= offset)
                    best = groups[i];
            }

            // No group qualified, so the current selection is left alone.
            if (best == null) return;

            var selectedDay = best.Date.Date;
            // Months are compared by their first day, so the calendar only moves when the chosen
            // day lies in another month.
            var monthFirst = new DateTime(vm.CalendarMonthYear.Year, vm.CalendarMonthYear.Month, 1);
            var dayMonthFirst = new DateTime(selectedDay.Year, selectedDay.Month, 1);
            if (dayMonthFirst != monthFirst)
                vm.CalendarMonthYear = dayMonthFirst;
            // The finally resets the flag even if a setter throws, so later selections still
            // scroll into view.
            _selectionFromScroll = true;
            try
            {
                vm.SelectedDate = selectedDay;
                vm.SelectedReleaseGroup = best;
            }
            finally
            {
                _selectionFromScroll = false;
            }
        }

        private void OnReleaseGroupSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_selectionFromScroll) return;
            // Loaded priority runs after pending data binding and render work, and the selection
            // is re-read then, so a cleared selection does nothing.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (ReleaseGroupsList.SelectedItem == null) return;
                var container = ReleaseGroupsList.ItemContainerGenerator.ContainerFromItem(ReleaseGroupsList.SelectedItem) as FrameworkElement;
                container?.BringIntoView();
            }));
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (DataContext is DiscoverViewModel vm)
            {
                // Subtracts a fixed 360-unit sidebar, or passes the full width when nothing would
                // be left: 1000 gives 640, 300 gives 300.
                double sidebarWidth = 360;
                double contentWidth = e.NewSize.Width - sidebarWidth;
                vm.ContentWidth = contentWidth > 0 ? contentWidth : e.NewSize.Width;
            }
        }
    }
}
