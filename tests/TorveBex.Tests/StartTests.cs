/*
 * Covers start-up. It checks how the mail tree is filled from a store, the settings file that
 * remembers the last opened path, a broken last file at launch, and how a message box affects its
 * owner window. Stores are copied per test, and each settings file sits beside its copy, so no
 * test reads another's state.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TorveBex.Services;
using TorveBex.ViewModels;
using TorveBex.Views;
using Xunit;

namespace TorveBex.Tests
{
    public class StartTests
    {
        [AvaloniaFact]
        public async Task OpeningAStoreFillsTheMailTreeWithoutExcludedFoldersAndSelectsInbox()
        {
            string path = TestSupport.CopySample(out string folder);
            // Adds two extra top-level folders to the copy before it is opened. The expected list
            // shows Files hidden and Tax Files kept, while calendar, contacts and the other
            // non-mail folders stay out of the mail tree.
            TestSupport.ChangeStore(path, root => { root.AddSubFolder("Files"); root.AddSubFolder("Tax Files"); });
            var viewModel = new MailViewModel(new OSTDataService(), new SettingsService(Path.Combine(folder, "settings.json")));

            await viewModel.PopulateTree(path);

            var root = Assert.Single(viewModel.Nodes);
            Assert.Equal("sample", root.Name);
            // Only a whole excluded name hides a folder.
            Assert.Equal(new[] { "Inbox", "Sent Items", "Drafts", "Tax Files" }, root.Nodes.Select(n => n.Name));
            Assert.Equal("Projects", Assert.Single(root.Nodes[0].Nodes).Name);
            Assert.Equal("Inbox", viewModel.SelectedNode.Name);
            // ItemCount is the Inbox's full 26, not the 20 shown on the first page.
            Assert.Equal(26, viewModel.SelectedNode.ItemCount);
        }

        [AvaloniaFact]
        public async Task TheLastOpenedFileIsSavedReadAndCleared()
        {
            TestSupport.CopySample(out string folder);
            // The settings file sits in a subfolder that does not exist yet, and reading before
            // any save gives null.
            var settings = new SettingsService(Path.Combine(folder, "sub", "settings.json"));
            Assert.Null(await settings.GetLastOpenedFilePathAsync());

            await settings.SaveLastOpenedFilePathAsync("/data/mail.ost");
            // A second service on the same path reads the saved value back, so it was written to
            // the file rather than only held in memory.
            Assert.Equal("/data/mail.ost", await new SettingsService(Path.Combine(folder, "sub", "settings.json")).GetLastOpenedFilePathAsync());

            // Saving null clears the stored path, and the next read gives null again.
            await settings.SaveLastOpenedFilePathAsync(null!);
            Assert.Null(await settings.GetLastOpenedFilePathAsync());
        }

        [AvaloniaFact]
        public async Task AFileThatFailsToOpenIsNotKeptAmongTheOpenFiles()
        {
            TestSupport.CopySample(out string folder);
            string broken = Path.Combine(folder, "broken.ost");
            await File.WriteAllTextAsync(broken, "{ not a store");
            var settings = new SettingsService(Path.Combine(folder, "settings.json"));
            // The unreadable file is stored as the last opened path, so showing the window tries
            // to load it.
            await settings.SaveLastOpenedFilePathAsync(broken);
            var viewModel = new MainWindowViewModel(new OSTDataService(), settings);
            var window = new MainWindow { DataContext = viewModel };

            window.Show();

            Assert.Contains("Failed to load OST file", (await TestSupport.AnswerMessageBoxAsync(window)).Text);
            // Once the load has failed and its message has been answered, the path is not kept in
            // PstFilePaths.
            Assert.Empty(viewModel.PstFilePaths);
            window.Close();
        }

        [AvaloniaFact]
        public async Task AMessageBoxClosedByTheWindowAnswersNoneAndFreesItsOwner()
        {
            var ownerViewModel = new MainWindowViewModel();
            var owner = new Window { DataContext = ownerViewModel };
            owner.Show();

            // The answer task is not awaited yet, so the box stays open while its effect on the
            // owner is checked.
            var answer = MessageBox.ShowAsync(owner, "Text", "Title", false, "OK");
            var box = owner.OwnedWindows.OfType<MessageBox>().Single();
            // The box takes the theme's window style, as any other window does.
            Assert.Equal(owner.FontSize, box.FontSize);
            // While the box is open, the owner's view model reports IsSelectable as false. Closing
            // the box through the window, not a button, restores it.
            Assert.False(ownerViewModel.IsSelectable);
            box.Close();

            // WaitAsync caps the wait at ten seconds, so a box whose task never completes fails
            // the test instead of hanging it.
            Assert.Equal(MessageBox.MessageBoxResult.None, await answer.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.True(ownerViewModel.IsSelectable);
            owner.Close();
        }
    }
}
