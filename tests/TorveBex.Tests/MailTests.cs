/*
 * Exercises the mail view model, the message body theme converter, the demo guard on message
 * actions and the PDF helper, each against a copy of the sample store. Populating the tree selects
 * the Inbox, so FilterMessages and the paging commands act on its 26 messages. FilteredMessages
 * mixes GroupHeaderItem rows with MessageInfo rows, and Listed drops the headers so that counts
 * and order refer to messages only. The PDF test runs the pdftotext command-line tool and needs it
 * on the path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Styling;
using Aspose.Email.Storage.Pst;
using TorveBex.Helpers;
using TorveBex.Models;
using MessageInfo = TorveBex.Models.MessageInfo;
using TorveBex.Services;
using TorveBex.ViewModels;
using TorveBex.Views;
using Avalonia.Headless.XUnit;
using Xunit;

namespace TorveBex.Tests
{
    public class MailTests
    {
        /// <summary>
        /// Each call gets its own copied store, with a settings file beside it, so no two tests
        /// share settings or data.
        /// </summary>
        private static async Task<MailViewModel> OpenInboxAsync()
        {
            string path = TestSupport.CopySample(out string folder);
            var viewModel = new MailViewModel(new OSTDataService(), new SettingsService(Path.Combine(folder, "settings.json")));
            await viewModel.PopulateTree(path);
            return viewModel;
        }

        private static MessageInfo[] Listed(MailViewModel viewModel) => viewModel.FilteredMessages.OfType<MessageInfo>().ToArray();

        [AvaloniaFact]
        public async Task MessagesLoadInPagesOfTwentyUnderDateHeadersNewestFirst()
        {
            var viewModel = await OpenInboxAsync();

            await viewModel.FilterMessages();

            // A page holds 20 messages. A date header is the first row, and the newest message,
            // from the 13th at 9:12, comes first among the messages.
            Assert.Equal(20, Listed(viewModel).Length);
            Assert.IsType<GroupHeaderItem>(viewModel.FilteredMessages[0]);
            Assert.Equal(new DateTime(2026, 12, 13, 9, 12, 0), Listed(viewModel)[0].DateTime);
            Assert.Equal(Listed(viewModel).OrderByDescending(m => m.DateTime), Listed(viewModel));
            // A header is only written where the label changes, so two never follow each other.
            Assert.DoesNotContain(viewModel.FilteredMessages.Zip(viewModel.FilteredMessages.Skip(1)), p => p.First is GroupHeaderItem && p.Second is GroupHeaderItem);
            Assert.Equal(viewModel.FilteredMessages.OfType<GroupHeaderItem>().Count(), viewModel.FilteredMessages.OfType<GroupHeaderItem>().Select(h => h.Label).Distinct().Count());

            // The second page adds the remaining 6 of 26. Asking again past the end adds nothing
            // and the count stays at 26.
            await viewModel.LoadMoreCommand();
            Assert.Equal(26, Listed(viewModel).Length);
            await viewModel.LoadMoreCommand();
            Assert.Equal(26, Listed(viewModel).Length);

            // Toggling the sort reverses the list to oldest first. The tooltip then describes what
            // the next click will do.
            await viewModel.ToggleSort();
            Assert.Equal(Listed(viewModel).OrderBy(m => m.DateTime), Listed(viewModel));
            Assert.Equal("Sorted: Oldest first (click to sort newest first)", viewModel.SortTooltip);
        }

        [AvaloniaFact]
        public async Task EachFilterKeepsOnlyTheMessagesThatPassIt()
        {
            var viewModel = await OpenInboxAsync();

            // Upper-case filter text still matches, and all three hits share one sender address.
            viewModel.FilterText = "MARIA";
            await viewModel.FilterMessages();
            Assert.Equal(3, Listed(viewModel).Length);
            Assert.All(Listed(viewModel), m => Assert.Equal("maria.lopez@example.com", m.SenderEmail));

            viewModel.FilterText = "";
            viewModel.IsUnreadChecked = true;
            await viewModel.FilterMessages();
            Assert.Equal(6, Listed(viewModel).Length);
            Assert.All(Listed(viewModel), m => Assert.False(m.IsRead));

            // Read and unread are exclusive, so checking Read clears Unread. The 26 messages minus
            // the 6 unread leaves 20 read, exactly one full page.
            viewModel.IsReadChecked = true;
            Assert.False(viewModel.IsUnreadChecked);
            await viewModel.FilterMessages();
            Assert.Equal(20, Listed(viewModel).Length);
            Assert.All(Listed(viewModel), m => Assert.True(m.IsRead));

            viewModel.IsReadChecked = false;
            viewModel.IsHasAttachmentsChecked = true;
            await viewModel.FilterMessages();
            // The message whose only part is an inline image does not count.
            Assert.Equal(5, Listed(viewModel).Length);

            viewModel.FilterText = "weekly report";
            // The attachments box is cleared, and a full first page of 20 is listed again even
            // though filter text was typed just before.
            await viewModel.ClearFiltersCommand(null!);
            Assert.False(viewModel.IsHasAttachmentsChecked);
            Assert.Equal(20, Listed(viewModel).Length);

            // Clearing a quick filter alone also lists the folder again from its first message.
            viewModel.IsHasAttachmentsChecked = true;
            await viewModel.FilterMessages();
            await viewModel.ClearFiltersCommand(null!);
            Assert.Equal(20, Listed(viewModel).Length);
        }

        [AvaloniaFact]
        public async Task TheBodyIsRecolouredInTheDarkVariant()
        {
            // A light body containing the three kinds of colour the dark conversion rewrites: an
            // inline background, an inline text colour and a table bgcolor attribute.
            var message = new MessageInfo { HtmlBody = "<html><head></head><body><div style=\"background-color:#ffffff;color:#333333\">Hi</div><table bgcolor=\"#fafafa\"><tr><td>1</td></tr></table></body></html>" };
            var converter = new MailBodyThemeConverter();

            // The converter's output follows the application's theme variant at the moment Convert
            // is called. The variant is restored in finally so later tests run in light.
            Application.Current!.RequestedThemeVariant = ThemeVariant.Dark;
            try
            {
                // Convert returns a file URI, and the HTML it wrote is read back from the local
                // path.
                var dark = await File.ReadAllTextAsync(((Uri)converter.Convert(message, typeof(Uri), null, null!)!).LocalPath);
                Assert.DoesNotContain("#ffffff", dark);
                Assert.DoesNotContain("#333333", dark);
                Assert.DoesNotContain("bgcolor", dark);
                Assert.Contains("background-color:#1F1F1F!important", dark);
                Assert.Contains("color:#E6E6E6!important", dark);
            }
            finally
            {
                Application.Current.RequestedThemeVariant = ThemeVariant.Light;
            }
            var light = await File.ReadAllTextAsync(((Uri)converter.Convert(message, typeof(Uri), null, null!)!).LocalPath);
            // In the light variant the written file is the original body, unchanged.
            Assert.Equal(message.HtmlBody, light);

            // A dark background colour is left alone; only the text colour of that shade changes.
            string themed = ThemeHelper.ConvertToDarkTheme("<p style=\"background-color: #333333; color: #333333\">Hi</p>", "#1F1F1F", "#E6E6E6");
            Assert.Contains("background-color: #333333; color: #E6E6E6", themed);
        }

        [AvaloniaFact]
        public async Task GuardedActionsShowThePurchasePromptInTheDemo()
        {
            // A real message and its single attachment are put into the demo window's mail view,
            // so the Open, Save and Print menu items are present to be clicked.
            string path = TestSupport.CopySample(out _);
            var window = new MainWindow();
            window.Show();
            var viewModel = ((MainWindowViewModel)window.DataContext!).MailView;
            using (var stream = File.OpenRead(path))
            using (var pst = PersonalStorage.FromStream(stream))
            {
                var inbox = pst.RootFolder.GetSubFolders()[0];
                // GetContents(1, 1) takes one message entry starting at index 1. Its entry ID is
                // used both to extract the message and to fetch its attachments.
                var entryId = inbox.GetContents(1, 1)[0].EntryIdString;
                viewModel.SelectedMessage = await MessageInfo.FromMapiMessageAsync(pst.ExtractMessage(entryId), entryId, viewModel.ColorMapper);
                viewModel.Attachments.Add((await PSTHelper.FetchAttachmentsAsync(path, entryId)).Single());
            }
            // Layout runs before the menu items are collected from the logical tree. Distinct
            // keeps an item reached twice from being clicked twice.
            window.UpdateLayout();
            var menuItems = window.GetLogicalDescendants().OfType<MenuItem>().Distinct().ToList();

            foreach (var header in new[] { "Open", "Save", "Print" })
            {
                // Every matching item must raise the purchase prompt, and each prompt is answered
                // before the next click.
                foreach (var item in menuItems.Where(m => (m.Header as string) == header))
                {
                    TestSupport.Click(item);
                    var prompt = await TestSupport.AnswerMessageBoxAsync(window);
                    Assert.Contains("purchas", prompt.Text);
                }
            }
            // There are four guarded items in logical-tree order: a Save and Print pair, then Open
            // and Save.
            Assert.Equal("Save,Print,Open,Save", string.Join(",", menuItems.Where(m => m.Header is "Open" or "Save" or "Print").Select(m => m.Header)));
            window.Close();
        }

        [AvaloniaFact]
        public async Task PdfHelperWritesTheHeadersAndBodyAndEmbedsAttachments()
        {
            string path = TestSupport.CopySample(out string folder);
            string pdf = Path.Combine(folder, "message.pdf");
            using (var stream = File.OpenRead(path))
            using (var pst = PersonalStorage.FromStream(stream))
            {
                // ElementAt(1) picks the second Inbox message. The assertions below show it has
                // the weekly report subject and an attached PDF.
                var message = pst.RootFolder.GetSubFolders()[0].EnumerateMapiMessages().ElementAt(1);
                await PdfHelper.SaveAsPdfAsync(message.ToMailMessage(new Aspose.Email.MailConversionOptions()), pdf, embedAttachments: true, convertEmailAddresses: true);
            }

            // With - as its output argument, pdftotext writes the extracted text to standard
            // output. Reading that to the end before waiting for exit keeps a full pipe from
            // stalling the process.
            var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", $"\"{pdf}\" -") { RedirectStandardOutput = true })!;
            string text = await pdftotext.StandardOutput.ReadToEndAsync();
            await pdftotext.WaitForExitAsync();
            Assert.Contains("Subject: Weekly report", text);
            Assert.Contains("john.smith@example.com", text);
            Assert.Contains("Milestones", text);
            // The embedded attachment's file name is looked for in the raw PDF file rather than in
            // the extracted page text.
            Assert.Contains("weekly-report-w50.pdf", await File.ReadAllTextAsync(pdf));
        }
    }
}
