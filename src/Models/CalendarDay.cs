using System;
using System.Collections.ObjectModel;

namespace TorveBex.Models
{
    /// <summary>
    /// One day of the calendar views: its all-day events and its timed appointments.
    /// </summary>
    public class CalendarDay
    {
        public DateTime Date { get; set; }
        public string Header => Date.ToString("ddd d MMM");
        public ObservableCollection<AppointmentInfo> Events { get; set; } = new ObservableCollection<AppointmentInfo>();
        public ObservableCollection<AppointmentInfo> Appointments { get; set; } = new ObservableCollection<AppointmentInfo>();
    }
}
