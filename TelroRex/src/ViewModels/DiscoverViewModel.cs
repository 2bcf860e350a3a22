/*
 * Drives a release calendar screen from a news feed of dated items. On activation it shows the
 * cached snapshot, refreshes when that cache is stale or has no release items, and re-runs the
 * refresh on a 24-hour timer. ApplyFilters turns the current snapshot into dated groups, a flat
 * card list and calendar dot markers, then starts thumbnail downloads for the cards. A 42-cell
 * month grid is rebuilt whenever the shown month, the selected date or the release dates change.
 * Activation and deactivation share one cancellation source, and loads, refreshes and thumbnail
 * downloads all take their token from it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using TelroRex.Services;
using TelroRex.Services.News;
using Microsoft.Extensions.Logging;

namespace TelroRex.ViewModels
{
    /// <summary>
    /// "Что вышло" — strict release-date calendar.
    /// Calendar tile grid: 7 columns x N date rows + month/year navigation.
    /// Shows only Release items (IsDlc == false), sorted by release date, grouped by day.
    /// History (kind==History) excluded. DLC (kind==Release, IsDlc==true) excluded.
    /// Date filter: default today .. today+24m.
    /// </summary>
    public sealed class DiscoverViewModel : ViewModelBase, IActivatableViewModel
    {
        /// <summary>
        /// The timer is stopped while a refresh runs and restarted afterwards, so refreshes are 24
        /// hours apart from the end of the previous one rather than from the start.
        /// </summary>
        private static readonly TimeSpan DailyRefreshInterval = TimeSpan.FromHours(24);

        private readonly NewsFeedService _newsFeed;
        private readonly NewsThumbnailCacheService _thumbCache;
        private readonly ILocalizationManager _localizationManager;
        private readonly ILogger<DiscoverViewModel> _logger;

        /// <summary>
        /// Replaced on each activation and cancelled on deactivation. Loads, refreshes and
        /// thumbnail downloads read its token at the moment they start.
        /// </summary>
        private CancellationTokenSource? _activationCts;
        private DispatcherTimer? _dailyRefreshTimer;

        private bool _isLoading;
        private string? _errorMessage;
        private DateTimeOffset? _lastUpdated;
        private double _contentWidth;
        private DateTime? _selectedDate;
        private ReleaseDayGroup? _selectedReleaseGroup;
        /// <summary>
        /// Starts as today, including the day part. Only its year and month are used to lay out the
        /// grid.
        /// </summary>
        private DateTime _calendarMonthYear = DateTime.Today;
        /// <summary>
        /// Local calendar dates (time of day removed) that have at least one shown release.
        /// BuildCalendarDays reads it to set the dot markers.
        /// </summary>
        private HashSet<DateTime> _datesWithReleases = new HashSet<DateTime>();

        /// <summary>
        /// The unfiltered items of the latest snapshot. ApplyFilters derives every displayed
        /// collection from it.
        /// </summary>
        private IReadOnlyList<NewsItem> _allItems = Array.Empty<NewsItem>();
        private IReadOnlyList<ProviderStatus> _providerStatuses = Array.Empty<ProviderStatus>();

        public DiscoverViewModel(
            NewsFeedService newsFeed,
            NewsThumbnailCacheService thumbCache,
            ILocalizationManager localizationManager,
            ILogger<DiscoverViewModel> logger)
        {
            _newsFeed = newsFeed ?? throw new ArgumentNullException(nameof(newsFeed));
            _thumbCache = thumbCache ?? throw new ArgumentNullException(nameof(thumbCache));
            _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            Items = new ObservableCollection<NewsCardVm>();
            // Each add or clear on Items re-raises the empty/has-items flags.
            Items.CollectionChanged += OnItemsChanged;

            CalendarDays = new ObservableCollection<CalendarDayCell>();
            ReleaseGroupsByDate = new ObservableCollection<ReleaseDayGroup>();
            CalendarMonthYearOptions = new ObservableCollection<string>();

            RefreshCommand = new AsyncRelayCommand(RefreshAsync);
            OpenItemCommand = new RelayCommand<NewsCardVm?>(OpenInBrowser);
            SelectDateCommand = new RelayCommand<DateTime?>(SelectDate);
            PrevMonthCommand = new RelayCommand(PrevMonth);
            NextMonthCommand = new RelayCommand(NextMonth);

            // Setting the date already builds the grid for today's month. The next two calls also
            // fill the month/year options before any data arrives.
            SelectedDate = DateTime.Today;
            BuildCalendarDays();
            BuildCalendarMonthYearOptions();

            _localizationManager.CultureChanged += OnCultureChanged;
        }

        public ObservableCollection<NewsCardVm> Items { get; }
        public ObservableCollection<CalendarDayCell> CalendarDays { get; }
        public ObservableCollection<ReleaseDayGroup> ReleaseGroupsByDate { get; }
        public ObservableCollection<string> CalendarMonthYearOptions { get; }

        public IAsyncRelayCommand RefreshCommand { get; }
        public ICommand OpenItemCommand { get; }
        public ICommand SelectDateCommand { get; }
        public ICommand PrevMonthCommand { get; }
        public ICommand NextMonthCommand { get; }

        public DateTime? SelectedDate
        {
            get => _selectedDate;
            set
            {
                // The grid is rebuilt only when Set reports a change, which moves the highlighted
                // cell.
                if (Set(ref _selectedDate, value))
                    BuildCalendarDays();
            }
        }

        public ReleaseDayGroup? SelectedReleaseGroup
        {
            get => _selectedReleaseGroup;
            set => Set(ref _selectedReleaseGroup, value);
        }

        public DateTime CalendarMonthYear
        {
            get => _calendarMonthYear;
            set
            {
                // Changing the month rebuilds the grid and refreshes the label. The options list
                // is also rebuilt, but it always starts from today's month, not from this value.
                if (Set(ref _calendarMonthYear, value))
                {
                    BuildCalendarDays();
                    BuildCalendarMonthYearOptions();
                    OnPropertyChanged(nameof(CalendarMonthYearLabel));
                }
            }
        }

        /// <summary>
        /// Example: March 2025 in an English culture gives "MARCH 2025".
        /// </summary>
        public string CalendarMonthYearLabel =>
            _calendarMonthYear.ToString("MMMM yyyy", CultureInfo.CurrentCulture).ToUpper(CultureInfo.CurrentCulture);

        public bool IsLoading
        {
            get => _isLoading;
            private set { if (Set(ref _isLoading, value)) RaiseUiState(); }
        }

        public string? ErrorMessage
        {
            get => _errorMessage;
            private set { if (Set(ref _errorMessage, value)) RaiseUiState(); }
        }

        public DateTimeOffset? LastUpdated
        {
            get => _lastUpdated;
            private set { if (Set(ref _lastUpdated, value)) OnPropertyChanged(nameof(LastUpdatedLabel)); }
        }

        /// <summary>
        /// Fills the localized template with the fetch time converted to local time. Returns an
        /// empty string until a snapshot has been loaded.
        /// </summary>
        public string LastUpdatedLabel =>
            LastUpdated is { } ts
                ? string.Format(CultureInfo.CurrentCulture, GetString("Discover.LastUpdated"), ts.LocalDateTime)
                : string.Empty;

        /// <summary>
        /// These three flags count the date groups rather than Items. IsEmpty treats an empty error
        /// string as an error, while ShowNoDataMessage treats it as no error.
        /// </summary>
        public bool HasItems => ReleaseGroupsByDate.Count > 0;

        public bool IsEmpty => !IsLoading && ErrorMessage is null && ReleaseGroupsByDate.Count == 0;

        public bool ShowNoDataMessage => !IsLoading && string.IsNullOrEmpty(ErrorMessage) && ReleaseGroupsByDate.Count == 0;

        public IReadOnlyList<ProviderStatus> ProviderStatuses
        {
            get => _providerStatuses;
            private set => Set(ref _providerStatuses, value);
        }

        public double ContentWidth
        {
            get => _contentWidth;
            set => Set(ref _contentWidth, value);
        }

        /// <summary>
        /// Returns at once. The cache load runs without being awaited, and any earlier activation's
        /// work is cancelled first so two loads do not overlap.
        /// </summary>
        public Task ActivateAsync()
        {
            _activationCts?.Cancel();
            _activationCts?.Dispose();
            _activationCts = new CancellationTokenSource();
            _ = LoadOnActivateAsync(_activationCts.Token);

            _dailyRefreshTimer?.Stop();
            // A new timer is created on each activation, bound to the application dispatcher so
            // that ticks run on the UI thread.
            _dailyRefreshTimer = new DispatcherTimer(DispatcherPriority.Background, Application.Current.Dispatcher)
            {
                Interval = DailyRefreshInterval
            };
            _dailyRefreshTimer.Tick += OnDailyRefreshTick;
            _dailyRefreshTimer.Start();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Cancelling the token also stops any in-flight refresh and thumbnail downloads that took
        /// it. The cached items stay in memory for the next activation.
        /// </summary>
        public void Deactivate()
        {
            if (_dailyRefreshTimer is not null)
            {
                _dailyRefreshTimer.Stop();
                _dailyRefreshTimer.Tick -= OnDailyRefreshTick;
                _dailyRefreshTimer = null;
            }
            _activationCts?.Cancel();
            _activationCts?.Dispose();
            _activationCts = null;
        }

        private void OnCultureChanged(object? sender, EventArgs e)
        {
            OnPropertyChanged(nameof(CalendarMonthYearLabel));
            OnPropertyChanged(nameof(LastUpdatedLabel));
            // With data loaded, ApplyFilters rebuilds the day headers in the new culture and also
            // rebuilds the grid and options. Without data, only the grid and options need
            // redrawing.
            if (_allItems.Count > 0)
                ApplyFilters();
            else
            {
                BuildCalendarDays();
                BuildCalendarMonthYearOptions();
            }
        }

        private void OnDailyRefreshTick(object? sender, EventArgs e)
        {
            // Stopping the ticking timer keeps a slow refresh from overlapping the next tick.
            DispatcherTimer? timer = sender as DispatcherTimer;
            timer?.Stop();
            _ = Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                await RefreshAsync();
                // The timer is restarted only if it is still the current one. A deactivation sets
                // the field to null, and a reactivation replaces it, so in either case it stays
                // stopped.
                if (_dailyRefreshTimer == timer)
                    _dailyRefreshTimer?.Start();
            });
        }

        public void OpenInBrowser(NewsCardVm? card)
        {
            // Only http and https links reach the shell. Cards without a URL or with any other
            // scheme are ignored.
            if (card?.Item.Url is null) return;
            Uri url = card.Item.Url;
            if (!string.Equals(url.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(url.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
                return;
            try
            {
                // UseShellExecute hands the URL to the system's default handler, which is normally
                // the browser.
                Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to open News URL");
            }
        }

        // ------------------------------------------------------------------ //
        // Activation / cache
        // ------------------------------------------------------------------ //

        private async Task LoadOnActivateAsync(CancellationToken ct)
        {
            try
            {
                ErrorMessage = null;
                // The cache is shown first so the screen fills before any network call.
                NewsFeedSnapshot? cached = await _newsFeed.LoadCacheAsync(ct);
                if (cached is not null)
                {
                    _allItems = cached.Items;
                    LastUpdated = cached.FetchedAt;
                    ApplyFilters();
                }

                // A cache that holds only non-release items is treated like an empty one, which
                // triggers a network refresh even when it is fresh.
                bool cacheHasNoReleases = _allItems.Count == 0
                    || !_allItems.Any(i => i.Kind == NewsItemKind.Release);
                bool stale = cached is null || _newsFeed.IsStale(cached);
                if (stale || cacheHasNoReleases)
                    await RefreshAsync();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "News activation failed");
            }
        }

        private async Task RefreshAsync()
        {
            // When the view is not active the refresh runs with no cancellation.
            CancellationToken ct = _activationCts?.Token ?? CancellationToken.None;
            try
            {
                IsLoading = true;
                ErrorMessage = null;

                // ProviderStatuses is set only here, never from the cache.
                NewsFeedSnapshot snapshot = await _newsFeed.RefreshAsync(ct);
                _allItems = snapshot.Items;
                LastUpdated = snapshot.FetchedAt;
                ProviderStatuses = snapshot.ProviderStatuses ?? Array.Empty<ProviderStatus>();
                ApplyFilters();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "News refresh failed");
                ErrorMessage = GetString("Discover.LoadFailed");
            }
            finally
            {
                // Clearing the loading flag here covers success, cancellation and failure alike,
                // so the empty and no-data flags are correct afterwards.
                IsLoading = false;
            }
        }

        // ------------------------------------------------------------------ //
        // Strict filter + group: Release-only, no DLC, next 24 months, by date
        // ------------------------------------------------------------------ //

        private void ApplyFilters()
        {
            // Clearing both collections first means a snapshot with no matching items leaves the
            // view empty rather than stale.
            Items.Clear();
            ReleaseGroupsByDate.Clear();

            DateTime today = DateTime.Today;
            // Example: on 10 May 2025 the range runs from 10 May 2025 to 10 May 2027, both days
            // included. Items before today are dropped.
            DateTime endRange = today.AddMonths(24);

            // Step 1: Release only, IsDlc == false, date within [today, +24m].
            List<NewsItem> filtered = _allItems
                .Where(i => i.Kind == NewsItemKind.Release && i.IsDlc != true)
                .Where(i =>
                {
                    DateTime d = EffectiveDateTime(i);
                    // Comparison is on local calendar dates, so an item dated later today still
                    // counts as today.
                    return d >= today && d <= endRange;
                })
                .OrderBy(EffectiveDate)
                .ToList();

            // Step 2: Build dates with releases (for calendar dot markers).
            _datesWithReleases = filtered
                .Select(i => EffectiveDateTime(i))
                .ToHashSet();

            // Step 3: Group by date ascending.
            List<IGrouping<DateTime, NewsItem>> grouped = filtered
                .GroupBy(i => EffectiveDateTime(i))
                .OrderBy(g => g.Key)
                .ToList();

            // Grouping keys are local dates, so equality with today selects the today suffix.
            DateTime todayLocal = DateTime.Today;
            CultureInfo culture = CultureInfo.CurrentCulture;

            foreach (IGrouping<DateTime, NewsItem> group in grouped)
            {
                DateTime date = group.Key;

                // Build header string: "DD MMMM TodaySuffix/DayOfWeek"
                string header = date.ToString("dd MMMM", culture);
                // Example header: a group for a Friday that is not today becomes "16 May FRIDAY"
                // in an English culture.
                if (date == todayLocal)
                    header += " " + GetString("Discover.TodaySuffix");
                else
                    header += " " + date.ToString("dddd", culture).ToUpper(culture);

                var releaseGroup = new ReleaseDayGroup(date, header);
                foreach (NewsItem item in group)
                    releaseGroup.Items.Add(new NewsCardVm(item));

                ReleaseGroupsByDate.Add(releaseGroup);
            }

            // Step 4: Rebuild flat Items for thumbnail loading. No sections — just cards in date order.
            foreach (ReleaseDayGroup g in ReleaseGroupsByDate)
            {
                // Cards are the same instances held in the groups, so a thumbnail path set on an
                // Items entry also shows inside its group.
                foreach (NewsCardVm card in g.Items)
                    Items.Add(card);
            }

            // Step 5: Rebuild calendar days.
            BuildCalendarDays();
            BuildCalendarMonthYearOptions();
            SyncSelectedGroup();

            // Thumbnails load in the background over a copy of the list, so a later ApplyFilters
            // that clears Items does not disturb the loop.
            _ = LoadThumbnailsForAsync(Items.ToList());
            RaiseUiState();
        }

        // ------------------------------------------------------------------ //
        // Calendar navigation
        // ------------------------------------------------------------------ //

        private void SelectDate(DateTime? date)
        {
            if (date is null) return;
            DateTime target = date.Value.Date;
            SelectedDate = target;
            // A date without releases leaves no group selected. SyncSelectedGroup instead falls
            // back to the first group.
            SelectedReleaseGroup = ReleaseGroupsByDate.FirstOrDefault(g => g.Date.Date == target);
        }

        private void SyncSelectedGroup()
        {
            DateTime? target = SelectedDate?.Date;
            SelectedReleaseGroup = target is { } t
                ? ReleaseGroupsByDate.FirstOrDefault(g => g.Date.Date == t)
                : null;

            // Keeps the detail pane filled after a reload even when the selected day has no
            // releases.
            if (SelectedReleaseGroup is null)
                SelectedReleaseGroup = ReleaseGroupsByDate.FirstOrDefault();
        }

        /// <summary>
        /// Month arithmetic clamps the day, so 31 March minus one month gives 28 or 29 February.
        /// Only the year and month are used afterwards.
        /// </summary>
        private void PrevMonth() => CalendarMonthYear = _calendarMonthYear.AddMonths(-1);

        private void NextMonth() => CalendarMonthYear = _calendarMonthYear.AddMonths(1);

        private void BuildCalendarMonthYearOptions()
        {
            CalendarMonthYearOptions.Clear();
            DateTime today = DateTime.Today;
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Always twelve labels, from today's month through eleven months ahead.
            for (int i = 0; i < 12; i++)
            {
                DateTime month = today.AddMonths(i);
                CalendarMonthYearOptions.Add(
                    month.ToString("MMMM yyyy", culture).ToUpper(culture));
            }
        }

        private void BuildCalendarDays()
        {
            CalendarDays.Clear();

            int year = _calendarMonthYear.Year;
            int month = _calendarMonthYear.Month;
            DateTime firstOfMonth = new DateTime(year, month, 1);
            DateTime lastOfMonth = firstOfMonth.AddMonths(1).AddDays(-1);

            // DayOfWeek: Sunday=0, Saturday=6. We need Monday as first column.
            // Monday=0 ... Sunday=6
            int firstDayOffset = ((int)firstOfMonth.DayOfWeek + 6) % 7;
            int daysInMonth = lastOfMonth.Day;

            // Six rows of seven cells. The worst case, 31 days starting on Sunday, needs 6 + 31 =
            // 37 cells, so every month fits. Cells outside the month carry a null day and date.
            int totalCells = 42;
            for (int idx = 0; idx < totalCells; idx++)
            {
                int? day = null;
                DateTime? date = null;

                if (idx >= firstDayOffset && idx < firstDayOffset + daysInMonth)
                {
                    day = idx - firstDayOffset + 1;
                    date = new DateTime(year, month, day.Value);
                }

                bool isSelected = date.HasValue && _selectedDate.HasValue &&
                    date.Value.Date == _selectedDate.Value.Date;

                bool hasReleases = date.HasValue && _datesWithReleases.Contains(date.Value.Date);

                CalendarDays.Add(new CalendarDayCell(day, date, isSelected, hasReleases));
            }
        }

        // ------------------------------------------------------------------ //
        // Thumbnails
        // ------------------------------------------------------------------ //

        private async Task LoadThumbnailsForAsync(IReadOnlyList<NewsCardVm> cards)
        {
            // The token is captured once, so a later activation does not cancel downloads started
            // under this one.
            CancellationToken ct = _activationCts?.Token ?? CancellationToken.None;

            // Cards sharing an image URI are grouped so each image is fetched once and its path is
            // assigned to all of them.
            var byUri = new Dictionary<Uri, List<NewsCardVm>>();
            foreach (var card in cards)
            {
                if (card?.Item is null) continue;
                if (!TryNormalizeThumbnailUri(card.Item, card.ThumbnailUrl, out Uri? uri)) continue;
                if (uri is null) continue;
                if (!byUri.TryGetValue(uri, out var list))
                {
                    list = new List<NewsCardVm>();
                    byUri[uri] = list;
                }
                list.Add(card);
            }
            if (byUri.Count == 0) return;

            // At most six downloads run at the same time. The semaphore is disposed only after all
            // tasks finish.
            using var gate = new SemaphoreSlim(6, 6);
            var tasks = new List<Task>(byUri.Count);
            foreach (var kv in byUri)
            {
                Uri uri = kv.Key;
                var targets = kv.Value;
                tasks.Add(Task.Run(async () =>
                {
                    await gate.WaitAsync(ct).ConfigureAwait(false);
                    try
                    {
                        try
                        {
                            string? path = await _thumbCache.GetOrDownloadAsync(uri, ct).ConfigureAwait(false);
                            if (path is null) return;

                            // Paths are assigned on the UI dispatcher because the cards are bound
                            // to the view.
                            await Application.Current.Dispatcher.InvokeAsync(() =>
                            {
                                foreach (var cc in targets) cc.ThumbnailPath = path;
                            });
                        }
                        catch (OperationCanceledException) { return; }
                        catch { return; }
                    }
                    finally
                    {
                        gate.Release();
                    }
                }, ct));
            }
            try { await Task.WhenAll(tasks).ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Returns true only with an absolute http or https URI in uri. A parsed non-web absolute
        /// URI is still written to uri but returns false.
        /// </summary>
        private static bool TryNormalizeThumbnailUri(NewsItem item, string raw, out Uri? uri)
        {
            uri = null;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            string s = raw.Trim();
            // Protocol-relative addresses such as "//host/a.jpg" get https.
            if (s.StartsWith("//", StringComparison.Ordinal)) s = "https:" + s;
            if (!s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // A bare host name starting with "images." or "cdn." is also given an https
                // prefix.
                if (s.StartsWith("images.", StringComparison.OrdinalIgnoreCase)
                    || s.StartsWith("cdn.", StringComparison.OrdinalIgnoreCase))
                {
                    s = "https://" + s;
                }
            }
            if (Uri.TryCreate(s, UriKind.Absolute, out Uri? abs))
            {
                uri = abs;
                return abs.Scheme is "http" or "https";
            }
            // Anything left that is not a root-relative path cannot be resolved.
            if (!s.StartsWith("/", StringComparison.Ordinal)) return false;
            // Items whose store key contains this text resolve relative paths against a fixed
            // image host, not against their article host.
            if ((item.StoreKey ?? "").ToLowerInvariant().Contains("stopgame"))
            {
                if (Uri.TryCreate(new Uri("https://images.stopgame.ru"), s, out Uri? sg))
                {
                    uri = sg;
                    return true;
                }
            }
            if (item.Url is not null
                && Uri.TryCreate(new Uri(item.Url.GetLeftPart(UriPartial.Authority)), s, out Uri? rel))
            {
                uri = rel;
                return true;
            }
            return false;
        }

        // ------------------------------------------------------------------ //
        // UI state
        // ------------------------------------------------------------------ //

        private void OnItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
            => RaiseUiState();

        private void RaiseUiState()
        {
            OnPropertyChanged(nameof(HasItems));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(ShowNoDataMessage));
        }

        // ------------------------------------------------------------------ //
        // Sorting helpers
        // ------------------------------------------------------------------ //

        internal static DateTimeOffset EffectiveDate(NewsItem i)
            => i.EventAt ?? i.ReleaseDateUtc ?? DateTimeOffset.MaxValue;

        /// <summary>
        /// The local calendar date of the effective instant. It is used for filtering, grouping
        /// keys and calendar markers.
        /// </summary>
        internal static DateTime EffectiveDateTime(NewsItem i)
            => EffectiveDate(i).LocalDateTime.Date;
    }
}
