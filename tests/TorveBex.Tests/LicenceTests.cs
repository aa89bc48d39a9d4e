/*
 * Opens the main window in demo mode and takes both the online and the offline activation dialog
 * through a refused activation. The text of each resulting message box is checked, and the program
 * must still be a demo afterwards. Both dialogs receive the main window's tlli object, so the
 * final IsActivated check covers whatever either dialog did to it.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using TorveBex.Helpers.Enums;
using TorveBex.Views;
using Xunit;

namespace TorveBex.Tests
{
    public class LicenceTests
    {
        /// <summary>
        /// Matches a button by its string content. If two buttons carry the same label, the first
        /// one in the logical tree is taken.
        /// </summary>
        private static Button ButtonOf(Window window, string content) => window.GetLogicalDescendants().OfType<Button>().First(b => (b.Content as string) == content);

        [AvaloniaFact]
        public async Task OnlineAndOfflineActivationAreRefusedAndTheProgramStaysADemo()
        {
            var main = new MainWindow();
            main.Show();
            Assert.True(main.IsDemo);

            var online = new ActivateWindow(main.tlli);
            _ = online.ShowDialog(main);
            TestSupport.Click(ButtonOf(online, "Activate"));
            // Clicking Activate with an empty key only asks for a key. The refusal appears only
            // once a key has been typed.
            Assert.Contains("enter the licence key", (await TestSupport.AnswerMessageBoxAsync(online)).Text);
            online.GetLogicalDescendants().OfType<TextBox>().Single().Text = "ABCD-1234-EFGH-5678";
            TestSupport.Click(ButtonOf(online, "Activate"));
            Assert.Contains("refused", (await TestSupport.AnswerMessageBoxAsync(online)).Text);
            Assert.NotEqual(DialogResult.Ok, online.Result);
            online.Close();

            // Writes a file in the temp folder whose text is not a licence. The offline dialog
            // gets a real path to read and must refuse its contents.
            string licenceFile = Path.Combine(Path.GetTempPath(), "made-up.lic");
            await File.WriteAllTextAsync(licenceFile, "not a licence");
            var offline = new OfflineLicenseWindow(main.tlli);
            _ = offline.ShowDialog(main);
            offline.GetLogicalDescendants().OfType<TextBox>().Single().Text = licenceFile;
            TestSupport.Click(ButtonOf(offline, "Activate"));
            Assert.Contains("refused", (await TestSupport.AnswerMessageBoxAsync(offline)).Text);
            Assert.NotEqual(DialogResult.Ok, offline.Result);
            offline.Close();

            Assert.False(main.tlli.IsActivated());
            Assert.True(App.IsDemo);
            main.Close();
        }
    }
}
