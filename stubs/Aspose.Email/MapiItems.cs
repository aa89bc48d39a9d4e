// Stand-in for Aspose.Email (paid, not served): calendar and contact items, saved as iCalendar (Ical.Net) and vCard (FolkerKinzel.VCards).
using Aspose.Email.Calendar;
using FolkerKinzel.VCards;
using FolkerKinzel.VCards.Enums;
using Ical.Net.CalendarComponents;
using Ical.Net.DataTypes;
using Ical.Net.Serialization;

namespace Aspose.Email.Calendar
{
    public enum AppointmentSaveFormat { Ics }
}

namespace Aspose.Email.Mapi
{
    public enum ContactSaveFormat { VCard }

    public class MapiCalendar : IMapiMessageItem
    {
        internal MapiCalendar(MapiMessage message)
        {
            Subject = message.Subject;
            Location = message.Location;
            Body = message.Body;
            StartDate = message.StartDate ?? message.DeliveryTime;
            EndDate = message.EndDate ?? StartDate;
        }

        public string Subject { get; }
        public string Location { get; }
        public string Body { get; }
        public DateTime StartDate { get; }
        public DateTime EndDate { get; }

        public void Save(string path, AppointmentSaveFormat format)
        {
            var allDay = StartDate.TimeOfDay == TimeSpan.Zero && EndDate.TimeOfDay == TimeSpan.Zero && EndDate > StartDate;
            CalDateTime When(DateTime d) => allDay ? new CalDateTime(DateOnly.FromDateTime(d)) : new CalDateTime(d, "UTC");
            var calendar = new Ical.Net.Calendar();
            calendar.Events.Add(new CalendarEvent
            {
                Summary = Subject,
                Location = Location,
                Description = Body,
                DtStart = When(StartDate),
                DtEnd = When(EndDate),
            });
            File.WriteAllText(path, new CalendarSerializer().SerializeToString(calendar));
        }
    }

    public class MapiContactNamePropertySet
    {
        public string DisplayName { get; set; }
    }

    public class MapiContact : IMapiMessageItem
    {
        internal MapiContact(MapiMessage message)
        {
            NameInfo = new MapiContactNamePropertySet { DisplayName = message.DisplayName ?? message.Subject };
            EmailAddress = message.EmailAddress;
            Phone = message.Phone;
            Company = message.Company;
        }

        public MapiContactNamePropertySet NameInfo { get; }
        public string EmailAddress { get; }
        public string Phone { get; }
        public string Company { get; }

        public void Save(string path, ContactSaveFormat format)
        {
            var name = NameInfo.DisplayName ?? "";
            var space = name.LastIndexOf(' ');
            var builder = VCardBuilder.Create()
                .NameViews.Add(NameBuilder.Create().AddSurname(name[(space + 1)..]).AddGiven(space > 0 ? name[..space] : "").Build())
                .DisplayNames.Add(name);
            if (!string.IsNullOrEmpty(EmailAddress))
                builder.EMails.Add(EmailAddress);
            if (!string.IsNullOrEmpty(Phone))
                builder.Phones.Add(Phone);
            if (!string.IsNullOrEmpty(Company))
                builder.Organizations.Add(Company);
            Vcf.Save(builder.VCard, path, VCdVersion.V3_0);
        }
    }
}
