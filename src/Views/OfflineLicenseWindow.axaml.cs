using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TLL;
using TorveBex.Helpers.Enums;

namespace TorveBex.Views
{
    public partial class OfflineLicenseWindow : Window
    {
        private readonly TLLInterface _tlli;

        public DialogResult Result { get; set; }

        public OfflineLicenseWindow(TLLInterface tlli)
        {
            InitializeComponent();
            _tlli = tlli;
        }

        private async void BrowseButton_Click(object? sender, RoutedEventArgs e)
        {
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Choose the licence file" });
            if (files.Count > 0)
            {
                FileBox.Text = files[0].TryGetLocalPath();
            }
        }

        private async void ActivateButton_Click(object? sender, RoutedEventArgs e)
        {
            string path = FileBox.Text?.Trim() ?? "";
            if (path.Length == 0 || !System.IO.File.Exists(path))
            {
                await MessageBox.ShowAsync(this, "Please choose the licence file.", "Message", false, "OK");
                return;
            }
            bool activated = _tlli.ActivateOffline(path, out string message);
            Result = activated ? DialogResult.Ok : DialogResult.Error;
            await ActivateWindow.ShowAnswerAsync(this, activated, message);
        }

        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
