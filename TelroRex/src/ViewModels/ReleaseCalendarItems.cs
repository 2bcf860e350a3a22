using System.Collections.ObjectModel;
using System.Net.Http;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TelroRex.Services;
using TelroRex.Utilities;

namespace TelroRex.ViewModels;

// ---------------------------------------------------------------
// Calendar day cell – used for the inline calendar grid
// ---------------------------------------------------------------
public sealed record CalendarDayCell(
    int? DayNumber,      // null = blank padding cell
    DateTime? Date,      // null = blank padding cell
    bool IsSelected,
    bool HasReleases);

// ---------------------------------------------------------------
// Release day group – releases collapsed by day, used by the card list
// ---------------------------------------------------------------
public sealed class ReleaseDayGroup : ViewModelBase
{
    /// <summary>Calendar date of the group.</summary>
    public DateTime Date { get; }

    /// <summary>Formatted header text for the day.</summary>
    public string DayHeader { get; }

    /// <summary>
    /// Observable so cards added after construction update the bound list.
    /// </summary>
    public ObservableCollection<NewsCardVm> Items { get; } = [];

    public ReleaseDayGroup(DateTime date, string dayHeader)
    {
        Date = date;
        DayHeader = dayHeader;
    }
}
