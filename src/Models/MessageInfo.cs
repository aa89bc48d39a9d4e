/*
 * Turns a MAPI message into a view record for the message list and the reading pane.
 * FromMapiMessageAsync builds an HTML body, embeds inline images as data URIs, and fills the
 * display fields with empty-string fallbacks. The sender's brush comes from the shared
 * EmailColorMapper. RandomColor raises change notifications, so the view updates if it is
 * reassigned.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Aspose.Email.Mapi;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorveBex.Models
{
    /// <summary>
    /// What the message list and the reading pane show of one message.
    /// </summary>
    public partial class MessageInfo : ObservableObject
    {
        public string EntryId { get; set; } = "";
        public string Subject { get; set; } = "";
        public string SenderName { get; set; } = "";
        public string SenderEmail { get; set; } = "";
        public string To { get; set; } = "";
        public string Cc { get; set; } = "";
        public DateTime DateTime { get; set; }
        public bool HasAttachment { get; set; }
        public bool IsRead { get; set; }

        /// <summary>
        /// The HTML body, with inline images made self-contained; a plain-text message gets its
        /// text in a pre block.
        /// </summary>
        public string HtmlBody { get; set; } = "";

        /// <summary>
        /// Shows the first letter of the trimmed sender name, upper-cased. A blank or
        /// whitespace-only name shows "?".
        /// </summary>
        public string Initials => string.IsNullOrWhiteSpace(SenderName) ? "?" : SenderName.Trim()[0].ToString().ToUpper();

        /// <summary>
        /// The toolkit generates a public RandomColor property with change notification from this
        /// field.
        /// </summary>
        [ObservableProperty]
        private IBrush _randomColor = Brushes.Gray;

        /// <summary>
        /// All the work is synchronous; the finished result is wrapped in a completed task.
        /// </summary>
        public static Task<MessageInfo> FromMapiMessageAsync(MapiMessage message, string entryId, EmailColorMapper colorMapper)
        {
            string html = message.BodyHtml;
            if (string.IsNullOrEmpty(html))
            {
                // Plain text is HTML-encoded so that characters such as "<" appear literally.
                // pre-wrap keeps the line breaks but still wraps long lines.
                html = $"<html><body><pre style=\"white-space:pre-wrap;font-family:sans-serif\">{WebUtility.HtmlEncode(message.Body ?? "")}</pre></body></html>";
            }
            foreach (var attachment in message.Attachments)
            {
                var contentId = attachment.Properties[KnownPropertyList.AttachContentId]?.ToString();
                if (!string.IsNullOrEmpty(contentId))
                {
                    // Every "cid:" reference to this content id is replaced with the attachment's
                    // bytes as base64, so the pane needs no separate lookup. Attachments without a
                    // content id leave the HTML unchanged.
                    html = html.Replace("cid:" + contentId, $"data:{attachment.MimeTag};base64,{Convert.ToBase64String(attachment.BinaryData)}");
                }
            }

            return Task.FromResult(new MessageInfo
            {
                EntryId = entryId,
                Subject = message.Subject ?? "",
                SenderName = string.IsNullOrEmpty(message.SenderName) ? message.SenderEmailAddress ?? "" : message.SenderName,
                SenderEmail = message.SenderEmailAddress ?? "",
                To = message.DisplayTo ?? "",
                Cc = message.DisplayCc ?? "",
                DateTime = message.DeliveryTime,
                HasAttachment = message.Attachments.Any(a => !a.IsInline),
                IsRead = message.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ),
                HtmlBody = html,
                RandomColor = colorMapper.GetColorForEmail(message.SenderEmailAddress)
            });
        }
    }
}
