/*
 * Runs each export format end to end through the export window's view model, each time on a fresh
 * copy of the sample store, and inspects the files, folders and log it leaves. ChooseAsync copies
 * the sample and can rewrite the store first. It then builds the choices and waits for their
 * Loading task, so the node tree is filled before a test checks or unchecks nodes. Each test
 * builds a progress view model and hands it to RunExportAsync, which drives the export window to
 * completion. The Inbox holds 26 messages, but only 20 of them are ever exported, and several
 * assertions rely on that cap.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Aspose.Email.Storage.Pst;
using TorveBex.Helpers;
using TorveBex.Helpers.Enums;
using TorveBex.ViewModels;
using Xunit;

namespace TorveBex.Tests
{
    public class ExportTests
    {
        /// <summary>
        /// The change callback edits the copied store before the view model reads it, so any
        /// folders it adds appear in the tree. The returned folder is the fixed subfolder under the
        /// destination where exports are written.
        /// </summary>
        private static async Task<(ExportWindowViewModel Choices, string Folder)> ChooseAsync(ExportOptions option, Action<FolderInfo>? change = null)
        {
            string path = TestSupport.CopySample(out string folder);
            if (change != null)
            {
                TestSupport.ChangeStore(path, change);
            }
            var choices = new ExportWindowViewModel(new ObservableCollection<string> { path }) { SelectedOption = option, DestinationPath = folder };
            await choices.Loading;
            return (choices, Path.Combine(folder, "NordeLix"));
        }

        /// <summary>
        /// Returns zero for a folder that was never created. An assertion of 0 therefore also
        /// passes when the export skipped the folder entirely.
        /// </summary>
        private static int Count(string folder, string pattern) => Directory.Exists(folder) ? Directory.GetFiles(folder, pattern).Length : 0;

        /// <summary>
        /// Counts the mbox separator lines, one per message, each beginning with the word From and
        /// a space.
        /// </summary>
        private static int FromLines(string mbox) => File.ReadAllLines(mbox).Count(l => l.StartsWith("From "));

        [AvaloniaFact]
        public async Task PstHoldsTheCheckedFoldersWithTheDemoCap()
        {
            var (choices, output) = await ChooseAsync(ExportOptions.PST);
            // Drafts is unchecked, so the exported root must list every other top-level folder,
            // including calendar, contacts, tasks and notes.
            choices.Nodes[0].Nodes.Single(n => n.Name == "Drafts").IsChecked = false;

            var window = await TestSupport.RunExportAsync(choices.BuildProgressViewModel());

            Assert.Equal(DialogResult.Ok, window.Result);
            using var stream = File.OpenRead(Directory.GetFiles(output, "sample_*.pst").Single());
            using var pst = PersonalStorage.FromStream(stream);
            var folders = pst.RootFolder.GetSubFolders();
            Assert.Equal(new[] { "Inbox", "Sent Items", "Calendar", "Contacts", "Tasks", "Notes" }, folders.Select(f => f.DisplayName));
            // Only 20 of the Inbox's 26 messages are written. The log's Skipped = 6 is the
            // difference.
            Assert.Equal(20, folders[0].ContentCount);
            Assert.Equal(3, folders[0].GetSubFolders().Single().ContentCount);
            Assert.Equal("IPF.Appointment", folders[2].ContainerClass);
            Assert.Contains("Exported Successfuly = 20, Skipped = 6", File.ReadAllText(Directory.GetFiles(output, "*.log").Single()));
        }

        [AvaloniaFact]
        public async Task EachMessageIsWrittenToItsOwnFileWithCalendarsAndContactsBeside()
        {
            var (choices, output) = await ChooseAsync(ExportOptions.EML);

            await TestSupport.RunExportAsync(choices.BuildProgressViewModel());

            string files = Path.Combine(output, "sample (EML)");
            Assert.Equal(20, Count(Path.Combine(files, "Inbox"), "*.eml"));
            Assert.Equal(3, Count(Path.Combine(files, "Inbox", "Projects"), "*.eml"));
            // Calendar items become .ics files and contacts become .vcf files, each in a folder
            // named after its source folder.
            Assert.Equal(10, Count(Path.Combine(files, "Calendar"), "*.ics"));
            Assert.Equal(3, Count(Path.Combine(files, "Contacts"), "*.vcf"));
            // Messages that share a subject get numbered names.
            Assert.True(File.Exists(Path.Combine(files, "Inbox", "Weekly report.eml")));
            Assert.True(File.Exists(Path.Combine(files, "Inbox", "Weekly report (1).eml")));
            Assert.Contains("Subject: Holiday schedule", File.ReadAllText(Path.Combine(files, "Inbox", "Holiday schedule.eml")));
        }

        [AvaloniaFact]
        public async Task TheDateFilterAndTheNamingConventionShapeTheFiles()
        {
            var (choices, output) = await ChooseAsync(ExportOptions.MSG);
            // Only messages dated within the 1st to the 13th are written, which is 7 from the
            // Inbox. Each name starts with the date in parentheses, followed by the subject.
            choices.IsDateFilterChecked = true;
            choices.StartDate = new DateTime(2026, 12, 1);
            choices.EndDate = new DateTime(2026, 12, 13);
            choices.NamingConvention = "Date(YYYY-MM-DD)+Subject";

            await TestSupport.RunExportAsync(choices.BuildProgressViewModel());

            string inbox = Path.Combine(output, "sample (MSG)", "Inbox");
            Assert.Equal(7, Count(inbox, "*.msg"));
            Assert.True(File.Exists(Path.Combine(inbox, "(2026-12-13) Holiday schedule.msg")));
        }

        [AvaloniaFact]
        public async Task ACheckedSubfolderOfAnUncheckedFolderIsExported()
        {
            var (choices, output) = await ChooseAsync(ExportOptions.EML);
            // Unchecking the store's root node clears the whole file, and then only Projects under
            // Inbox is checked again. Projects is still written inside an Inbox directory, but
            // Inbox gets no messages and Sent Items gets no directory.
            choices.Nodes[0].IsChecked = false;
            choices.Nodes[0].Nodes[0].Nodes.Single().IsChecked = true;

            await TestSupport.RunExportAsync(choices.BuildProgressViewModel());

            string inbox = Path.Combine(output, "sample (EML)", "Inbox");
            Assert.Equal(3, Count(Path.Combine(inbox, "Projects"), "*.eml"));
            Assert.Equal(0, Count(inbox, "*.eml"));
            Assert.False(Directory.Exists(Path.Combine(output, "sample (EML)", "Sent Items")));
        }

        [AvaloniaFact]
        public async Task SingleMboxHoldsEveryMailFolderOfAFile()
        {
            var (choices, output) = await ChooseAsync(ExportOptions.SingleMBOX);

            await TestSupport.RunExportAsync(choices.BuildProgressViewModel());

            // Inbox 20 (the cap), Projects 3, Sent Items 4, Drafts 2; calendars and contacts are left out.
            Assert.Equal(29, FromLines(Path.Combine(output, "sample (MBOX)", "sample.mbox")));
        }

        [AvaloniaFact]
        public async Task SeparateMboxWritesAFileAFolderWithSubfoldersInSbd()
        {
            var (choices, output) = await ChooseAsync(ExportOptions.SeparateMBOX);

            await TestSupport.RunExportAsync(choices.BuildProgressViewModel());

            string files = Path.Combine(output, "sample (MBOX)");
            // Each mail folder becomes its own .mbox at the top level. Subfolders go into a
            // sibling directory named after the parent with .sbd added, as Projects does under
            // Inbox.sbd.
            Assert.Equal(new[] { "Drafts.mbox", "Inbox.mbox", "Sent Items.mbox" }, Directory.GetFiles(files).Select(Path.GetFileName).Order());
            Assert.Equal(20, FromLines(Path.Combine(files, "Inbox.mbox")));
            Assert.Equal(3, FromLines(Path.Combine(files, "Inbox.sbd", "Projects.mbox")));
        }

        [AvaloniaFact]
        public async Task SeparateMboxReachesACheckedFolderBelowUncheckedOnes()
        {
            // Adds an Archive folder under Projects holding one copied message. This gives a
            // checked folder two levels below unchecked ones.
            var (choices, output) = await ChooseAsync(ExportOptions.SeparateMBOX, root =>
            {
                var projects = root.GetSubFolders()[0].GetSubFolders().Single();
                projects.AddSubFolder("Archive").AddMessage(projects.EnumerateMapiMessages().First());
            });
            choices.Nodes[0].IsChecked = false;
            choices.Nodes[0].Nodes[0].Nodes.Single().Nodes.Single().IsChecked = true;

            await TestSupport.RunExportAsync(choices.BuildProgressViewModel());

            string files = Path.Combine(output, "sample (MBOX)");
            // Only Archive produces an mbox. Inbox and Projects contribute just the .sbd
            // directories that lead to it.
            Assert.Equal(new[] { "Archive.mbox" }, Directory.GetFiles(files, "*.mbox", SearchOption.AllDirectories).Select(Path.GetFileName));
            Assert.Equal(1, FromLines(Path.Combine(files, "Inbox.sbd", "Projects.sbd", "Archive.mbox")));
        }

        [AvaloniaFact]
        public async Task AbortCancelsTheExport()
        {
            var (choices, output) = await ChooseAsync(ExportOptions.EML);
            var progress = choices.BuildProgressViewModel();

            // The callback clicks Abort in the progress window while the export is still running.
            // The window then ends with an Error result, and fewer than the capped 20 Inbox files
            // exist.
            var window = await TestSupport.RunExportAsync(progress, w => TestSupport.Click(w.GetLogicalDescendants().OfType<Button>().Single(b => (b.Content as string) == "Abort")));

            Assert.Equal(DialogResult.Error, window.Result);
            Assert.True(progress.IsCancelled);
            Assert.Contains("Cancelled By User", File.ReadAllText(Directory.GetFiles(output, "*.log").Single()));
            Assert.True(Count(Path.Combine(output, "sample (EML)", "Inbox"), "*.eml") < 20);
        }

        [AvaloniaFact]
        public async Task AnExportThatFailsIsLoggedAndClosesItsWindow()
        {
            var (choices, output) = await ChooseAsync(ExportOptions.EML);
            // The store can no longer be read when the export opens it.
            await File.WriteAllTextAsync(choices.Nodes[0].File, "{ not a store");

            var window = await TestSupport.RunExportAsync(choices.BuildProgressViewModel());

            // The tree was built while the store was still readable, so the failure only appears
            // once the export reopens the file. Any result other than Ok passes.
            Assert.NotEqual(DialogResult.Ok, window.Result);
            Assert.Contains("Error", File.ReadAllText(Directory.GetFiles(output, "*.log").Single()));
        }
    }
}
