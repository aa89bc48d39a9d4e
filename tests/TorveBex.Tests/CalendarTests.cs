/*
 * Loads a copy of the sample store into the calendar view model and checks how the day and week
 * views are laid out. It also calls the overlap helper directly and checks how calendar items are
 * grouped by the day they start. OpenAsync sets week mode and the date before UpdateCalendar runs,
 * so each layout test sees the calendar built for exactly that date and mode. Overlapping
 * appointments share their row through Width and XOffset, both given as fractions of the full
 * width.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using TorveBex.Helpers;
using TorveBex.Models;
using TorveBex.Services;
using TorveBex.ViewModels;
using Xunit;

namespace TorveBex.Tests
{
    public class CalendarTests
    {
        /// <summary>
        /// Each call works on its own fresh copy of the sample. Only the copied file's path is used
        /// here, and the out folder is discarded.
        /// </summary>
        private static async Task<CalendarViewModel> OpenAsync(DateTime date, bool week)
        {
            var calendar = new CalendarViewModel(new OSTDataService());
            await calendar.PopulateTree(TestSupport.CopySample(out _));
            calendar.IsWeekView = week;
            calendar.SelectedDate = date;
            await calendar.UpdateCalendar();
            return calendar;
        }

        /// <summary>
        /// Every appointment falls on the same day, and Width starts at zero. Any Width seen after
        /// AdjustOverlappingAppointments must therefore be one the helper set itself.
        /// </summary>
        private static AppointmentInfo At(int startHour, int startMinute, int endHour, int endMinute) => new AppointmentInfo
        {
            StartDate = new DateTime(2026, 12, 15, startHour, startMinute, 0),
            EndDate = new DateTime(2026, 12, 15, endHour, endMinute, 0),
            Width = 0
        };

        [AvaloniaFact]
        public async Task ADayPutsOverlappingAppointmentsSideBySide()
        {
            var calendar = await OpenAsync(new DateTime(2026, 12, 15), week: false);

            Assert.Equal("Calendar", calendar.SelectedNode!.Name);
            var day = calendar.Day.Appointments;
            Assert.Equal(new[] { "Sprint planning", "Design review", "Vendor call", "Budget sync", "1:1 with Priya" }, day.Select(a => a.Subject));
            // The first three appointments all overlap one another, so each takes a third of the
            // row. The last two overlap only each other, so they split it in halves with offsets 0
            // and 0.5.
            Assert.Equal(new[] { 1 / 3.0, 1 / 3.0, 1 / 3.0, 0.5, 0.5 }, day.Select(a => a.Width));
            Assert.Equal(new[] { 0, 1 / 3.0, 2 / 3.0, 0, 0.5 }, day.Select(a => a.XOffset));
            Assert.Empty(calendar.Day.Events);
        }

        [AvaloniaFact]
        public async Task AWeekShowsEachDaysEventsAndAppointments()
        {
            var calendar = await OpenAsync(new DateTime(2026, 12, 17), week: true);

            // Selecting Thursday the 17th in week view yields the seven days from Monday the 14th
            // to Sunday the 20th.
            Assert.Equal(Enumerable.Range(14, 7), calendar.WeekDays.Select(d => d.Date.Day));
            // Index 1 is the 15th, holding the five appointments of the day view. Index 3 is the
            // 17th, whose only item is counted under Events, not Appointments.
            Assert.Equal(new[] { 0, 5, 1, 0, 1, 0, 0 }, calendar.WeekDays.Select(d => d.Appointments.Count));
            Assert.Equal("Team offsite", calendar.WeekDays[3].Events.Single().Subject);
            // A lone appointment with nothing overlapping it keeps the full width of 1.0.
            Assert.Equal(1.0, calendar.WeekDays[2].Appointments.Single().Width);
            Assert.Equal("Room 2.01", calendar.WeekDays[4].Appointments.Single().Location);
        }

        [AvaloniaFact]
        public async Task OverlapRulesForSeparateItemsAMiddleClusterAndAClusterAtTheEnd()
        {
            var items = new ObservableCollection<AppointmentInfo>
            {
                At(8, 0, 9, 0), At(9, 0, 10, 0),
                At(10, 0, 11, 0), At(10, 30, 11, 30),
                At(12, 0, 13, 0),
                At(14, 0, 15, 0), At(14, 30, 15, 30), At(15, 0, 16, 0)
            };

            var adjusted = await PSTHelper.AdjustOverlappingAppointments(items);

            // Ends that only touch, such as 9:00 and 9:00, are not an overlap, so the first two
            // keep width 1. The 10:00 pair splits in halves. In the last three, 14:00–15:00 and
            // 15:00–16:00 only touch, but both meet 14:30–15:30, so all three form one cluster and
            // take thirds.
            Assert.Equal(new[] { 1, 1, 0.5, 0.5, 1, 1 / 3.0, 1 / 3.0, 1 / 3.0 }, adjusted.Select(a => a.Width));
            Assert.Equal(new[] { 0, 0, 0, 0.5, 0, 0, 1 / 3.0, 2 / 3.0 }, adjusted.Select(a => a.XOffset));
        }

        [AvaloniaFact]
        public async Task CalendarItemsAreGroupedByTheirStartDay()
        {
            string path = TestSupport.CopySample(out _);
            var folder = (await new OSTDataService().GetCalendarFoldersAsync(path)).Single();

            var byDay = await PSTHelper.FetchCalendarItemsForDateAsync(path, folder.EntryIdString);

            // Keys are day-month-year strings with no leading zero on the day. Sorting them as
            // strings therefore puts 15 to 18 before 2 and 3.
            Assert.Equal(new[] { "15-12-26", "16-12-26", "17-12-26", "18-12-26", "2-12-26", "3-12-26" }, byDay.Keys.Order());
            Assert.Equal(5, byDay["15-12-26"].Count);
            Assert.All(byDay["15-12-26"], c => Assert.Equal(15, c.StartDate.Day));
        }
    }
}
