/*
 * Drives the calendar view. PopulateTree adds one folder tree per opened file and picks a first
 * folder. Any change of folder, date or view mode starts UpdateCalendar without waiting for it.
 * UpdateCalendar fetches the folder's items grouped by day key, builds seven CalendarDay objects
 * starting on Monday, splits each day into all-day events and timed appointments, and then
 * publishes the chosen day and the week.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using TorveBex.Helpers;
using TorveBex.Models;
using TorveBex.Services;

namespace TorveBex.ViewModels
{
    /// <summary>
    /// The calendar folder trees and the items of the chosen folder on the chosen day or week.
    /// </summary>
    public partial class CalendarViewModel : ViewModelBase
    {
        private readonly IOSTDataService _dataService;

        /// <summary>
        /// Labels from "00:00" to "23:00" for the rows of the day grid.
        /// </summary>
        public static string[] Hours { get; } = Enumerable.Range(0, 24).Select(h => $"{h:00}:00").ToArray();

        public ObservableCollection<TreeNode> Nodes { get; } = new ObservableCollection<TreeNode>();

        [ObservableProperty]
        private TreeNode? _selectedNode;

        [ObservableProperty]
        private DateTime? _selectedDate = DateTime.Today;

        [ObservableProperty]
        private bool _isWeekView = true;

        [ObservableProperty]
        private CalendarDay _day = new CalendarDay();

        public ObservableCollection<CalendarDay> WeekDays { get; } = new ObservableCollection<CalendarDay>();

        public CalendarViewModel(IOSTDataService dataService)
        {
            _dataService = dataService;
        }

        public async Task PopulateTree(string path)
        {
            // Fetches the calendar folders first, then builds the tree from only those folders.
            var rootNode = await PSTHelper.PopulateTreeAsync(path, await _dataService.GetCalendarFoldersAsync(path));
            Nodes.Add(rootNode);
            // The first subfolder is selected only when nothing is selected, or when the selection
            // belongs to a file no longer in Nodes. Opening another file therefore keeps the
            // current selection.
            if ((SelectedNode == null || !Nodes.Any(n => n.File == SelectedNode.File)) && rootNode.Nodes.Count > 0)
            {
                SelectedNode = rootNode.Nodes[0];
            }
        }

        /// <summary>
        /// Each change starts a fresh update without waiting for any earlier one.
        /// </summary>
        partial void OnSelectedNodeChanged(TreeNode? value) => _ = UpdateCalendar();
        partial void OnSelectedDateChanged(DateTime? value) => _ = UpdateCalendar();
        partial void OnIsWeekViewChanged(bool value) => _ = UpdateCalendar();

        /// <summary>
        /// Loads the chosen folder's items for the chosen day and for the week (Monday first)
        /// that holds it.
        /// </summary>
        public async Task UpdateCalendar()
        {
            var date = (SelectedDate ?? DateTime.Today).Date;
            // Steps back to Monday. DayOfWeek counts Sunday as 0, so adding 6 modulo 7 gives the
            // days since Monday: Sunday (0) goes back 6 days, Wednesday (3) goes back 2.
            var monday = date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
            // With no folder, or a folder without an entry id, an empty map is used, so the week
            // still shows seven empty days.
            var itemsByDay = SelectedNode == null || string.IsNullOrEmpty(SelectedNode.EntryIdString)
                ? new Dictionary<string, List<MapiCalendar>>()
                : await PSTHelper.FetchCalendarItemsForDateAsync(SelectedNode.File, SelectedNode.EntryIdString);

            async Task<CalendarDay> BuildDay(DateTime day)
            {
                var calendarDay = new CalendarDay { Date = day };
                // The key is the day without a leading zero, then a two-digit month and year,
                // joined by hyphens. Only items grouped under a key built with this same format
                // are found.
                if (itemsByDay.TryGetValue(day.ToString("d-MM-yy"), out var items))
                {
                    var all = items.Select(c => new AppointmentInfo
                    {
                        Subject = c.Subject ?? "",
                        Location = c.Location ?? "",
                        Body = c.Body ?? "",
                        StartDate = c.StartDate,
                        EndDate = c.EndDate
                    }).ToList();
                    // IsAllDay decides the split: all-day items go to Events, and the rest pass
                    // through AdjustOverlappingAppointments before display.
                    calendarDay.Events = new ObservableCollection<AppointmentInfo>(all.Where(a => a.IsAllDay));
                    calendarDay.Appointments = await PSTHelper.AdjustOverlappingAppointments(new ObservableCollection<AppointmentInfo>(all.Where(a => !a.IsAllDay)));
                }
                return calendarDay;
            }

            var week = new List<CalendarDay>();
            for (int i = 0; i < 7; i++)
            {
                // Days are built one at a time, each waiting for its overlap adjustment.
                week.Add(await BuildDay(monday.AddDays(i)));
            }
            // The lists are swapped in one step, so two updates that overlap never mix their days.
            Day = week[(date - monday).Days];
            // WeekDays is cleared and refilled in place because the view binds to this same
            // collection instance.
            WeekDays.Clear();
            week.ForEach(WeekDays.Add);
        }
    }
}
