// Stand-in for Aspose.Email (paid, not served): writes messages to an mboxrd file, each as MimeKit's RFC 822 text.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;

namespace Aspose.Email.Storage.Mbox
{
    public class MboxrdStorageWriter : IDisposable
    {
        private static readonly Regex _fromLine = new("^>*From ");
        private readonly Stream _stream;

        public MboxrdStorageWriter(string path, bool leaveOpen) => _stream = File.Create(path);

        public void WriteMessage(MailMessage message)
        {
            var m = message.Source;
            var sender = string.IsNullOrEmpty(m.SenderEmailAddress) ? "MAILER-DAEMON" : m.SenderEmailAddress;
            var date = m.DeliveryTime;
            var text = new StringBuilder($"From {sender} {date.ToString("ddd MMM", CultureInfo.InvariantCulture)} {date.Day,2} ")
                .Append(date.ToString("HH:mm:ss yyyy", CultureInfo.InvariantCulture)).Append('\n');
            var mime = Encoding.UTF8.GetString(MessageWriter.Bytes(MessageWriter.ToMime(m), NewLineFormat.Unix));
            foreach (var line in mime.TrimEnd('\n').Split('\n'))
                text.Append(_fromLine.IsMatch(line) ? ">" : "").Append(line).Append('\n');
            _stream.Write(Encoding.UTF8.GetBytes(text.Append('\n').ToString()));
        }

        public void Dispose() => _stream.Dispose();
    }
}
