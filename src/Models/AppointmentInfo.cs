using System;

namespace TorveBex.Models
{
    /// <summary>
    /// A calendar item as the day and week views draw it. Width and XOffset are fractions of the
    /// day's column, set by PSTHelper.AdjustOverlappingAppointments.
    /// </summary>
    public class AppointmentInfo : IComparable<AppointmentInfo>
    {
        public const double HourHeight = 48;

        public string Subject { get; set; } = "";
        public string Location { get; set; } = "";
        public string Body { get; set; } = "";
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public double Width { get; set; } = 1.0;
        public double XOffset { get; set; }

        public bool IsAllDay => StartDate.TimeOfDay == TimeSpan.Zero && EndDate - StartDate >= TimeSpan.FromDays(1);
        public string TimeText => IsAllDay ? "All day" : $"{StartDate:t} - {EndDate:t}";
        public double Top => StartDate.TimeOfDay.TotalHours * HourHeight;
        public double Height => Math.Max((EndDate - StartDate).TotalHours * HourHeight, HourHeight / 2);

        public int CompareTo(AppointmentInfo? other)
        {
            return other == null ? 1 : StartDate.CompareTo(other.StartDate);
        }
    }
}
