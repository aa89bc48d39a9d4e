// Stand-in for Aspose.Email (paid, not served): save options and the MailMessage view of a MapiMessage.
using Aspose.Email.Mapi;

namespace Aspose.Email
{
    public class MailConversionOptions
    {
        public bool ConvertAsTnef { get; set; }
    }

    internal enum SaveFormat { Eml, Emlx, Msg, Oft, Html, Mht }

    public class SaveOptions
    {
        public static readonly SaveOptions DefaultEml = new(SaveFormat.Eml);
        public static readonly SaveOptions DefaultEmlx = new(SaveFormat.Emlx);
        public static readonly SaveOptions DefaultMsg = new(SaveFormat.Msg);
        public static readonly SaveOptions DefaultMsgUnicode = new(SaveFormat.Msg);
        public static readonly SaveOptions DefaultOft = new(SaveFormat.Oft);

        internal SaveOptions(SaveFormat format) => Format = format;

        internal SaveFormat Format { get; }
    }

    public enum ResourceRenderingMode { Default = 0 }

    [Flags]
    public enum HtmlFormatOptions
    {
        None = 0,
        WriteHeader = 1,
        WriteCompleteEmailAddress = 2,
        WriteCompleteToEmailAddress = 4,
        WriteCompleteCcEmailAddress = 8,
        WriteCompleteBccEmailAddress = 16,
        RenderCalendarEvent = 32,
    }

    [Flags]
    public enum MhtFormatOptions
    {
        None = 0,
        WriteHeader = 1,
        WriteCompleteEmailAddress = 2,
        WriteCompleteToEmailAddress = 4,
        WriteCompleteCcEmailAddress = 8,
        WriteCompleteBccEmailAddress = 16,
        DisplayAsOutlook = 32,
    }

    public class HtmlSaveOptions : SaveOptions
    {
        public HtmlSaveOptions() : base(SaveFormat.Html) { }

        public ResourceRenderingMode ResourceRenderingMode { get; set; }
        public HtmlFormatOptions HtmlFormatOptions { get; set; }
    }

    public class MhtSaveOptions : SaveOptions
    {
        public MhtSaveOptions() : base(SaveFormat.Mht) { }

        public MhtFormatOptions MhtFormatOptions { get; set; }
        public bool PreserveOriginalDate { get; set; }
        public bool SaveAttachments { get; set; }
    }

    public class MailAttachment
    {
        public string Name { get; set; }
        public byte[] Data { get; set; }
    }

    public class MailMessage
    {
        internal MailMessage(MapiMessage source) => Source = source;

        internal MapiMessage Source { get; }

        public string Subject => Source.Subject;
        public string From => MessageWriter.Address(Source.SenderName, Source.SenderEmailAddress);
        public string To => MessageWriter.Addresses(Source, MapiRecipientType.MAPI_TO, true);
        public string CC => MessageWriter.Addresses(Source, MapiRecipientType.MAPI_CC, true);
        public DateTime Date => Source.DeliveryTime;
        public string Body => Source.Body;
        public string HtmlBody => Source.BodyHtml;
        public List<MailAttachment> Attachments =>
            Source.Attachments.Select(a => new MailAttachment { Name = a.FileName, Data = a.BinaryData }).ToList();

        public void Save(Stream stream, SaveOptions options) => Source.Save(stream, options);

        public void Save(string path, SaveOptions options) => Source.Save(path, options);
    }
}
