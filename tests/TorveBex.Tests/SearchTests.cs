/*
 * Builds a search view model over the node tree of a loaded mail view, runs searches with it, and
 * exports the selected results in several formats. OpenAsync returns the search model with its
 * destination set to the copy's folder, plus the subfolder where exports land. Each result carries
 * a sender, a folder name, a subject and a selection flag. The export tests rely on the selection
 * flag and the subject.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Headless.XUnit;
using Aspose.Email.Storage.Pst;
using TorveBex.Services;
using TorveBex.ViewModels;
using Xunit;

namespace TorveBex.Tests
{
    public class SearchTests
    {
        private static async Task<(SearchMailViewModel Search, string Folder)> OpenAsync()
        {
            string path = TestSupport.CopySample(out string folder);
            var mail = new MailViewModel(new OSTDataService(), new SettingsService(Path.Combine(folder, "settings.json")));
            await mail.PopulateTree(path);
            return (new SearchMailViewModel(mail.Nodes) { DestinationPath = folder }, Path.Combine(folder, "NordeLix"));
        }

        [AvaloniaFact]
        public async Task SearchMatchesSubjectSenderAndRecipientsIgnoringCaseInSubfoldersToo()
        {
            var (search, _) = await OpenAsync();

            // Mixed case in both the name part and the domain still matches three messages, all
            // from one sender.
            search.SearchText = "LUCAS.meyer@EXAMPLE";
            Assert.Equal(3, await search.SearchAsync());
            Assert.All(search.Results, r => Assert.Equal("Lucas Meyer", r.Sender));

            // Emma sent three messages and is copied on a fourth.
            search.SearchText = "emma brown";
            Assert.Equal(4, await search.SearchAsync());

            search.SearchText = "project atlas";
            await search.SearchAsync();
            // Both hits come from the Projects subfolder, so subfolders are searched along with
            // the top-level folders.
            Assert.Equal(new[] { "Projects", "Projects" }, search.Results.Select(r => r.FolderName));

            search.SearchText = "synchronization";
            // A word found in no searched field returns a count of zero.
            Assert.Equal(0, await search.SearchAsync());
        }

        [AvaloniaFact]
        public async Task SearchResultsExportToPstAndMbox()
        {
            var (search, output) = await OpenAsync();
            search.SearchText = "maria";
            Assert.Equal(7, await search.SearchAsync());
            // One of the 7 results is deselected, so each export below holds 6 messages.
            search.Results[0].IsSelected = false;

            search.SelectedFormat = "PST";
            await TestSupport.RunExportAsync(search.BuildProgressViewModel());
            using (var stream = File.OpenRead(Directory.GetFiles(output, "Search Result_*.pst").Single()))
            using (var pst = PersonalStorage.FromStream(stream))
            {
                // The results are written into a single folder named Search Result inside the new
                // store.
                var folder = pst.RootFolder.GetSubFolders().Single();
                Assert.Equal("Search Result", folder.DisplayName);
                Assert.Equal(6, folder.ContentCount);
            }

            search.SelectedFormat = "MBOX";
            await TestSupport.RunExportAsync(search.BuildProgressViewModel());
            Assert.Equal(6, File.ReadAllLines(Directory.GetFiles(output, "Search Result_*.mbox").Single()).Count(l => l.StartsWith("From ")));
        }

        [AvaloniaFact]
        public async Task ASearchResultThatFailsToSaveDoesNotStopTheOthers()
        {
            var (search, output) = await OpenAsync();
            search.SearchText = "maria";
            await search.SearchAsync();
            search.SelectedFormat = "EML";
            // A folder already holds the first message's file name, so that one cannot be written.
            Directory.CreateDirectory(Path.Combine(output, "Search Result", search.Results[0].Subject + ".eml"));

            await TestSupport.RunExportAsync(search.BuildProgressViewModel());

            // Six of the seven results are written. The blocked one is logged as Failed = 1, and
            // saving carries on past it.
            Assert.Equal(6, Directory.GetFiles(Path.Combine(output, "Search Result"), "*.eml").Length);
            Assert.Contains("Exported Successfuly = 6, Failed = 1", File.ReadAllText(Directory.GetFiles(output, "*.log").Single()));
        }
    }
}
