// Stand-in for Aspose.Email (paid, not served): MAPI message, recipient and attachment model (also the store's JSON shape).
using System.Text.Json.Serialization;
using Aspose.Email.Storage.Pst;

namespace Aspose.Email.Mapi
{
    public interface IMapiMessageItem { }

    [Flags]
    public enum MapiMessageFlags
    {
        MSGFLAG_READ = 1,
        MSGFLAG_UNMODIFIED = 2,
        MSGFLAG_SUBMIT = 4,
        MSGFLAG_UNSENT = 8,
        MSGFLAG_HASATTACH = 16,
    }

    [JsonConverter(typeof(JsonStringEnumConverter<MapiRecipientType>))]
    public enum MapiRecipientType { MAPI_TO, MAPI_CC, MAPI_BCC }

    public class MapiRecipient
    {
        public string DisplayName { get; set; }
        public string EmailAddress { get; set; }
        public MapiRecipientType RecipientType { get; set; }
    }

    public class MapiMessage : IMapiMessageItem
    {
        public string MessageClass { get; set; } = "IPM.Note";
        public string Subject { get; set; } = "";
        public string SenderName { get; set; } = "";
        public string SenderEmailAddress { get; set; } = "";
        [JsonInclude] public List<MapiRecipient> Recipients { get; private set; } = new();
        public string Body { get; set; } = "";
        public string BodyHtml { get; set; }
        public DateTime DeliveryTime { get; set; }
        public MapiMessageFlags Flags { get; set; }
        [JsonInclude] public MapiAttachmentCollection Attachments { get; private set; } = new();

        // Appointment and contact fields of the store, read by MapiCalendar and MapiContact.
        [JsonInclude] internal DateTime? StartDate { get; set; }
        [JsonInclude] internal DateTime? EndDate { get; set; }
        [JsonInclude] internal string Location { get; set; }
        [JsonInclude] internal string DisplayName { get; set; }
        [JsonInclude] internal string EmailAddress { get; set; }
        [JsonInclude] internal string Phone { get; set; }
        [JsonInclude] internal string Company { get; set; }

        public string DisplayTo => MessageWriter.Addresses(this, MapiRecipientType.MAPI_TO, false);
        public string DisplayCc => MessageWriter.Addresses(this, MapiRecipientType.MAPI_CC, false);
        public string DisplayBcc => MessageWriter.Addresses(this, MapiRecipientType.MAPI_BCC, false);

        public string BodyRtf => @"{\rtf1\ansi\deff0 " + string.Concat((Body ?? "").Replace("\r\n", "\n").Select(c => c switch
        {
            '\\' or '{' or '}' => "\\" + c,
            '\n' => "\\par\n",
            < (char)128 => c.ToString(),
            _ => $"\\u{(short)c}?",
        })) + "}";

        public IMapiMessageItem ToMapiMessageItem() => MessageClass switch
        {
            "IPM.Appointment" => new MapiCalendar(this),
            "IPM.Contact" => new MapiContact(this),
            _ => this,
        };

        public MailMessage ToMailMessage(MailConversionOptions options) => new(this);

        public void Save(string path, SaveOptions options)
        {
            using var stream = File.Create(path);
            Save(stream, options);
        }

        public void Save(Stream stream, SaveOptions options) => MessageWriter.Write(this, stream, options);

        internal MapiMessage Clone() => PersonalStorage.Deserialize<MapiMessage>(PersonalStorage.Serialize(this));
    }

    public class MapiAttachmentCollection : List<MapiAttachment> { }

    public class MapiAttachment
    {
        public string FileName { get; set; }
        [JsonIgnore] public string LongFileName { get => FileName; set => FileName = value; }
        public string MimeTag { get; set; }
        [JsonInclude] internal string ContentId { get; set; }
        public bool IsInline { get; set; }
        [JsonPropertyName("Data")] public byte[] BinaryData { get; set; }

        public MapiPropertyCollection Properties => new(this);

        public void Save(Stream stream) => stream.Write(BinaryData ?? []);

        public void Save(string path) => File.WriteAllBytes(path, BinaryData ?? []);
    }

    public class PropertyDescriptor
    {
        internal PropertyDescriptor(string name) => Name = name;

        public string Name { get; }
    }

    public static class KnownPropertyList
    {
        public static readonly PropertyDescriptor AttachContentId = new("AttachContentId");
    }

    public class MapiProperty
    {
        private readonly string _value;

        internal MapiProperty(string value) => _value = value;

        public string GetString() => _value;

        public override string ToString() => _value;
    }

    public class MapiPropertyCollection
    {
        private readonly Dictionary<string, MapiProperty> _properties = new();

        internal MapiPropertyCollection(MapiAttachment attachment)
        {
            if (!string.IsNullOrEmpty(attachment.ContentId))
                _properties[KnownPropertyList.AttachContentId.Name] = new MapiProperty(attachment.ContentId);
        }

        public MapiProperty this[PropertyDescriptor descriptor] => _properties.GetValueOrDefault(descriptor.Name);
    }
}
