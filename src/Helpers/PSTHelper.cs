/*
 * Reads Outlook PST files through Aspose.Email and prepares their content for display. Every
 * public method that reads a file opens its own read-only FileStream with FileShare.Read, loads
 * PersonalStorage on a thread-pool task, and disposes both when the method ends, so calls share no
 * open storage. PopulateTreeAsync builds the folder tree by recursing through
 * CreateDirectoryNodeAsync, which uses ShouldExcludeFolder to drop system folders. The remaining
 * methods fetch a message, its attachments or calendar items by entry ID, lay out overlapping
 * appointments side by side, and rewrite HTML bodies so they carry forced dark-theme colors.
 */
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using TorveBex.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TorveBex.Helpers
{
    public static class PSTHelper
    {
        /// <summary>
        /// Matching is by whole name, ignoring case, so a folder such as "Tax Files" stays while
        /// "Files" is dropped along with its whole subtree.
        /// </summary>
        private static readonly string[] ExcludedFolderNames = { "Conversation Action Settings", "Quick Step Settings",
            "RSS Feeds", "Social Activity Notifications", "Sync Issues", "Yammer Root", "Files", "Conversation History" };

        /// <summary>
        /// Only the EntryIdString of each passed folder is used; the nodes are built from folders
        /// looked up again in the storage opened here.
        /// </summary>
        public static async Task<TreeNode> PopulateTreeAsync(string PSTFilePath, IEnumerable<FolderInfo> folders)
        {
            // The root node takes the file path and an empty entry ID string, while folder nodes
            // carry real entry IDs and content counts.
            var RootNode = new TreeNode(Path.GetFileNameWithoutExtension(PSTFilePath), PSTFilePath, "", 0, "PersonMailRegular", true, false, "");
            RootNode.File = PSTFilePath;

            using var stream = new FileStream(PSTFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // FromStream runs through Task.Run so parsing does not block the caller; the storage
            // is disposed before the stream because using declarations dispose in reverse order.
            using var PST = await Task.Run(() => PersonalStorage.FromStream(stream));

            foreach (var f in folders)
            {
                // An excluded folder comes back as null and is skipped, so its whole subtree is
                // absent from the tree.
                var folderNode = await CreateDirectoryNodeAsync(PST.GetFolderById(f.EntryIdString), PSTFilePath);
                if (folderNode != null)
                {
                    RootNode.Nodes.Add(folderNode);
                }
            }

            return RootNode;
        }

        public static async Task<TreeNode> CreateDirectoryNodeAsync(FolderInfo folderInfo, string pstFilePath)
        {
            // The " (This computer only)" suffix is removed before the exclusion check and the
            // icon lookup, so local-only copies of standard folders are treated like the folders.
            string cleanedName = folderInfo.DisplayName.Replace(" (This computer only)", "").Trim();
            // Null is returned only for excluded names, which is why both callers check for null.
            if (ShouldExcludeFolder(cleanedName))
                return null;

            // This starts as an empty node, so an exception thrown before the real node is built
            // yields an empty node rather than null.
            TreeNode directoryNode = new TreeNode();
            // The icon switch below matches exact, case-sensitive names, unlike the exclusion
            // check, so "inbox" gets FolderRegular. An exception during subfolder recursion leaves
            // this node with the children added so far.
            try
            {
                // Determine icon name for the folder
                string iconName = cleanedName switch
                {
                    "Inbox" => "MailInboxRegular",
                    "Sent" => "SendRegular",
                    "Sent Items" => "SendRegular",
                    "Outbox" => "MailOutboxRegular",
                    "Drafts" => "DraftsRegular",
                    "Deleted Items" => "DeleteRegular",
                    "Junk E-mail" => "FolderJunkRegular",
                    "Contacts" => "ContactsRegular",
                    "Calendar" => "CalendarRegular",
                    "Tasks" => "TaskListRegular",
                    "Notes" => "NoteRegular",
                    "Journals" => "NotebookRegular",
                    _ => "FolderRegular"
                };

                directoryNode = new TreeNode(
                    cleanedName,
                    pstFilePath,
                    folderInfo.EntryIdString,
                    folderInfo.ContentCount,
                    iconName,
                    true,
                    true,
                    ""
                );

                if (folderInfo.HasSubFolders)
                {
                    var subFolders = folderInfo.GetSubFolders();
                    foreach (var subFolderInfo in subFolders)
                    {
                        // Children are awaited one at a time, so they keep the order in which the
                        // storage lists them.
                        var subNode = await CreateDirectoryNodeAsync(subFolderInfo, pstFilePath);
                        if (subNode != null)
                        {
                            directoryNode.Nodes.Add(subNode);
                        }
                    }
                }
            }
            catch (Exception)
            {

            }

            return directoryNode;
        }

        private static bool ShouldExcludeFolder(string folderName)
        {
            // Comparison is whole-string and OrdinalIgnoreCase, so "sync issues" matches but "Sync
            // Issues 2" does not.
            return ExcludedFolderNames.Any(name => folderName.Equals(name, StringComparison.OrdinalIgnoreCase));
        }
        public static Task<ObservableCollection<AppointmentInfo>> AdjustOverlappingAppointments(
            ObservableCollection<AppointmentInfo> Appointments)
        {
            // OrderBy(a => a) uses AppointmentInfo's own default comparison. Width and XOffset are
            // then set on the same objects that the input collection holds.
            var sorted = Appointments.OrderBy(a => a).ToList();
            int n = sorted.Count;
            int i = 0;
            int j = 1;

            while (i < n)
            {
                // Appointments that end before the next one starts get full width
                while (j < n && sorted[i].EndDate <= sorted[j].StartDate)
                {
                    sorted[i].Width = 1.0;
                    i = j;
                    j++;
                }

                // Extend the cluster while each appointment overlaps the next one
                int clusterStart = i;
                // Example: A 9-10, B 10-11, C 10:30-12. A ends when B starts, so A gets width 1; B
                // overlaps C, so the cluster is B and C, and j stops at 3.
                while (j < n && sorted[i].EndDate > sorted[j].StartDate)
                {
                    i = j;
                    j++;
                }

                // The cluster runs from clusterStart to j - 1, also when it reaches the end of
                // the list; a lone appointment makes a cluster of one at full width.
                if (j > clusterStart)
                {
                    // Continuing the example, count is 2, so B gets width 0.5 at offset 0 and C
                    // gets width 0.5 at offset 0.5; three items would get 1/3 each at offsets 0,
                    // 1/3 and 2/3.
                    int count = j - clusterStart;
                    double widthStep = 1.0 / count;
                    double offsetStep = 0.0;

                    for (int k = clusterStart; k < j; k++)
                    {
                        sorted[k].Width = widthStep;
                        sorted[k].XOffset = offsetStep;
                        offsetStep += widthStep;
                    }
                }

                // The next scan starts at the first appointment after the cluster.
                i = j;
                j++;
            }

            // Work is synchronous; Task.FromResult only wraps the result so the method can be
            // awaited.
            return Task.FromResult(new ObservableCollection<AppointmentInfo>(sorted));
        }
        
        public static bool IsOverlapping(AppointmentInfo a1, AppointmentInfo a2)
        {
            // Strict comparisons mean back-to-back appointments are not overlapping, matching the
            // rule used by the layout loop.
            return a1.StartDate < a2.EndDate && a1.EndDate > a2.StartDate;
        }

        /// <summary>
        /// All items in the folder are returned, grouped by start date rather than filtered to one
        /// date.
        /// </summary>
        public static async Task<Dictionary<string, List<MapiCalendar>>> FetchCalendarItemsForDateAsync(string pstFilePath, string entryIdString)
        {
            var calendarItems = new Dictionary<string, List<MapiCalendar>>();
            using var stream = new FileStream(pstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var pst = await Task.Run(() => PersonalStorage.FromStream(stream));
            var folder = pst.GetFolderById(entryIdString);

            foreach (var message in folder.EnumerateMapiMessages())
            {
                // The folder must hold only calendar items; any other item type makes this cast
                // throw and ends the whole fetch.
                var appointment = (MapiCalendar)message.ToMapiMessageItem();
                // The key is the day without a leading zero, then two-digit month and year, joined
                // by hyphens.
                var startTime = appointment.StartDate.ToString("d-MM-yy");

                if (!calendarItems.ContainsKey(startTime))
                {
                    calendarItems[startTime] = new List<MapiCalendar>();
                }

                calendarItems[startTime].Add(appointment);
            }

            return calendarItems;
        }

        public static string ConvertToDarkTheme(string html, string backgroundColor, string foregroundColor, string borderColor)
        {
            if (string.IsNullOrEmpty(html))
            {
                // Empty input returns a bare page before the colors are checked, so null colors
                // throw only when there is HTML to convert.
                return "<html><body style=\"background-color: " + backgroundColor + ";\"></body></html>";
            }

            if (string.IsNullOrEmpty(backgroundColor) || string.IsNullOrEmpty(foregroundColor) || string.IsNullOrEmpty(borderColor))
            {
                throw new ArgumentException("Background, foreground, and border colors cannot be null or empty.");
            }

            // First, ensure proper HTML structure
            var isHtmlTag = Regex.IsMatch(html, @"(?i)<html[^>]*>", RegexOptions.Compiled);
            var isBodyTag = Regex.IsMatch(html, @"(?i)<body[^>]*>", RegexOptions.Compiled);
            // When either tag is missing, the whole input is wrapped in new html and body tags,
            // whatever tags it already holds.
            if (!isHtmlTag || !isBodyTag)
            {
                html = $"<html><body>{html}</body></html>";
            }

            // 1. Replace all background styles first
            html = Regex.Replace(
                html,
                @"(?i)(<[^>]+style=[""'][^""']*?)background(?:-color)?:\s*[^;""']*(?:!important)?[^;""']*(?:;?)",
                $"$1background-color:{backgroundColor}!important;",
                RegexOptions.Compiled);

            // 2. Replace all color styles
            html = Regex.Replace(
                html,
                @"(?i)(<[^>]+style=[""'][^""']*?)color:\s*[^;""']*(?:!important)?[^;""']*(?:;?)",
                $"$1color:{foregroundColor}!important;",
                RegexOptions.Compiled);

            // 3. Replace all border styles
            html = Regex.Replace(
                html,
                @"(?i)(<[^>]+style=[""'][^""']*?)border(?:-color)?:\s*[^;""']*(?:!important)?[^;""']*(?:;?)",
                $"$1border-color:{borderColor}!important;",
                RegexOptions.Compiled);

            // 4. Replace specific white background colors
            html = Regex.Replace(
                html,
                @"(?i)style=(['""])([^'""]*?)background-color\s*:\s*(?:rgb\(255\s*,\s*255\s*,\s*255\)|#ffffff|#fff)([^'""]*?)\1",
                "style=$1$2background-color: transparent$3$1",
                RegexOptions.Compiled);
            // Same as the line above for the background shorthand; both patterns allow spaces
            // before the colon, which the pattern in step 1 does not.
            html = Regex.Replace(
                html,
                @"(?i)style=(['""])([^'""]*?)background\s*:\s*(?:rgb\(255\s*,\s*255\s*,\s*255\)|#ffffff|#fff)([^'""]*?)\1",
                "style=$1$2background: transparent$3$1",
                RegexOptions.Compiled);

            // 5. Handle bgcolor attribute without style
            html = Regex.Replace(
                html,
                @"(?i)(<[^>]+)(bgcolor=[""'][^""']*[""'])",
                $"$1style=\"background-color:{backgroundColor}!important;\"",
                RegexOptions.Compiled);

            // 6. Handle color attribute without style
            html = Regex.Replace(
                html,
                @"(?i)(<[^>]+)(color=[""'][^""']*[""'])",
                $"$1style=\"color:{foregroundColor}!important;\"",
                RegexOptions.Compiled);

            // 7. Rewrite colors inside existing style attributes
            html = Regex.Replace(
                html,
                @"(?i)(<[^>]+)(style=[""'][^""']*[""'])",
                m =>
                {
                    var prefix = m.Groups[1].Value;
                    var originalStyle = m.Groups[2].Value;
                    // Seven characters strip the opening style=" and the final character strips
                    // the closing quote, so a style="color:red" of length 17 yields the nine
                    // characters color:red.
                    var styleContent = originalStyle.Substring(7, originalStyle.Length - 8); // Remove style=' and '
                    var styleParts = styleContent.Split(';');
                    var newStyles = new List<string>();

                    foreach (var part in styleParts)
                    {
                        // Declarations with more than one colon, such as a url with a scheme, fail
                        // the length test and are kept unchanged.
                        var keyValue = part.Split(':');
                        if (keyValue.Length == 2)
                        {
                            // The key is lower-cased only for matching; unmatched parts are kept
                            // in their original form.
                            var key = keyValue[0].Trim().ToLower();
                            var value = keyValue[1].Trim();

                            if (key == "background-color" || key == "background")
                            {
                                newStyles.Add($"background-color:{backgroundColor}!important");
                            }
                            else if (key == "color")
                            {
                                newStyles.Add($"color:{foregroundColor}!important");
                            }
                            else if (key == "border-color" || key == "border")
                            {
                                newStyles.Add($"border-color:{borderColor}!important");
                            }
                            else
                            {
                                newStyles.Add(part);
                            }
                        }
                        else
                        {
                            newStyles.Add(part);
                        }
                    }

                    // The attribute is always rebuilt with double quotes, even when the original
                    // used single quotes.
                    return $"{prefix}style=\"{string.Join(";", newStyles)}\"";
                },
                RegexOptions.Compiled);

            // 8. Inject a style block with default colors and transparent backgrounds
            html = Regex.Replace(
                html,
                @"(?i)<head\b[^>]*>",
                m => $"{m.Value}<style>" +
                     $"html, body {{ background-color: {backgroundColor} !important; color: {foregroundColor} !important; border-color: {borderColor} !important; }}" +
                     $" body * {{ color: {foregroundColor} !important; border-color: {borderColor} !important; }}" +
                     $" body *[style*='background-color'], body *[style*='background'] {{ background-color: transparent !important; background: transparent !important; }}" +
                     $" a {{ color: {foregroundColor} !important; }}" +
                     "</style>",
                RegexOptions.Compiled);

            // 9. Add inline styles to html and body tags
            html = Regex.Replace(
                html,
                @"(?i)(<html[^>]*)",
                $"$1 style=\"background-color: {backgroundColor} !important; color: {foregroundColor} !important; border-color: {borderColor} !important;\"",
                RegexOptions.Compiled);

            // Unlike the style block in step 8, which needs a head tag, this inline style reaches
            // the body in every document that has a body tag.
            html = Regex.Replace(
                html,
                @"(?i)(<body[^>]*)",
                $"$1 style=\"background-color: {backgroundColor} !important; color: {foregroundColor} !important; border-color: {borderColor} !important;\"",
                RegexOptions.Compiled);

            // Force colors on tables, rows and cells
            var forcedStyle = $"style=\"background-color:{backgroundColor}!important;color:{foregroundColor}!important;border-color:{borderColor}!important;\"";
            // The same forced style string is added before the closing bracket of each opening
            // table, cell and row tag.
            html = Regex.Replace(html, @"(?i)(<table[^>]*)>", "$1 " + forcedStyle + ">", RegexOptions.Compiled);
            html = Regex.Replace(html, @"(?i)(<td[^>]*)>", "$1 " + forcedStyle + ">", RegexOptions.Compiled);
            html = Regex.Replace(html, @"(?i)(<tr[^>]*)>", "$1 " + forcedStyle + ">", RegexOptions.Compiled);

            // Headings get only text and border colors, so any background from earlier steps stays
            // as it was.
            html = Regex.Replace(html, @"(?i)(<h[1-6][^>]*)>", $"$1 style=\"color:{foregroundColor}!important;border-color:{borderColor}!important;\">", RegexOptions.Compiled);
            return html;
        }
        public static async Task<IEnumerable<MapiAttachment>> FetchAttachmentsAsync(string PSTFilePath, string entryId)
        {
            using var stream = new FileStream(PSTFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var attachmentList = new List<MapiAttachment>();
            using var PST = await Task.Run(() => PersonalStorage.FromStream(stream));

            var attachments = PST.ExtractAttachments(entryId);

            if (attachments.Count != 0)
            {
                foreach (var attachment in attachments)
                {
                    // Kept attachments need a non-empty long file name, must not be inline, and
                    // must not contain ".msg" anywhere in the name, a case-sensitive check, so
                    // ".MSG" names stay.
                    if (!string.IsNullOrEmpty(attachment.LongFileName) && !attachment.LongFileName.Contains(".msg") && !attachment.IsInline)
                        attachmentList.Add(attachment);
                }
            }

            return attachmentList;
        }

        public static async Task<MapiMessage> FetchMessageAsync(string PSTFilePath, string entryId)
        {
            using var stream = new FileStream(PSTFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var pst = await Task.Run(() => PersonalStorage.FromStream(stream));
            // The file is parsed again on every call; the message is extracted before the storage
            // and stream are disposed.
            return pst.ExtractMessage(entryId);
        }
    }
}
