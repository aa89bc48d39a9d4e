using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using TorveBex.Services;
using TorveBex.ViewModels;
using Xunit;

namespace TorveBex.Tests
{
    public class StartTests
    {
        [AvaloniaFact]
        public async Task OpeningAStoreFillsTheMailTreeWithoutExcludedFoldersAndSelectsInbox()
        {
            string path = TestSupport.CopySample(out string folder);
            var viewModel = new MailViewModel(new OSTDataService(), new SettingsService(Path.Combine(folder, "settings.json")));

            await viewModel.PopulateTree(path);

            var root = Assert.Single(viewModel.Nodes);
            Assert.Equal("sample", root.Name);
            Assert.Equal(new[] { "Inbox", "Sent Items", "Drafts" }, root.Nodes.Select(n => n.Name));
            Assert.Equal("Projects", Assert.Single(root.Nodes[0].Nodes).Name);
            Assert.Equal("Inbox", viewModel.SelectedNode.Name);
            Assert.Equal(26, viewModel.SelectedNode.ItemCount);
        }

        [AvaloniaFact]
        public async Task TheLastOpenedFileIsSavedReadAndCleared()
        {
            TestSupport.CopySample(out string folder);
            var settings = new SettingsService(Path.Combine(folder, "sub", "settings.json"));
            Assert.Null(await settings.GetLastOpenedFilePathAsync());

            await settings.SaveLastOpenedFilePathAsync("/data/mail.ost");
            Assert.Equal("/data/mail.ost", await new SettingsService(Path.Combine(folder, "sub", "settings.json")).GetLastOpenedFilePathAsync());

            await settings.SaveLastOpenedFilePathAsync(null!);
            Assert.Null(await settings.GetLastOpenedFilePathAsync());
        }
    }
}
