using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TorveBex.ViewModels;

namespace TorveBex.Views
{
    public partial class SearchMailWindow : Window
    {
        public SearchMailWindow()
        {
            InitializeComponent();
        }

        private async void SearchButton_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is not SearchMailViewModel viewModel)
                {
                    return;
                }
                if (string.IsNullOrWhiteSpace(viewModel.SearchText))
                {
                    await MessageBox.ShowAsync(this, "Please enter the text to search for!", "Message", false, "OK");
                    return;
                }
                if (await viewModel.SearchAsync() == 0)
                {
                    await MessageBox.ShowAsync(this, "No messages hold that text.", "Message", false, "OK");
                }
            }
            catch (System.Exception ex)
            {
                await MessageBox.ShowAsync(this, ex.Message, "Error", false, "OK");
            }
        }

        private async void BrowseButton_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is SearchMailViewModel viewModel)
            {
                viewModel.DestinationPath = await ExportWindow.PickFolderAsync(this) ?? viewModel.DestinationPath;
            }
        }

        private async void ExportButton_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not SearchMailViewModel viewModel)
            {
                return;
            }
            if (!viewModel.Results.Any(r => r.IsSelected))
            {
                await MessageBox.ShowAsync(this, "Please search and select the messages to export!", "Message", false, "OK");
                return;
            }
            if (string.IsNullOrWhiteSpace(viewModel.DestinationPath))
            {
                await MessageBox.ShowAsync(this, "Please select the destination folder!", "Message", false, "OK");
                return;
            }
            await ExportWindow.RunExportAsync(this, viewModel.BuildProgressViewModel());
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
