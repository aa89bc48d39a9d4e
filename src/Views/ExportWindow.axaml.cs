/*
 * Code-behind for the export dialog. Browse fills the destination from a folder picker. Export
 * waits for the folder trees to finish loading, checks that a destination and at least one folder
 * are chosen, then opens the progress window through RunExportAsync. PickFolderAsync and
 * RunExportAsync are internal static and take the owner window as an argument. Any exception on
 * the export path is shown in an error box.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using TorveBex.Helpers.Enums;
using TorveBex.ViewModels;

namespace TorveBex.Views
{
    public partial class ExportWindow : Window
    {
        public ExportWindow()
        {
            InitializeComponent();
        }

        private async void BrowseButton_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is ExportWindowViewModel viewModel)
            {
                // A cancelled picker returns null, which keeps the previous path.
                viewModel.DestinationPath = await PickFolderAsync(this) ?? viewModel.DestinationPath;
            }
        }

        internal static async Task<string?> PickFolderAsync(Window window)
        {
            var folders = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = "Choose the destination folder" });
            // Only the first chosen folder is used. A folder without a local path also gives null.
            return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
        }

        private async void ExportButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is not ExportWindowViewModel viewModel)
                {
                    return;
                }
                // Waits for tree loading so that HasCheckedFolder sees every file's folders, and
                // so that any loading error reaches the catch below.
                await viewModel.Loading;
                if (string.IsNullOrWhiteSpace(viewModel.DestinationPath))
                {
                    await MessageBox.ShowAsync(this, "Please select the destination folder!", "Message", false, "OK");
                    return;
                }
                if (!viewModel.HasCheckedFolder)
                {
                    await MessageBox.ShowAsync(this, "Please select at least one folder to export!", "Message", false, "OK");
                    return;
                }
                await RunExportAsync(this, viewModel.BuildProgressViewModel());
            }
            catch (System.Exception ex)
            {
                await MessageBox.ShowAsync(this, ex.Message, "Error", false, "OK");
            }
        }

        /// <summary>
        /// Runs ProgressWindow over the given choices and says how the export ended.
        /// </summary>
        internal static async Task RunExportAsync(Window owner, ExportProgressViewModel progressViewModel)
        {
            var progressWindow = new ProgressWindow { DataContext = progressViewModel };
            // ShowDialog returns only after the progress window closes, so Result and IsCancelled
            // are final when they are read.
            await progressWindow.ShowDialog(owner);
            // On success the message names the output subfolder under the destination. Otherwise
            // IsCancelled separates a user cancel from an export that stopped.
            string text = progressWindow.Result == DialogResult.Ok
                ? "Export completed! The files are in " + System.IO.Path.Combine(progressViewModel.DestinationPath, "NordeLix")
                : progressViewModel.IsCancelled ? "The export was cancelled." : "The export stopped: see the log in the destination folder.";
            await MessageBox.ShowAsync(owner, text, "Message", false, "OK");
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
