/*
 * Handles the mail view's context menu, list paging and clear button. A tree node's menu either
 * opens an export dialog for that node's file or removes the file from the main window's path
 * list. Removal and the clear button both go through the main window's view model, then call
 * ClearTree, and RefreshTree after removal, showing any exception in a message box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TorveBex.Models;
using TorveBex.ViewModels;

namespace TorveBex.Views;

public partial class MailView : UserControl
{
    private async void ExportMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var window = TopLevel.GetTopLevel(this) as MainWindow;
        if (sender is MenuItem { DataContext: TreeNode node })
        {
            // Nodes without a file path open no dialog.
            if (string.IsNullOrEmpty(node.File))
            {
                return;
            }
            // The export view model takes a collection, so the single file is wrapped in a
            // one-item list.
            List<string> pstFiles = new List<string> { node.File };
            var exportWindow = new ExportWindow
            {
                DataContext = new ExportWindowViewModel(new ObservableCollection<string>(pstFiles))
            };
            await exportWindow.ShowDialog(window);
        }
    }
    private async void RemoveNode_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { DataContext: TreeNode node })
        {
            var window = TopLevel.GetTopLevel(this) as MainWindow;
            try
            {
                // Only a file already in the path list is removed; any other node leaves
                // everything unchanged.
                if (window.DataContext is MainWindowViewModel mainViewModel && mainViewModel.PstFilePaths.Contains(node.File))
                {
                    mainViewModel.PstFilePaths.Remove(node.File);
                    await ClearTree(mainViewModel);
                    await RefreshTree(mainViewModel);
                }
            }
            catch (Exception ex)
            {
                await MessageBox.ShowAsync(window, ex.Message, "Error", false, "OK");
            }
        }
    }
    /// <summary>
    /// Reaching the end of the list loads the next page.
    /// </summary>
    private async void ListView_ScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // ExtentDelta.Y of zero skips events caused by content growing, Offset.Y above zero skips
        // the top, and the minus one allows rounding: offset 900 plus viewport 100 reaches extent
        // 1000.5 less one.
        if (e.Source is ScrollViewer scroll && DataContext is MailViewModel viewModel && !viewModel.IsLoading &&
            e.ExtentDelta.Y == 0 && scroll.Offset.Y > 0 && scroll.Offset.Y + scroll.Viewport.Height >= scroll.Extent.Height - 1)
        {
            // IsLoading stays set during the await, so scroll events that arrive meanwhile start
            // no second load.
            viewModel.IsLoading = true;
            await viewModel.LoadMoreCommand();
            viewModel.IsLoading = false;
        }
    }
    private async void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        var window = TopLevel.GetTopLevel(this) as MainWindow;
        try
        {
            if (window.DataContext is MainWindowViewModel mainViewModel)
            {
                mainViewModel.PstFilePaths.Clear();
                await ClearTree(mainViewModel);
            }
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync(window, ex.Message, "Error", false, "OK");
        }
    }
}
