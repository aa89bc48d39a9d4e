/*
 * Licence activation dialog. The entered key is trimmed and must not be empty; it is then passed
 * to the licence object's online activation. The outcome is stored in Result for the opener, and
 * the returned message is shown. ShowAnswerAsync is internal static, so other windows can report
 * an answer the same way.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TLL;
using TorveBex.Helpers.Enums;

namespace TorveBex.Views
{
    public partial class ActivateWindow : Window
    {
        private readonly TLLInterface _tlli;

        public DialogResult Result { get; set; }

        public ActivateWindow(TLLInterface tlli)
        {
            InitializeComponent();
            _tlli = tlli;
        }

        private async void ActivateButton_Click(object? sender, RoutedEventArgs e)
        {
            string key = KeyBox.Text?.Trim() ?? "";
            // A blank key sends nothing and leaves Result unchanged.
            if (key.Length == 0)
            {
                await MessageBox.ShowAsync(this, "Please enter the licence key.", "Message", false, "OK");
                return;
            }
            // The activation call is synchronous, so the window waits on it before showing
            // anything.
            bool activated = _tlli.ActivateOnline(key, out string message);
            // A failed attempt sets Error but leaves the window open, so another key can be tried.
            Result = activated ? DialogResult.Ok : DialogResult.Error;
            await ShowAnswerAsync(this, activated, message);
        }

        /// <summary>
        /// Shows the licence library's answer, and closes the window once it has activated.
        /// </summary>
        internal static async Task ShowAnswerAsync(Window window, bool activated, string message)
        {
            await MessageBox.ShowAsync(window, message, activated ? "Activated" : "Activation failed", false, "OK");
            if (activated)
            {
                window.Close();
            }
        }

        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
