/*
 * Code-behind for the mail view, which opens OST files and handles the buttons and menus for
 * browsing, searching, exporting and saving messages. OpenFile records a path in the main window
 * view model's PstFilePaths, then ClearTree empties the folder trees of the mail, calendar,
 * contact, task and note view models and RefreshTree rebuilds each of them from every recorded
 * path. Selecting a folder reloads its message list, and selecting a message loads its file
 * attachments. Saving, opening and printing are gated by a demo flag that starts true and is
 * copied from the main window once the view has loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Metadata;
using Avalonia.Platform.Storage;
using TorveBex.Helpers;
using TorveBex.Helpers.Enums;
using TorveBex.Models;
using TorveBex.ViewModels;
using Aspose.Email;
using Aspose.Email.Mapi;

namespace TorveBex.Views
{
    public partial class MailView : UserControl
    {
        /// <summary>
        /// Starts true, so demo-gated actions stay blocked until the Loaded handler copies the main
        /// window's flag; the same value is also pushed into the view model.
        /// </summary>
        public bool IsDemo = true;
        /// <summary>
        /// Resolves the hosting window on each read, so it is null while the control is detached;
        /// the error dialogs use it as their owner.
        /// </summary>
        Window? HostWindow => TopLevel.GetTopLevel(this) as Window;
        public MailView()
        {
            InitializeComponent();
            // Runs once the control is in the visual tree, because the main window and DataContext
            // cannot be reached from the constructor.
            Loaded += async (sender, e) =>
            {
                MainWindow mainWindow = TopLevel.GetTopLevel(this) as MainWindow;
                if (mainWindow != null)
                {
                    IsDemo = mainWindow.IsDemo;
                    MailViewModel viewModel = DataContext as MailViewModel;
                    if (viewModel != null)
                    {
                        viewModel.IsDemo = IsDemo;
                        // The saved last-opened path is the default; a command-line argument
                        // ending in .ost replaces it below.
                        string lastOpenedFile = await viewModel._settingsService.GetLastOpenedFilePathAsync();
                        string[] args = Environment.GetCommandLineArgs();
                        if(args.Length > 1)
                        {
                            // The extension check ignores case, so "Mail.OST" is accepted;
                            // arguments past the first are not looked at.
                            if (args[1].ToLower().EndsWith(".ost"))
                            {
                                lastOpenedFile = args[1];
                            }
                        }
                        // A stale saved path to a file that no longer exists is skipped here
                        // rather than passed to OpenFile.
                        if (!string.IsNullOrEmpty(lastOpenedFile) && File.Exists(lastOpenedFile))
                        {
                            await OpenFile(lastOpenedFile);
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Lets the user pick one or more OST files and opens each one in turn.
        /// </summary>
        private async void OpenFileButton_Click(object sender, RoutedEventArgs e)
        {
            var topLevel = TopLevel.GetTopLevel(App.TopLevel);
            if (topLevel != null)
            {
                var storageProvider = topLevel.StorageProvider;
                var filePickerOptions = new FilePickerOpenOptions
                {
                    Title = "Open OST File",
                    FileTypeFilter = new List<FilePickerFileType>
            {
                new FilePickerFileType("OST File")
                {
                    // Both spellings are listed so pickers that match patterns case-sensitively
                    // still show upper-case files.
                    Patterns = new[] { "*.ost", "*.OST" },
                    MimeTypes = new[] { "application/octet-stream" }
                }
            },
                    AllowMultiple = true
                };

                var result = await storageProvider.OpenFilePickerAsync(filePickerOptions);
                if (result.Count > 0)
                {
                    foreach (var file in result)
                    {
                        // The storage item gives a file URI, so its path is unescaped first; for
                        // example "My%20Mail.ost" becomes "My Mail.ost".
                        var filePath = Uri.UnescapeDataString(file.Path.AbsolutePath);
                        // Opened one at a time and awaited, so each call clears and rebuilds the
                        // trees for every path recorded so far.
                        await OpenFile(filePath);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the export dialog over all currently loaded file paths, or shows a prompt when
        /// none are loaded.
        /// </summary>
        private async void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow mainWindow = TopLevel.GetTopLevel(this) as MainWindow;
            try
            {
                if (mainWindow.DataContext is MainWindowViewModel mainViewModel)
                {
                    if (mainViewModel.PstFilePaths.Count <= 0)
                    {
                        await MessageBox.ShowAsync(mainWindow, "Please click on open button to select the folder!", "Message", false, "OK");
                        return;
                    }
                    // The export view model gets the main view model's path collection itself, not
                    // a filtered list.
                    var exportViewModel = new ExportWindowViewModel(mainViewModel.PstFilePaths);
                    var dialog = new ExportWindow{DataContext = exportViewModel};
                   await dialog.ShowDialog(mainWindow);
                }
            }
            catch (Exception ex)
            {
                await MessageBox.ShowAsync(mainWindow, ex.Message, "Error", false, "OK");
            }
            
        }
        private async void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the upgrade page through the helper.
            await FileHelper.OpenUrl("https://www.vendor.example/free-ost-viewer/upgrade.php");
        }
        /// <summary>
        /// Shows the activation dialog; on an OK result the main window is flagged to exit and
        /// closed.
        /// </summary>
        private async void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow mainWindow = TopLevel.GetTopLevel(this) as MainWindow;
            if (mainWindow != null)
            {
                ActivateWindow dialog = new ActivateWindow(mainWindow.tlli);
                await dialog.ShowDialog(mainWindow);
                if (dialog.Result == DialogResult.Ok)
                {
                    mainWindow.Exit = true;
                    mainWindow.Close();
                }
            }
        }
        private async void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow parent = TopLevel.GetTopLevel(this) as MainWindow;
            if (parent != null)
            {
                AboutWindow dialog = new AboutWindow();
                await dialog.ShowDialog(parent);
            }
        }
        private void SoftwareGuideButton_Click(object sender, RoutedEventArgs e) 
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://www.vendor.example/free-ost-viewer/how-it-works.php",
                    UseShellExecute = true
                });
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Offline activation sets the main window's Exit flag on OK but, unlike online activation,
        /// does not close the window here.
        /// </summary>
        private async void OfflineActivationButton_Click(object sender, RoutedEventArgs e)
        {
            MainWindow mainWindow = TopLevel.GetTopLevel(this) as MainWindow;
            if (mainWindow != null)
            {
                OfflineLicenseWindow dialog = new OfflineLicenseWindow(mainWindow.tlli);
                await dialog.ShowDialog(mainWindow);
                if (dialog.Result == DialogResult.Ok)
                {
                    mainWindow.Exit = true;
                }
            }
        }
        /// <summary>
        /// Resets paging, the message lists and the quick filters, then loads the first batch for
        /// the newly selected folder.
        /// </summary>
        private async void TreeView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is MailViewModel viewModel && viewModel.SelectedNode != null)
            {
                viewModel.IsLoading = true;
                viewModel.LoadIndex = 0;
                viewModel.Messages.Clear();
                viewModel.FilteredMessages.Clear();
                viewModel.IsUnreadChecked = false;
                viewModel.IsHasAttachmentsChecked = false;
                viewModel.FilterText = "";
                await viewModel.LoadMoreCommand();
                // First message and HasMessages are set only while LoadIndex is still at or below
                // 20 after that first load.
                if (viewModel.LoadIndex <= 20)
                {
                    // OfType skips group header rows, so the first real message is selected.
                    viewModel.SelectedMessage = viewModel.FilteredMessages.OfType<MessageInfo>().FirstOrDefault();
                    
                    viewModel.HasMessages = viewModel.FilteredMessages.Count > 0;
                }
                viewModel.IsLoading = false;
            }    
        }
        /// <summary>
        /// Shows the selected message and lists its attachments, skipping inline ones.
        /// </summary>
        private async void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {           
            try
            {
                if(ListView.SelectedItem is GroupHeaderItem )
                {
                    // A group header cannot be opened, so selection moves to the item just after
                    // it; the code below then reads the new SelectedItem.
                    ListView.SelectedIndex++;
                }
                if (DataContext is MailViewModel viewModel)
                {
                    // Cleared first, so a message without attachments, or a header row, leaves the
                    // list empty.
                    viewModel.Attachments.Clear();
                    var selectedMessage = ListView.SelectedItem as MessageInfo;
                    if (selectedMessage != null)
                    {
                        viewModel.SelectedMessage = selectedMessage;
                        if (selectedMessage.HasAttachment)
                        {
                            // Attachments are fetched again from the selected folder's file by
                            // entry id.
                            foreach (var attachment in await PSTHelper.FetchAttachmentsAsync(viewModel.SelectedNode?.File, selectedMessage.EntryId))
                            {
                                // Inline attachments and those with a content id are embedded body
                                // parts, so only attachments without either are shown.
                                if (!attachment.IsInline && attachment.Properties[KnownPropertyList.AttachContentId] == null)
                                {
                                    viewModel.Attachments.Add(attachment);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                await MessageBox.ShowAsync(HostWindow, ex.Message, "Error", false, "OK");
            }
        }

        /// <summary>
        /// Clicking the search border opens the flyout attached to it.
        /// </summary>
        private void SearchBorder_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Show flyout when border is clicked
            if (sender is Control control)
            {
                Avalonia.Controls.Primitives.FlyoutBase.ShowAttachedFlyout(control);
            }
        }

        /// <summary>
        /// Saves the attachment carried by the menu item's CommandParameter and opens it, unless
        /// the demo flag is set.
        /// </summary>
        private async void OpenAttachment_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if(IsDemo)
                {
                    await MessageBox.ShowAsync(HostWindow, "Please purchase a suitable license to use this feature.", "Message", false, "OK");
                    return;
                }
                if (sender is not MenuItem menuItem)
                    return;
                if (menuItem.CommandParameter is not MapiAttachment message)
                    return;
                await FileHelper.SaveAndOpenAttachment(message);

            }
            catch (Exception ex)
            {
                await MessageBox.ShowAsync(HostWindow, ex.Message, "Error", false, "OK");
            }
        }
        /// <summary>
        /// Lets the user pick a target file and writes the attachment to it, unless the demo flag
        /// is set.
        /// </summary>
        private async void SaveAttachment_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (IsDemo)
                {
                    await MessageBox.ShowAsync(HostWindow, "Please purchase a suitable license to use this feature.", "Message", false, "OK");
                    return;
                }
                var topLevel = TopLevel.GetTopLevel(App.TopLevel);
                if (sender is not MenuItem menuItem)
                    return;
                if (menuItem.CommandParameter is not MapiAttachment attachment)
                    return;

                // The file-type filter is built from the attachment's own name: "report.pdf" gives
                // ".pdf", a "PDF File" choice and the pattern "*.pdf".
                var extension = Path.GetExtension(attachment.FileName);

                var storageProvider = topLevel.StorageProvider;
                var result = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Save Attachment",
                    SuggestedFileName = attachment.FileName,
                    DefaultExtension = extension,
                    ShowOverwritePrompt = true,
                    FileTypeChoices = new List<FilePickerFileType>
                {
                    new FilePickerFileType($"{extension.TrimStart('.').ToUpper()} File")
                    {
                        Patterns = new[] { $"*{extension}" },
                        MimeTypes = new[] { attachment.MimeTag }
                    }
                }
                });

                // A null result means the picker was cancelled, so nothing is written.
                if (result != null)
                {
                    await using var stream = await result.OpenWriteAsync();
                    attachment.Save(stream);
                }
            }
            catch (Exception ex)
            {
                await MessageBox.ShowAsync(HostWindow, ex.Message, "Error", false, "OK");
            }
        }

        /// <summary>
        /// Saves the message from the menu's CommandParameter in the format the user picks. This
        /// handler checks App.IsDemo, not the view's IsDemo field.
        /// </summary>
        private async void SaveMessage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (App.IsDemo)
                {
                    await MessageBox.ShowAsync(HostWindow, "You are using the demo version of the software, Please activate the software by purchasing a suitable license to use this feature.", "Message", false, "OK");
                    return;
                }

                var topLevel = TopLevel.GetTopLevel(App.TopLevel);
                if (sender is not MenuItem menuItem)
                    return;
                var selectedMessage = menuItem.CommandParameter as MessageInfo;
                if (selectedMessage == null)
                    return;

                string subject = selectedMessage.Subject;

                // An empty or null subject becomes "(no subject)"; otherwise every character
                // invalid in a file name becomes an underscore, so "Q1/Q2 plan" becomes "Q1_Q2
                // plan".
                if (subject == "" || subject == null)
                {
                    subject = "(no subject)";
                }
                else
                {
                    subject = string.Join("_", subject.Split(Path.GetInvalidFileNameChars()));
                }

                // The suggested name keeps at most the first 25 characters of the cleaned subject.
                string displayName = (subject.Length > 25) ? subject.Substring(0, 25) : subject;

                string extension =".eml";
                var storageProvider = topLevel.StorageProvider;
                var result = await storageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Save Message",
                    SuggestedFileName = displayName,
                    DefaultExtension = extension,
                    ShowOverwritePrompt = true,
                    FileTypeChoices = new List<FilePickerFileType>
                    {
                        new FilePickerFileType($"{extension.TrimStart('.').ToUpper()} Format") { Patterns = new[] { $"*{extension}" } },
                        new FilePickerFileType($"EMLX Format") { Patterns = new[] { $"*.emlx" } },
                        new FilePickerFileType($"PDF Format") { Patterns = new[] { $"*.pdf" } },
                        new FilePickerFileType($"MSG Format") { Patterns = new[] { $"*.msg" } },
                        new FilePickerFileType($"HTML Format") { Patterns = new[] { $"*.html" } },
                        new FilePickerFileType($"MHTML Format") { Patterns = new[] { $"*.mhtml" } },
                        new FilePickerFileType($"Outlook Template Format") { Patterns = new[] { $"*.oft" } },
                    }
                });

                if (result != null)
                {
                    if (DataContext is MailViewModel viewModel)
                    {
                        // The message is fetched again by entry id from the selected folder's
                        // file. It is also converted to a MailMessage, because the HTML, MHTML and
                        // PDF writers work from that form while the other formats are saved from
                        // the MAPI message.
                        var message = await PSTHelper.FetchMessageAsync(viewModel.SelectedNode.File, selectedMessage.EntryId);
                        var msg = message.ToMailMessage(new MailConversionOptions());
                        await using var stream = await result.OpenWriteAsync();
                        // The format is picked from the extension the user typed or chose, in any
                        // case, so "PDF" is a PDF; an unknown extension falls through to EML.
                        var format = Path.GetExtension(result.Name).TrimStart('.').ToLowerInvariant();
                        switch (format)
                        {
                            case "pdf":
                                // The PDF helper writes to a path, so a uniquely named temp file
                                // is used and its bytes are then copied into the stream the picker
                                // returned.
                                var tempPdf = Path.Combine(Path.GetTempPath(), $"md_pdf_{Guid.NewGuid():N}.pdf");
                                try
                                {
                                    // ConfigureAwait(false) lets the rest run off the UI thread;
                                    // that is why the catch below sends its dialog back through
                                    // the dispatcher.
                                    await PdfHelper.SaveAsPdfAsync(msg, tempPdf, embedAttachments: true, convertEmailAddresses: true).ConfigureAwait(false);
                                    await using var pdfStream = new FileStream(tempPdf, FileMode.Open, FileAccess.Read, FileShare.Read);
                                    await pdfStream.CopyToAsync(stream).ConfigureAwait(false);
                                    await stream.FlushAsync().ConfigureAwait(false);
                                }
                                finally
                                {
                                    // The temp file is removed even if rendering or copying
                                    // failed; an error while deleting is ignored so it cannot hide
                                    // the original error.
                                    try { if (File.Exists(tempPdf)) File.Delete(tempPdf); }
                                    catch { }
                                }
                                break;
                            case "emlx":
                                message.Save(stream, SaveOptions.DefaultEmlx);
                                break;
                            case "msg":
                                message.Save(stream, SaveOptions.DefaultMsgUnicode);
                                break;
                            case "html":
                                {
                                    // The HTML export includes headers, full sender and recipient
                                    // addresses (To, Cc and Bcc) and rendered calendar events.
                                    var options = new Aspose.Email.HtmlSaveOptions
                                    {
                                        ResourceRenderingMode = Aspose.Email.ResourceRenderingMode.Default,
                                        HtmlFormatOptions = Aspose.Email.HtmlFormatOptions.WriteHeader
                                                     | Aspose.Email.HtmlFormatOptions.WriteCompleteEmailAddress
                                                     | Aspose.Email.HtmlFormatOptions.WriteCompleteToEmailAddress
                                                     | Aspose.Email.HtmlFormatOptions.WriteCompleteCcEmailAddress
                                                     | Aspose.Email.HtmlFormatOptions.WriteCompleteBccEmailAddress
                                                     | Aspose.Email.HtmlFormatOptions.RenderCalendarEvent
                                    };
                                    msg.Save(stream, options);
                                    break;
                                }
                            case "mhtml":
                                {
                                    // The MHTML export adds the Outlook-style layout, keeps the
                                    // original date and includes attachments.
                                    var options = new Aspose.Email.MhtSaveOptions
                                    {
                                        MhtFormatOptions = Aspose.Email.MhtFormatOptions.WriteHeader
                                        | Aspose.Email.MhtFormatOptions.WriteCompleteEmailAddress
                                        | Aspose.Email.MhtFormatOptions.WriteCompleteToEmailAddress
                                        | Aspose.Email.MhtFormatOptions.WriteCompleteCcEmailAddress
                                        | Aspose.Email.MhtFormatOptions.WriteCompleteBccEmailAddress
                                        | Aspose.Email.MhtFormatOptions.DisplayAsOutlook,
                                        PreserveOriginalDate = true,
                                        SaveAttachments = true
                                    };
                                    msg.Save(stream, options);
                                    break;
                                }
                            case "oft":
                                message.Save(stream, SaveOptions.DefaultOft);
                                break;
                            default:
                                message.Save(stream, SaveOptions.DefaultEml);
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Marshalled to the UI thread because after the PDF path's ConfigureAwait(false)
                // this catch may run on a pool thread.
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => MessageBox.ShowAsync(HostWindow, ex.Message, "Error", false, "OK"));
            }
        }

        /// <summary>
        /// Asks the view model's mail viewer to show its print UI on the UI thread, unless the demo
        /// flag is set; errors are swallowed.
        /// </summary>
        private async void PrintMessage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (IsDemo)
                {
                    await MessageBox.ShowAsync(HostWindow, "Please purchase a suitable license to use this feature.", "Message", false, "OK");
                    return;
                }
                if (DataContext is MailViewModel viewModel)
                {
                    await Avalonia.Threading.Dispatcher.UIThread.Invoke(async () =>
                    {
                        viewModel.MailViewer.ShowPrintUI();
                    });
                }
            }
            catch (Exception ex) { }
        }

        /// <summary>
        /// Clears every quick filter and the filter text, then reloads the current folder from its
        /// first batch.
        /// </summary>
        private async void ClearQuickFiltersButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MailViewModel viewmodel)
            {
                viewmodel.IsLoading = true;
                viewmodel.IsReadChecked = false;
                viewmodel.IsUnreadChecked = false;
                viewmodel.IsHasAttachmentsChecked = false;
                viewmodel.LoadIndex = 0;
                viewmodel.Messages.Clear();
                viewmodel.FilteredMessages.Clear();
                viewmodel.IsUnreadChecked = false;
                viewmodel.IsHasAttachmentsChecked = false;
                viewmodel.FilterText = "";
                await viewmodel.LoadMoreCommand();
                viewmodel.IsLoading = false;
            }
        }
        /// <summary>
        /// Adds a file to the loaded set and rebuilds all trees. A path that is already loaded is
        /// ignored, and a missing file clears the saved last-opened path instead.
        /// </summary>
        private async Task OpenFile(string pstFilePath)
        {
            MainWindow mainWindow = TopLevel.GetTopLevel(this) as MainWindow;
            try
            {
                if (mainWindow?.DataContext is MainWindowViewModel mainViewModel)
                {
                    if (DataContext is MailViewModel viewModel)
                    {

                        if (!string.IsNullOrEmpty(pstFilePath) && File.Exists(pstFilePath))
                        {
                            if (!mainViewModel.PstFilePaths.Contains(pstFilePath))
                            {
                                try
                                {
                                    // The path is added before the rebuild because RefreshTree
                                    // walks PstFilePaths; if loading throws, it is removed again
                                    // so a bad file does not stay in the set.
                                    mainViewModel.PstFilePaths.Add(pstFilePath);
                                    // Clearing first makes the rebuild start from empty node lists
                                    // for all loaded paths, including earlier ones.
                                    await ClearTree(mainViewModel);
                                    await RefreshTree(mainViewModel);
                                }
                                catch (Exception ex)
                                {
                                    mainViewModel.PstFilePaths.Remove(pstFilePath);
                                    await MessageBox.ShowAsync(mainWindow, "Failed to load OST file: " + ex.Message, "Error", false, "OK");
                                    return;
                                }                                    
                            }
                        }
                        else
                        {
                            await viewModel._settingsService.SaveLastOpenedFilePathAsync(null);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                await MessageBox.ShowAsync(mainWindow, ex.Message, "Error", false, "OK");
            }
        }
        /// <summary>
        /// Populates the mail, calendar, contact, task and note trees for each recorded path in
        /// order. Each path is saved as last opened as it is reached, so the last path in the list
        /// is the one kept.
        /// </summary>
        private async Task RefreshTree(MainWindowViewModel mainViewModel)
        {
            foreach (var pstFilePath in mainViewModel.PstFilePaths)
            {
                if (DataContext is MailViewModel messageViewModel)
                {
                    await messageViewModel.PopulateTree(pstFilePath);
                    await messageViewModel._settingsService.SaveLastOpenedFilePathAsync(pstFilePath);
                }
                var calendarViewModel = mainViewModel.CalendarView;
                if (calendarViewModel != null)
                {
                    await calendarViewModel.PopulateTree(pstFilePath);
                    // The calendar display is refreshed after each file is added to its tree.
                    await calendarViewModel.UpdateCalendar();
                }
                var contactViewModel = mainViewModel.ContactView;
                if (contactViewModel != null)
                {
                    await contactViewModel.PopulateTree(pstFilePath);
                }
                var taskViewModel = mainViewModel.TaskView;
                if (taskViewModel != null)
                {
                    await taskViewModel.PopulateTree(pstFilePath);
                }
                var noteViewModel = mainViewModel.NoteView;
                if (noteViewModel != null)
                {
                    await noteViewModel.PopulateTree(pstFilePath);
                }
            }
            // Expands the first top-level folder; when its container has not been created yet, a
            // detached item absorbs the change and nothing visible happens.
            if (FolderTree.Items.Count > 0)
            {
                var containerFromItem = (FolderTree.ContainerFromItem(FolderTree.Items[0]) as TreeViewItem) ?? new Avalonia.Controls.TreeViewItem();
                containerFromItem.IsExpanded = true;
            }
        }
        /// <summary>
        /// Empties the mail tree and message list and the other views' trees, and clears the saved
        /// last-opened path, which RefreshTree then sets again.
        /// </summary>
        private async Task ClearTree(MainWindowViewModel mainViewModel)
        {
            if (DataContext is MailViewModel messageViewModel)
            {
                messageViewModel.Nodes.Clear();
                await messageViewModel._settingsService.SaveLastOpenedFilePathAsync(null);
                messageViewModel.FilteredMessages.Clear();
            }
            var calendarViewModel = mainViewModel.CalendarView;
            if (calendarViewModel != null)
            {
                calendarViewModel.Nodes.Clear();
            }
            var contactViewModel = mainViewModel.ContactView;
            if (contactViewModel != null)
            {
                contactViewModel.Nodes.Clear();
            }
            var taskViewModel = mainViewModel.TaskView;
            if (taskViewModel != null)
            {
                taskViewModel.Nodes.Clear();
            }
            var noteViewModel = mainViewModel.NoteView;
            if (noteViewModel != null)
            {
                noteViewModel.Nodes.Clear();
            }
        }

        /// <summary>
        /// Opens the search dialog over the current mail folder nodes, or shows a prompt when no
        /// file has been loaded.
        /// </summary>
        private async void SearchButton_Click(object? sender, RoutedEventArgs e)
        {
            MainWindow mainWindow = TopLevel.GetTopLevel(this) as MainWindow;
            if (DataContext is MailViewModel mainViewModel)
            {
                if (mainViewModel.Nodes.Count <= 0)
                {
                    await MessageBox.ShowAsync(mainWindow, "Please click on open button to select the folder!", "Message", false, "OK");
                    return;
                }
                var dialog = new SearchMailWindow();
                // The search view model gets the live Nodes collection rather than a copy made
                // here.
                var viewModel = new SearchMailViewModel(mainViewModel.Nodes);
                dialog.DataContext = viewModel;
                await dialog.ShowDialog(mainWindow);
            }
        }
    }
}
