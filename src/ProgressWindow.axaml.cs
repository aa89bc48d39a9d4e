/*
 * Runs a modal export of mail-store data, shows its progress and lets the user cancel it. When the
 * window opens, a non-empty Messages list in the ExportProgressViewModel is exported by itself.
 * Otherwise the checked folders of each source file in the Nodes tree are exported, and
 * ExportFormat chooses among mbox, PST, vCard, iCalendar and per-message file writers. Every
 * export path appends to the one log file in LogFilePath and receives the token of cts, which the
 * two button handlers cancel. Folder loops run inside Task.Run and send progress and the current
 * item to the view model through the UI dispatcher.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Aspose.Email;
using Aspose.Email.Calendar;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Mbox;
using Aspose.Email.Storage.Pst;
using TorveBex.Helpers;
using TorveBex.Helpers.Enums;
using TorveBex.Models;
using TorveBex.ViewModels;
using TorveBex.Views;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TorveBex
{
    public partial class ProgressWindow : Window
    {
        /// <summary>
        /// Ok after an export returns without an exception, and Error after a cancellation; an
        /// export that ends in any other exception leaves it unchanged.
        /// </summary>
        public DialogResult Result { get; set; }
        /// <summary>
        /// Only the two button handlers set this, both to the same cancellation text; other
        /// failures are recorded only in the log.
        /// </summary>
        public string Error { get; set; } = string.Empty;
        /// <summary>
        /// Assigned at the start of ExportDataAsync or ExportSelectedDataAsync. Every helper
        /// appends to it by opening a new StreamWriter in append mode for each entry, so it must be
        /// set before any of them run.
        /// </summary>
        private string LogFilePath;
        /// <summary>
        /// Source of the token passed to every export method. ExportSelectedDataAsync replaces it
        /// before reading its token, and the button handlers read the field when clicked, so they
        /// always cancel whichever source is current.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Owner for the message boxes shown from this window, resolved as the top level that
        /// contains it.
        /// </summary>
        private Window? HostWindow => TopLevel.GetTopLevel(this) as Window;

        public ProgressWindow()
        {
            InitializeComponent();
            // A fresh source for each window; the tree export uses this one.
            cts = new CancellationTokenSource();
        }
        /// <summary>
        /// Asks before cancelling. Only the Yes button (Ok) cancels; Cancel, or closing the box
        /// (None), leaves the export running.
        /// </summary>
        private async void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            var res = await MessageBox.ShowAsync(HostWindow!, "Are you sure you want to abort the migration?", "Message", showCancel: true, okText: "Yes");
            if (res == TorveBex.Views.MessageBox.MessageBoxResult.Ok)
            {
                // This only flags the token. The running export throws OperationCanceledException
                // at its next check, and its top-level method then logs the cancellation and
                // closes the window.
                cts.Cancel();
                if (DataContext is ExportProgressViewModel viewModel)
                {
                    Error = "Cancelled by the User!";
                    // Shown while the export unwinds to its next cancellation check.
                    viewModel.ExportCompleted = "Aborting...";
                    viewModel.IsCancelled = true;
                }
            }
        }

        private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Starts a window move from a pointer press on the border element.
            BeginMoveDrag(e);
        }

        private async void Window_Opened(object? sender, EventArgs e)
        {
            // Without an ExportProgressViewModel as data context nothing is exported and the
            // window stays open.
            if (DataContext is ExportProgressViewModel viewModel)
            {
                // Any preselected message switches to the search-result export, and the folder
                // tree is ignored. An empty list falls back to the tree.
                if (viewModel.Messages.Count > 0)
                {
                    await ExportSelectedDataAsync(viewModel);
                }
                else
                {
                    await ExportDataAsync(viewModel);
                }
            }
        }
        /// <summary>
        /// Runs a tree-based export under DestinationPath/NordeLix, picking the writer by
        /// ExportFormat. Cancellation is logged and turns into Error. Other exceptions are logged
        /// too, where the log has been set up, so IsRunning is always reset and the window closes.
        /// </summary>
        private async Task ExportDataAsync(ExportProgressViewModel viewModel)
        {
            try
            {
                // Both export paths write under this NordeLix folder. CreateDirectory also creates
                // a missing destination path and does nothing if the folder already exists.
                string nordeLixDir = Path.Combine(viewModel.DestinationPath, "NordeLix");
                Directory.CreateDirectory(nordeLixDir);

                // The timestamp has one-second resolution, so runs more than a second apart get
                // separate logs named like logs yyyyMMdd_HHmmss.log.
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                LogFilePath = Path.Combine(nordeLixDir, $"logs {timestamp}.log");


                // Set only after the directory and log path exist. An exception before this line
                // still reaches the reset after the catch blocks.
                viewModel.IsRunning = true;
                // Both mbox variants share one writer method, which reads ExportFormat again to
                // choose between them. Any format not matched in this chain goes to StartExport
                // and its per-message writers.
                if (viewModel.ExportFormat == "SingleMBOX" || viewModel.ExportFormat == "SeparateMBOX")
                {
                    await ExportToMbox(nordeLixDir, viewModel, cts.Token);
                }
                else if (viewModel.ExportFormat == "pst")
                {
                    await ExportPstFile(nordeLixDir, viewModel, cts.Token);
                }
                else if (viewModel.ExportFormat == "vcf")
                {
                    await ExportContactsOnly(nordeLixDir, viewModel, cts.Token);
                }
                else if (viewModel.ExportFormat == "ics")
                {
                    await ExportCalendarOnly(nordeLixDir, viewModel, cts.Token);
                }
                else
                {
                    await StartExport(nordeLixDir, viewModel, cts.Token);
                }
                // Reached only when the chosen export returned without throwing. Messages that
                // failed inside the loops were already logged and counted there.
                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                {
                    writer.WriteLine($"{DateTime.Now}:: [ Export Completed! ]");
                }
                Result = DialogResult.Ok;
            }
            catch (OperationCanceledException)
            {
                // Cancellation thrown at any depth lands here, including inside awaited Task.Run
                // bodies, because awaiting a faulted or cancelled Task rethrows its exception.
                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                {
                    writer.WriteLine($"{DateTime.Now}:: [ Cancelled By User! ]");
                }
                Result = DialogResult.Error;
            }
            catch (Exception ex)
            {
                // An error before the log is set up, such as an unusable destination, has no log
                // to go to.
                if (LogFilePath != null)
                {
                    using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                    {
                        writer.WriteLine($"{DateTime.Now}:: File : , Error : {ex.Message}");
                    }
                }
            }
            viewModel.IsRunning = false;
            this.Close();
        }
        /// <summary>
        /// For each source file, opens the file read-only as a PersonalStorage, creates an output
        /// folder named after the file and the format, and passes each top-level folder to
        /// ExportEmailsFromFolder. The store stays open for the whole recursion, because the folder
        /// exports read from it.
        /// </summary>
        private async Task StartExport(string NordeLixDir, ExportProgressViewModel viewModel, CancellationToken token)
        {
            using (StreamWriter writer = new StreamWriter(LogFilePath, true))
            {
                writer.WriteLine($"{DateTime.Now}:: [ Export Format:{viewModel.ExportFormat} ]");
            }
            // Each top-level node is one source file whose path is in File, and its Nodes are that
            // file's top-level folders.
            foreach (TreeNode node in viewModel.Nodes)
            {
                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                {
                    // One log line per source file, before any of its folders are written.
                    writer.WriteLine($"{DateTime.Now}:: [ Starting Export For:{Path.GetFileName(node.File)} ]");
                }
                viewModel.ExportCompleted = "Exporting file: " + Path.GetFileName(node.File);

                // The name comes from the export format, for example Archive.pst with ExportFormat
                // "eml" gives "Archive (EML)".
                string exportDir = Path.Combine(NordeLixDir, $"{Path.GetFileNameWithoutExtension(node.File)} ({viewModel.ExportFormat.ToUpper()})");
                // CreateDirectory does nothing for an existing folder, so a repeated run writes
                // into the same output folder, and AppendFileNumberIfExists numbers the colliding
                // file names.
                Directory.CreateDirectory(exportDir);
                // FileShare.Read lets other readers open the source while it is exported but keeps
                // writers out.
                using (var srcStream = new FileStream(node.File, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var pst = PersonalStorage.FromStream(srcStream))
                {
                    foreach (var subNode in node.Nodes)
                    {
                        // Checked between top-level folders; deeper folders and single messages
                        // are checked inside ExportEmailsFromFolder.
                        if (token.IsCancellationRequested)
                        {
                            token.ThrowIfCancellationRequested();
                        }
                        // This test is on the file node. ExportEmailsFromFolder tests each
                        // subfolder itself and returns at once when neither the subfolder nor any
                        // of its descendants is checked.
                        if (IsNodeChecked(node))
                        {
                            await ExportEmailsFromFolder(subNode, pst, exportDir, subNode.File, viewModel, token);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes into exportDir; PstFilePath, the source file, is used only in error log lines.
        /// Calendar and contact folders go to their own writers. Any other folder exports its
        /// messages and then recurses into its checked children.
        /// </summary>
        private async Task ExportEmailsFromFolder(TreeNode node,
            PersonalStorage pst, string exportDir, string PstFilePath, ExportProgressViewModel viewModel, CancellationToken token)
        {
            // A node with nothing checked at or below it produces no directory, log line or
            // progress change.
            if (!IsNodeChecked(node))
            {
                return;
            }

            // The body runs on the thread pool, so store reads and file writes stay off the UI
            // thread. From here on the view model changes only through the dispatcher, and the
            // awaited Task.Run carries exceptions back to the caller.
            await Task.Run(async () =>
            {
                try
                {
                    // Display form used for progress text and log lines. Directory names come from
                    // SanitizeFolderName, which strips the same suffix.
                    string folderName = node.Name.Replace(" (This computer only)", "").Trim();
                    // The lookup runs before the checked test, so an unknown id fails into the
                    // catch below even for a folder that only leads to checked children.
                    FolderInfo folder = pst.GetFolderById(node.EntryIdString);

                    // A folder reached only through checked descendants exports nothing of its
                    // own, but its checked subfolders are still exported beneath its name.
                    if (!node.IsChecked)
                    {
                        // Each child here lands under this folder's sanitized name. Its own
                        // CreateDirectory creates that intermediate directory too, since
                        // CreateDirectory creates all missing parents.
                        foreach (TreeNode childNode in node.Nodes.Where(IsNodeChecked))
                        {
                            await ExportEmailsFromFolder(childNode, pst, Path.Combine(exportDir, SanitizeFolderName(node.Name, 100)), PstFilePath, viewModel, token);
                        }
                        return;
                    }
                    // Checked once per folder before its kind is chosen; message loops check again
                    // for each item.
                    if (token.IsCancellationRequested)
                    {
                        token.ThrowIfCancellationRequested();
                    }
                    // Routing uses an exact name, a substring or FolderType, and all tests are
                    // case-sensitive. Calendar, Birthdays, any name containing Holidays, and
                    // FolderType Calendar go to ExportCalendar; names containing Contacts, or
                    // FolderType Contacts, go to ExportContacts. Neither branch visits this node's
                    // tree children: those writers follow the store's own subfolders.
                    if (node.Name == "Calendar" || node.Name == "Calendar (This computer only)" || node.FolderType == "Calendar")
                    {
                        // Gets the parent directory, because ExportCalendar makes the folder's
                        // directory from its display name.
                        await ExportCalendar(folder, exportDir, viewModel, token);
                    }
                    else if (node.Name == "Birthdays")
                    {
                        await ExportCalendar(folder, exportDir, viewModel, token);
                    }
                    else if (node.Name.Contains("Holidays"))
                    {
                        await ExportCalendar(folder, exportDir, viewModel, token);
                    }
                    else if (node.Name.Contains("Contacts") || node.FolderType == "Contacts")
                    {
                        await ExportContacts(folder, exportDir, viewModel, token);
                    }
                    else
                    {
                        // Demo mode caps the bar at 20, which matches the break in the loop: a
                        // folder of 35 items gets a maximum of 20, and one of 12 keeps 12.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ProgressValue = 0;
                            viewModel.ProgressMaximum = (App.IsDemo && folder.ContentCount >= 20) ? 20 : folder.ContentCount;
                        }, DispatcherPriority.Background);


                        // For an Inbox under an exportDir of Archive (EML), the messages are
                        // written to Archive (EML)/Inbox.
                        string folderPath = Path.Combine(exportDir, SanitizeFolderName(node.Name, 100));
                        Directory.CreateDirectory(folderPath);

                        // count grows for every message that passes through the body without
                        // throwing, whether or not the date filter let it be written. failed
                        // counts the exceptions that were logged.
                        int count = 0, failed = 0;

                        foreach (MapiMessage message in folder.EnumerateMapiMessages())
                        {
                            // In demo mode at most 20 messages per folder are examined.
                            if (App.IsDemo && count >= 20) break;
                            try
                            {
                                if (token.IsCancellationRequested) { token.ThrowIfCancellationRequested(); }

                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    viewModel.CurrentFolderName = folderName + "/" + message.Subject;
                                }, DispatcherPriority.Background);

                                // An inverted range is caught at the first message. A message box
                                // is shown and the return ends this folder's whole body: nothing
                                // of it is written, no summary is logged and its children are not
                                // visited.
                                if (viewModel.IsDateFilterChecked &&
                                    viewModel.StartDate != null &&
                                    viewModel.EndDate != null &&
                                    viewModel.StartDate.Value.Date > viewModel.EndDate.Value.Date)
                                {
                                    // ShowAsync must run on the UI thread, so it is started
                                    // through the dispatcher and awaited. The positional arguments
                                    // turn the cancel button off and label Ok as OK.
                                    _ = await Dispatcher.UIThread.InvokeAsync(() => MessageBox.ShowAsync(
                                        HostWindow!,
                                        "Please select valid dates, the start date must be smaller than the end date.",
                                        "Message",
                                        false,
                                        "OK"
                                    ));
                                    return;
                                }
                                // Only date parts are compared, so both bounds are inclusive whole
                                // days: when start and end are the same day, a message delivered
                                // late that day still passes.
                                var deliveryDate = message.DeliveryTime.Date;
                                // The filter is off when the box is unchecked or either bound is
                                // missing, and then every message is written.
                                if (!viewModel.IsDateFilterChecked || viewModel.StartDate == null ||
                                    viewModel.EndDate == null || (deliveryDate >= viewModel.StartDate.Value.Date && deliveryDate <= viewModel.EndDate.Value.Date))
                                {
                                    // Writes one file per message in the chosen format and naming
                                    // convention.
                                    await ExportMessage(message, folderPath, viewModel.ExportFormat, viewModel.NamingConvention, token);
                                }
                                count++;
                                // Progress counts messages examined, not files written, so
                                // filtered-out messages still advance the bar.
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    viewModel.ProgressValue++;
                                }, DispatcherPriority.Background);
                            }
                            catch (OperationCanceledException)
                            {
                                // Rethrown so that a cancellation is not counted as a failed
                                // message and unwinds to the top-level handler.
                                throw;
                            }
                            catch (Exception ex)
                            {
                                // A failing message is logged and counted, and the loop goes on
                                // with the next one.
                                failed++;
                                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                                {
                                    writer.WriteLine($"{DateTime.Now}:: Folder: {folderName} Message: {ex.Message}");
                                }
                            }
                        }
                        // One summary line per folder, written before its children, so a parent's
                        // line comes before its subfolders' lines.
                        using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                        {
                            writer.WriteLine($"{DateTime.Now}:: Folder : {folderName}, Exported Successfully: {count}, Failed: {failed}");
                        }

                        // node.IsChecked is already true here, so this only needs children.
                        // subFolder equals folderPath, so subfolder output nests inside this
                        // folder's directory as in the store.
                        if (node.Nodes.Count > 0 && IsNodeChecked(node))
                        {
                            string subFolder = Path.Combine(exportDir, SanitizeFolderName(node.Name, 100));
                            Directory.CreateDirectory(subFolder);

                            foreach (TreeNode childNode in node.Nodes)
                            {
                                if (IsNodeChecked(childNode))
                                {
                                    await ExportEmailsFromFolder(childNode, pst, subFolder, PstFilePath, viewModel, token);
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation passes through unchanged to the top-level handler.
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other error, such as an unknown entry id, is logged against the source
                    // file and ends only this folder and its children; the caller goes on with
                    // their siblings.
                    using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                    {
                        writer.WriteLine($"{DateTime.Now}:: File : {PstFilePath}, Error : {ex.Message}");
                    }
                }
            });
        }
        /// <summary>
        /// For each source file, writes the calendar folders among its top-level folders into a
        /// directory named after the file. Only a top-level folder that is itself checked, and
        /// whose name is Calendar (with or without the local-only suffix) or whose FolderType is
        /// Calendar, is exported. ExportCalendar then walks all of that folder's subfolders in the
        /// store.
        /// </summary>
        private async Task ExportCalendarOnly(string NordeLixDir, ExportProgressViewModel viewModel, CancellationToken token)
        {
            using (StreamWriter writer = new StreamWriter(LogFilePath, true))
            {
                writer.WriteLine($"{DateTime.Now}:: [ Export Format:{viewModel.ExportFormat} ]");
            }
            foreach (TreeNode node in viewModel.Nodes)
            {
                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                {
                    writer.WriteLine($"{DateTime.Now}:: [ Starting Export For:{Path.GetFileName(node.File)} ]");
                }
                viewModel.ExportCompleted = "Exporting file: " + Path.GetFileName(node.File);

                // Unlike StartExport, the directory name carries no format suffix.
                string exportDir = Path.Combine(NordeLixDir, $"{Path.GetFileNameWithoutExtension(node.File)}");
                Directory.CreateDirectory(exportDir);
                // The store stays open while every calendar folder of this file is written.
                using (var srcStream = new FileStream(node.File, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var pst = PersonalStorage.FromStream(srcStream))
                {
                    foreach (var subNode in node.Nodes)
                    {
                        // IsNodeChecked also admits folders with checked descendants, but the
                        // inner test below requires the folder itself to be checked.
                        if (IsNodeChecked(subNode))
                        {
                            // The lookup runs before the try, so an exception from it is not
                            // caught here and ends the whole export through the handler in
                            // ExportDataAsync.
                            FolderInfo folder = pst.GetFolderById(subNode.EntryIdString);

                            try
                            {
                                if (subNode.Name == "Calendar" || subNode.Name == "Calendar (This computer only)" || subNode.FolderType == "Calendar")
                                {
                                    if (viewModel.ExportFormat == "ics" && subNode.IsChecked)
                                    {
                                        if (token.IsCancellationRequested) { token.ThrowIfCancellationRequested(); }
                                        await ExportCalendar(folder, exportDir, viewModel, token);
                                    }
                                }
                            }
                            catch (OperationCanceledException) 
                            {
                                // Rethrows only when this token was cancelled. A cancellation
                                // exception from any other source is swallowed, and the loop goes
                                // on with the next folder.
                                token.ThrowIfCancellationRequested();
                            }
                            catch (Exception ex)
                            {
                                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                                {
                                    // Other errors are logged under the folder's display name, and
                                    // the next folder is still exported.
                                    writer.WriteLine($"{DateTime.Now}:: Folder: {folder.DisplayName} Message: {ex.Message}");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves every item of a calendar folder as an .ics file named after its subject in
        /// path/&lt;folder name&gt;, then does the same for each subfolder the store reports,
        /// whether or not that subfolder is checked in the tree. The summary line is written after
        /// the subfolders, so the children's summaries come before their parent's.
        /// </summary>
        private async Task ExportCalendar(FolderInfo folder, string path, ExportProgressViewModel viewModel, CancellationToken token)
        {
            int count = 0, failed = 0;
            // Suffix-free name used for the directory, progress text and log lines.
            string folderName = folder.DisplayName.Replace(" (This computer only)", "").Trim();

            if (folder != null)
            {
                string folderPath = Path.Combine(path, SanitizeFolderName(folderName, 100));
                Directory.CreateDirectory(folderPath);

                // The bar restarts for each folder, including each subfolder reached by the
                // recursion below.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProgressValue = 0;
                    viewModel.ProgressMaximum = (App.IsDemo && folder.ContentCount >= 20) ? 20 : folder.ContentCount;
                }, DispatcherPriority.Background);

                foreach (MapiMessage msg in folder.EnumerateMapiMessages())
                {
                    try
                    {
                        if (token.IsCancellationRequested) { token.ThrowIfCancellationRequested(); }
                        // The limit follows successful saves only, so in demo mode failed items do
                        // not use up the 20 allowed.
                        if (App.IsDemo && count >= 20) break;

                        // The cast throws for an item that is not an appointment, and that item is
                        // then logged and counted as failed.
                        var calendar = (MapiCalendar)msg.ToMapiMessageItem();
                        // Blank subjects become (no subject), so several such items share a name
                        // and are numbered: (no subject).ics, then (no subject) (1).ics, and so
                        // on.
                        string subject = SanitizeFileName(calendar.Subject, 100);

                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.CurrentFolderName = folderName + "/" + msg.Subject;
                        }, DispatcherPriority.Background);

                        calendar.Save(AppendFileNumberIfExists(Path.Combine(folderPath, $"{subject}.ics"), ".ics"), AppointmentSaveFormat.Ics);

                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ProgressValue++;
                        }, DispatcherPriority.Background);
                        count++;
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrows only for this token; a cancellation exception from any other
                        // source is treated as handled, and the next item follows.
                        token.ThrowIfCancellationRequested();
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                        {
                            writer.WriteLine($"{DateTime.Now}:: Folder: {folderName} Message: {ex.Message}");
                        }
                    }
                }

                // Recursion nests the output: a subfolder Work of Calendar is saved under
                // Calendar/Work.
                foreach (var subFolder in folder.EnumerateFolders())
                {
                    await ExportCalendar(subFolder, folderPath, viewModel, token);
                }
            }

            using (StreamWriter writer = new StreamWriter(LogFilePath, true))
            {
                writer.WriteLine($"{DateTime.Now}:: Folder : {folderName}, Exported Successfully: {count}, Failed: {failed}");
            }
        }

        /// <summary>
        /// The vCard counterpart of ExportCalendarOnly. Only a top-level folder that is itself
        /// checked, and whose name contains Contacts or whose FolderType is Contacts, is exported,
        /// and ExportContacts then walks that folder's subfolders in the store.
        /// </summary>
        private async Task ExportContactsOnly(string NordeLixDir, ExportProgressViewModel viewModel, CancellationToken token)
        {
            using (StreamWriter writer = new StreamWriter(LogFilePath, true))
            {
                writer.WriteLine($"{DateTime.Now}:: [ Export Format:{viewModel.ExportFormat} ]");
            }
            foreach (TreeNode node in viewModel.Nodes)
            {
                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                {
                    writer.WriteLine($"{DateTime.Now}:: [ Starting Export For:{Path.GetFileName(node.File)} ]");
                }
                viewModel.ExportCompleted = "Exporting file: " + Path.GetFileName(node.File);

                string exportDir = Path.Combine(NordeLixDir, $"{Path.GetFileNameWithoutExtension(node.File)}");
                Directory.CreateDirectory(exportDir);
                using (var srcStream = new FileStream(node.File, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var pst = PersonalStorage.FromStream(srcStream))
                {
                    // Checked once per file after it is opened, before any of its folders is
                    // exported.
                    if (token.IsCancellationRequested) { token.ThrowIfCancellationRequested(); }

                    foreach (var subNode in node.Nodes)
                    {
                        if (IsNodeChecked(subNode))
                        {
                            // The lookup runs outside the try, so an exception from it ends the
                            // whole export through ExportDataAsync.
                            FolderInfo folder = pst.GetFolderById(subNode.EntryIdString);

                            try
                            {
                                if (subNode.Name.Contains("Contacts") || subNode.FolderType == "Contacts")
                                {
                                    if (viewModel.ExportFormat == "vcf" && subNode.IsChecked)
                                    {
                                        if (token.IsCancellationRequested) { token.ThrowIfCancellationRequested(); }
                                        await ExportContacts(folder, exportDir, viewModel, token);
                                    }
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                // Rethrows only when this token was cancelled; otherwise the loop
                                // goes on with the next folder.
                                token.ThrowIfCancellationRequested();
                            }
                            catch (Exception ex)
                            {
                                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                                {
                                    writer.WriteLine($"{DateTime.Now}:: Folder: {folder.DisplayName} Message: {ex.Message}");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves each contact of a folder as a .vcf file named after its display name in
        /// path/&lt;folder name&gt;, then recurses into every subfolder of the store. A null folder
        /// writes nothing, not even a summary line.
        /// </summary>
        private async Task ExportContacts(FolderInfo folder, string path, ExportProgressViewModel viewModel, CancellationToken token)
        {
            int count = 0, failed = 0;
            if (folder != null)
            {
                string folderName = folder.DisplayName.Replace(" (This computer only)", "").Trim();
                string folderPath = Path.Combine(path, SanitizeFolderName(folderName, 100));
                Directory.CreateDirectory(folderPath);

                // The bar is reset for each folder, and demo mode caps the maximum at 20 as in the
                // mail export.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProgressValue = 0;
                    viewModel.ProgressMaximum = (App.IsDemo && folder.ContentCount >= 20) ? 20 : folder.ContentCount;
                }, DispatcherPriority.Background);

                foreach (MapiMessage msg in folder.EnumerateMapiMessages())
                {
                    try
                    {
                        if (token.IsCancellationRequested) { token.ThrowIfCancellationRequested(); }
                        // As with calendars, only successful saves count toward the demo limit of
                        // 20.
                        if (App.IsDemo && count >= 20) break;

                        // The cast throws for an item that is not a contact, and that item is
                        // logged and counted as failed.
                        var contact = (MapiContact)msg.ToMapiMessageItem();
                        // SanitizeFileName turns a blank display name into (no subject), so
                        // unnamed contacts share that name and are numbered.
                        string displayName = SanitizeFileName(contact.NameInfo.DisplayName, 100);

                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.CurrentFolderName = folderName + "/" + msg.Subject;
                        }, DispatcherPriority.Background);

                        contact.Save(AppendFileNumberIfExists(Path.Combine(folderPath, $"{displayName}.vcf"), ".vcf"), ContactSaveFormat.VCard);

                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ProgressValue++;
                        }, DispatcherPriority.Background);
                        count++;
                    }

                    catch (OperationCanceledException)
                    {
                        // Rethrows only for this token; a cancellation exception from any other
                        // source lets the loop continue.
                        token.ThrowIfCancellationRequested();
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                        {
                            writer.WriteLine($"{DateTime.Now}:: Folder: {folderName} Message: {ex.Message}");
                        }
                    }
                }

                foreach (var subFolder in folder.EnumerateFolders())
                {
                    // Subfolders nest under this folder's directory, and each one logs its own
                    // summary before this folder's summary.
                    await ExportContacts(subFolder, folderPath, viewModel, token);
                }

                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                {
                    writer.WriteLine($"{DateTime.Now}:: Folder : {folderName}, Exported Successfully: {count}, Failed: {failed}");
                }
            }
        }
        /// <summary>
        /// Copies the checked folders of each checked source file into a new Unicode PST in the
        /// NordeLix directory, named &lt;source name&gt;_yyMMdd_HHmmss.pst. The source and
        /// destination stores stay open while ExportMessagesFromFolder rebuilds the checked part of
        /// the folder tree under the destination root.
        /// </summary>
        private async Task ExportPstFile(string NordeLixDir, ExportProgressViewModel viewModel, CancellationToken token)
        {
            foreach (var node in viewModel.Nodes)
            {
                // A source file with nothing checked at any depth is not opened.
                if (IsNodeChecked(node))
                {
                    using (var srcStream = new FileStream(node.File, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var srcPST = PersonalStorage.FromStream(srcStream))
                    {
                        // ExportCompleted goes through the dispatcher here, while the other tree
                        // exports set it directly.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ExportCompleted = "Processing: " + Path.GetFileName(node.File);
                        }, DispatcherPriority.Background);

                        using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                        {
                            writer.WriteLine($"{DateTime.Now}:: [ Export Format:{viewModel.ExportFormat} ]");
                        }
                        using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                        {
                            writer.WriteLine($"{DateTime.Now}:: [ Starting Export For:{Path.GetFileName(node.File)} ]");
                        }
                        // The timestamp includes seconds, so copies of the same source made in
                        // different seconds get different names; FileMode.Create below overwrites
                        // a file with the same name.
                        string timestamp = DateTime.Now.ToString("yyMMdd_HHmmss");
                        string PstFilePath = Path.Combine(NordeLixDir, $"{Path.GetFileNameWithoutExtension(node.File)}_{timestamp}.pst");
                        // FileShare.None keeps other handles off the new store until it is
                        // disposed at the end of this source file.
                        using (var dstStream = new FileStream(PstFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                        using (var dstPST = PersonalStorage.Create(dstStream, FileFormatVersion.Unicode))
                        {
                            try
                            {
                                // Other errors are logged against the source file, and the outer
                                // loop goes on with the next source.
                                foreach (var subNode in node.Nodes)
                                {
                                    if (token.IsCancellationRequested)
                                    {
                                        token.ThrowIfCancellationRequested();
                                    }
                                    if (IsNodeChecked(subNode))
                                    {
                                        // Top-level folders are created directly under the new
                                        // store's root.
                                        await ExportMessagesFromFolder(subNode, dstPST.RootFolder, srcPST, viewModel, token);
                                    }
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                // Rethrows only when this token was cancelled; otherwise
                                // processing goes on with the next source file.
                                token.ThrowIfCancellationRequested();
                            }
                            catch (Exception ex)
                            {
                                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                                {
                                    writer.WriteLine($"{DateTime.Now}:: File : {node.File}, Error : {ex.Message}");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors one tree node in the destination store. It finds or adds the matching subfolder
        /// under dstFolder, copies the node's messages when the node itself is checked, and then
        /// recurses with that subfolder as the new parent. A node that only leads to checked
        /// descendants still gets a folder, so the hierarchy is kept.
        /// </summary>
        private async Task ExportMessagesFromFolder(TreeNode node, FolderInfo dstFolder, PersonalStorage srcPST, ExportProgressViewModel viewModel, CancellationToken token)
        {
            if (IsNodeChecked(node))
            {
                await Task.Run(async () =>
                {
                    FolderInfo srcFolder = srcPST.GetFolderById(node.EntryIdString);


                    // A destination subfolder with the same display name as the source is reused,
                    // so two source folders with the same name under one parent are merged.
                    // Otherwise a new subfolder is added without the local-only suffix and with
                    // the source's container class.
                    FolderInfo existingFolder = dstFolder.EnumerateFolders().FirstOrDefault(f => f.DisplayName == srcFolder.DisplayName);
                    if (existingFolder == null)
                    {
                        existingFolder = dstFolder.AddSubFolder(srcFolder.DisplayName.Replace(" (This computer only)", ""), srcFolder.ContainerClass);
                    }

                    // Unchecked nodes reach this point only as paths to checked descendants, so
                    // they get a folder but no messages.
                    if (node.IsChecked)
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ProgressValue = 0;
                            viewModel.ProgressMaximum = (App.IsDemo && srcFolder.ContentCount >= 20) ? 20 : srcFolder.ContentCount;
                        }, DispatcherPriority.Background);

                        // skipped counts filtered-out messages; failed counts messages whose copy
                        // threw.
                        int msgCount = 0, skipped = 0, failed = 0;

                        foreach (var message in srcFolder.EnumerateMapiMessages())
                        {
                            // Demo mode stops after 20 copied messages; filtered and failed ones
                            // do not count toward the limit.
                            if (App.IsDemo && msgCount >= 20) break;
                            try
                            {
                                if (token.IsCancellationRequested) { token.ThrowIfCancellationRequested(); }

                                bool isValid = true;
                                // The filter applies only when it is checked and both bounds are
                                // set; otherwise every message is copied.
                                if (viewModel.IsDateFilterChecked)
                                {
                                    if (viewModel.StartDate != null)
                                    {
                                        if (viewModel.EndDate != null)
                                        {
                                            isValid = message.DeliveryTime.Date >= viewModel.StartDate.Value &&
                                                   message.DeliveryTime.Date <= viewModel.EndDate.Value;
                                        }
                                    }
                                }
                                if (isValid)
                                {
                                    await Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        viewModel.CurrentFolderName = srcFolder.DisplayName + "/" + message.Subject;
                                    }, DispatcherPriority.Background);
                                    // Writes the message into the reused or new destination
                                    // folder.
                                    existingFolder.AddMessage(message);
                                    msgCount++;
                                    await Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        viewModel.ProgressValue++;
                                    }, DispatcherPriority.Background);
                                }
                                else
                                {
                                    skipped++;
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                // Rethrown unchanged so that a cancellation is not counted as a
                                // failure.
                                throw;
                            }
                            catch (Exception ex)
                            {
                                failed++;
                                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                                {
                                    writer.WriteLine($"{DateTime.Now} :: Message: {ex.Message}");
                                }
                            }
                        }

                        // Messages the loop never reached are added to skipped. In demo mode, a
                        // folder of 35 items that stops after 20 copies, with none filtered or
                        // failed, logs Exported 20 and Skipped 15.
                        skipped += srcFolder.ContentCount - (msgCount + skipped + failed);
                        using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                        {
                            writer.WriteLine($"{DateTime.Now}:: Folder : {srcFolder.DisplayName.Replace(" (This computer only)", "")}, Items: Exported Successfuly = {msgCount}, Skipped = {skipped}, Failed = {failed}");
                        }
                    }

                    // Every child is passed on; the recursive call returns at once for a child
                    // with nothing checked at or below it.
                    foreach (var subNode in node.Nodes)
                    {
                        await ExportMessagesFromFolder(subNode, existingFolder, srcPST, viewModel, token);

                    }

                });
            }
        }
        /// <summary>
        /// Writes the checked folders of each checked source file under &lt;source name&gt; (MBOX).
        /// SeparateMBOX gives one .mbox per folder, and any other format reaching this method gives
        /// one .mbox for the whole file. Top-level folders matched by IsSpecialFolder (calendar,
        /// contact, journal, task and note names) are left out.
        /// </summary>
        public async Task ExportToMbox(string nordeLixdir, ExportProgressViewModel viewModel, CancellationToken token)
        {
            foreach (var node in viewModel.Nodes)
            {
                if (IsNodeChecked(node))
                {
                    // For Archive.pst this is the folder Archive (MBOX) inside NordeLix.
                    string folderPath = Path.Combine(nordeLixdir, $"{Path.GetFileNameWithoutExtension(node.File)} (MBOX)");
                    Directory.CreateDirectory(folderPath);
                    using (var srcStream = new FileStream(node.File, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var srcPST = PersonalStorage.FromStream(srcStream))
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.ExportCompleted = "Processing: " + Path.GetFileName(node.File);
                        }, DispatcherPriority.Background);
                        using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                        {
                            writer.WriteLine($"{DateTime.Now}:: [ Export Format:{viewModel.ExportFormat} ]");
                        }
                        using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                        {
                            writer.WriteLine($"{DateTime.Now}:: [ Starting Export For:{Path.GetFileName(node.File)} ]");
                        }
                        try
                        {
                            if (viewModel.ExportFormat == "SeparateMBOX")
                            {
                                foreach (var subNode in node.Nodes)
                                {
                                    if (token.IsCancellationRequested)
                                    {
                                        token.ThrowIfCancellationRequested();
                                    }
                                    // The special-folder filter applies only at this level;
                                    // subfolders further down are not tested by name.
                                    if (IsNodeChecked(subNode) && !IsSpecialFolder(subNode.Name))
                                    {
                                        await ExportFolderToMbox(subNode, srcPST, folderPath, viewModel, token);
                                    }
                                }
                            }
                            else
                            {
                                // The single mbox is named after the source file, so Archive.pst
                                // gives Archive (MBOX)/Archive.mbox.
                                string mboxFilePath = Path.Combine(folderPath, $"{Path.GetFileNameWithoutExtension(node.File)}.mbox");
                                // One writer serves every recursive append for this file. Each
                                // append is awaited before the next begins, so writes happen one
                                // after another.
                                using (var writer = new MboxrdStorageWriter(mboxFilePath, false))
                                {
                                    foreach (var subNode in node.Nodes)
                                    {
                                        if (token.IsCancellationRequested)
                                        {
                                            token.ThrowIfCancellationRequested();
                                        }
                                        if (IsNodeChecked(subNode) && !IsSpecialFolder(subNode.Name))
                                        {
                                            await AppendFolderToSingleMbox(subNode, srcPST, writer, viewModel, token);
                                        }
                                    }
                                }
                            }

                        }
                        catch (OperationCanceledException)
                        {
                            // Rethrows only for this token. Other errors are logged against the
                            // source file below, and the next source follows.
                            token.ThrowIfCancellationRequested();
                        }
                        catch (Exception ex)
                        {
                            using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                            {
                                writer.WriteLine($"{DateTime.Now}:: File : {node.File}, Error : {ex.Message}");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one folder to &lt;parent&gt;/&lt;name&gt;.mbox when the folder itself is checked,
        /// then places its children under &lt;parent&gt;/&lt;name&gt;.sbd, a directory beside that
        /// file. For an Inbox with a checked child Work this gives Inbox.mbox and
        /// Inbox.sbd/Work.mbox.
        /// </summary>
        public async Task ExportFolderToMbox(TreeNode node, PersonalStorage srcPST, string parentFolder, ExportProgressViewModel viewModel, CancellationToken token)
        {
            await Task.Run(async () =>
            {
                if (node.IsChecked)
                {
                    string folderName = node.Name.Replace(" (This computer only)", "").Trim();
                    // The entry id comes from the tree node; an unknown id throws out of this body
                    // to the per-file handler in ExportToMbox.
                    FolderInfo folder = srcPST.GetFolderById(node.EntryIdString);

                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = 0;
                        viewModel.ProgressMaximum = (App.IsDemo && folder.ContentCount >= 20) ? 20 : folder.ContentCount;
                    }, DispatcherPriority.Background);

                    // SanitizeFolderName strips the local-only suffix and replaces invalid
                    // characters with spaces, so the file name stays legal.
                    string mboxFilePath = Path.Combine(parentFolder, $"{SanitizeFolderName(node.Name, 100)}.mbox");
                    int msgCount = 0, skipped = 0, failed = 0;
                    using (var writer = new MboxrdStorageWriter(mboxFilePath, false))
                    {
                        foreach (var msg in folder.EnumerateMapiMessages())
                        {
                            // Demo mode stops after 20 written messages per folder.
                            if (App.IsDemo && msgCount >= 20) break;
                            try
                            {
                                // With the filter unchecked every message is valid. With it
                                // checked and a bound missing, none is. The bounds are compared by
                                // date part, so both days are included.
                                bool isValid = !viewModel.IsDateFilterChecked ||
                                               (viewModel.StartDate != null &&
                                                viewModel.EndDate != null &&
                                                msg.DeliveryTime.Date >= viewModel.StartDate.Value.Date &&
                                                msg.DeliveryTime.Date <= viewModel.EndDate.Value.Date);
                                if (isValid)
                                {
                                    await Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        viewModel.CurrentFolderName = folderName + "/" + msg.Subject;
                                    }, DispatcherPriority.Background);
                                    // Each MAPI message is converted to a MailMessage, with TNEF
                                    // conversion off, before it is written.
                                    writer.WriteMessage(msg.ToMailMessage(new MailConversionOptions() { ConvertAsTnef = false }));
                                    msgCount++;
                                    await Dispatcher.UIThread.InvokeAsync(() =>
                                    {
                                        viewModel.ProgressValue++;
                                    }, DispatcherPriority.Background);
                                }
                                else
                                {
                                    skipped++;
                                }
                            }
                            catch (OperationCanceledException)
                            {
                                // Rethrows only for this token; a cancellation exception from any
                                // other source is swallowed, and the next message follows.
                                token.ThrowIfCancellationRequested();
                            }
                            catch (Exception ex)
                            {
                                failed++;
                                using (StreamWriter logWriter = new StreamWriter(LogFilePath, true))
                                {
                                    logWriter.WriteLine($"{DateTime.Now}::  Message: {ex.Message}");
                                }
                            }
                        }
                    }
                    // The summary is written after the mbox writer is disposed, one line per
                    // checked folder.
                    using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                    {
                        writer.WriteLine($"{DateTime.Now}:: Folder : {folderName}, Items: Exported Successfuly = {msgCount}, Skipped = {skipped}, Failed = {failed}");
                    }
                }

                // A child that is unchecked but has checked descendants also gets a .sbd directory,
                // so the checked folders below it are reached.
                if (node.Nodes.Any(IsNodeChecked))
                {
                    // The .sbd directory uses the same sanitized name as the folder's .mbox file,
                    // so the two sit side by side.
                    string subFolder = SanitizeFolderName(node.Name, 100);
                    string subFolderPath = Path.Combine(parentFolder, $"{subFolder}.sbd");
                    Directory.CreateDirectory(subFolderPath);
                    // Every child is passed on. An unchecked child writes no file but can still
                    // open its own .sbd for checked descendants, and a child with nothing checked
                    // below it does nothing.
                    foreach (var child in node.Nodes)
                    {
                        await ExportFolderToMbox(child, srcPST, Path.Combine(parentFolder, subFolderPath), viewModel, token);
                    }
                }
            });
        }

        /// <summary>
        /// Appends a checked folder's messages to the shared writer, then repeats for each child
        /// that has anything checked at or below it. The single mbox therefore holds the folders in
        /// depth-first order, with a parent's messages before its children's.
        /// </summary>
        public async Task AppendFolderToSingleMbox(TreeNode node, PersonalStorage srcPST, MboxrdStorageWriter writer, ExportProgressViewModel viewModel, CancellationToken token)
        {
            await Task.Run(async () =>
            {
                if (node.IsChecked)
                {
                    // A folder that only leads to checked children is not looked up and adds no
                    // messages.
                    FolderInfo folder = srcPST.GetFolderById(node.EntryIdString);

                    await Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        viewModel.ProgressValue = 0;
                        viewModel.ProgressMaximum = (App.IsDemo && folder.ContentCount >= 20) ? 20 : folder.ContentCount;
                    }, DispatcherPriority.Background);

                    // The counters are per folder, and each folder logs its own summary line.
                    int msgCount = 0, skipped = 0, failed = 0;
                    foreach (var msg in folder.EnumerateMapiMessages())
                    {
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.CurrentFolderName = folder.DisplayName + "/" + msg.Subject;
                        }, DispatcherPriority.Background);
                        if (App.IsDemo && msgCount >= 20) break;
                        try
                        {
                            // Same rule as the separate-file export: with the filter checked, both
                            // bounds must be set and the inclusive whole-day range applies.
                            bool isValid = !viewModel.IsDateFilterChecked ||
                                           (viewModel.StartDate != null &&
                                            viewModel.EndDate != null &&
                                            msg.DeliveryTime.Date >= viewModel.StartDate.Value.Date &&
                                            msg.DeliveryTime.Date <= viewModel.EndDate.Value.Date);
                            if (isValid)
                            {
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    viewModel.CurrentFolderName = folder.DisplayName + "/" + msg.Subject;
                                }, DispatcherPriority.Background);

                                // Messages from every folder go into the one mbox file, and
                                // nothing marks where one folder ends.
                                writer.WriteMessage(msg.ToMailMessage(new MailConversionOptions() { ConvertAsTnef = false }));
                                msgCount++;
                                await Dispatcher.UIThread.InvokeAsync(() =>
                                {
                                    viewModel.ProgressValue++;
                                }, DispatcherPriority.Background);
                            }
                            else
                            {
                                skipped++;
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // Rethrows only for this token; otherwise the next message follows.
                            token.ThrowIfCancellationRequested();
                        }
                        catch (Exception ex)
                        {
                            failed++;
                            using (StreamWriter logWriter = new StreamWriter(LogFilePath, true))
                            {
                                logWriter.WriteLine($"{DateTime.Now}::  Message: {ex.Message}");
                            }
                        }
                    }
                    using (StreamWriter logWriter = new StreamWriter(LogFilePath, true))
                    {
                        logWriter.WriteLine($"{DateTime.Now}:: Folder : {folder.DisplayName.Replace(" (This computer only)", "")}, Items: Exported Successfuly = {msgCount}, Skipped = {skipped}, Failed = {failed}");
                    }
                }

                foreach (var child in node.Nodes)
                {
                    // A child with nothing checked below it is skipped without starting a
                    // Task.Run.
                    if (IsNodeChecked(child))
                    {
                        await AppendFolderToSingleMbox(child, srcPST, writer, viewModel, token);
                    }
                }
            });
        }
        /// <summary>
        /// Returns file unchanged when nothing exists at that path; otherwise returns the first
        /// free numbered name in the same directory. Report.eml becomes Report (1).eml, then Report
        /// (2).eml. A name that already ends in (n) continues from n, so an existing Report (2).eml
        /// leads to Report (3).eml. ext overrides the extension taken from file.
        /// </summary>
        private string AppendFileNumberIfExists(string file, string ext = "")
        {
            if (File.Exists(file))
            {
                string directory = Path.GetDirectoryName(file);
                string filename = Path.GetFileNameWithoutExtension(file);
                // ExportMessage passes no ext, so the extension comes from the path, such as .eml;
                // the calendar and contact writers pass it explicitly.
                string extension = string.IsNullOrEmpty(ext) ? Path.GetExtension(file) : ext;
                int count = 0;

                // Only a trailing group of digits in parentheses counts; a number elsewhere in the
                // name is left alone, and the counter starts at 0.
                var regex = new Regex(@"\(([0-9]+)\)$");
                Match match = regex.Match(filename);
                string spacer = " ";
                if (match.Success)
                {
                    // The space before the old number stays in filename, so no extra spacer is
                    // added.
                    spacer = string.Empty;
                    string str = match.Groups[1].Captures[0].Value;
                    // int.Parse throws for digits too long for an int; the callers' per-item
                    // handlers then log that item as failed.
                    count = int.Parse(str);
                    filename = filename.Replace("(" + str + ")", "");
                }

                // Each candidate is checked on disk, so the loop ends at the first unused number.
                do
                {
                    count++;
                    file = Path.Combine(directory, $"{filename}{spacer}({count}){extension}");
                }
                while (File.Exists(file));
            }
            return file;
        }

        /// <summary>
        /// True when the node or any descendant is checked, found by depth-first recursion. An
        /// unchecked Inbox with a checked child Work counts as checked, and a leaf's result is just
        /// its own IsChecked.
        /// </summary>
        public bool IsNodeChecked(TreeNode treeNode)
        {
            return treeNode.IsChecked || treeNode.Nodes.Any(IsNodeChecked);
        }


        /// <summary>
        /// Exports the search-result messages in viewModel.Messages, not the tree. As in
        /// ExportDataAsync, other exceptions are logged here as well, so the window always closes.
        /// </summary>
        private async Task ExportSelectedDataAsync(ExportProgressViewModel viewModel)
        {
            try
            {
                // This new source replaces the one from the constructor, and the cancel handlers
                // read the field, so they cancel this one.
                cts = new CancellationTokenSource();
                string nordeLixDir = Path.Combine(viewModel.DestinationPath, "NordeLix");
                Directory.CreateDirectory(nordeLixDir);
                // The log is named from the local long time with colons and slashes removed: a
                // time shown as 14:25:01 gives logs (142501 ).log, appended to when that name
                // already exists.
                LogFilePath = nordeLixDir + "/logs (" + DateTime.Now.ToLongTimeString().Replace(":", "").Replace("/", "") + " ).log";

                viewModel.IsRunning = true;
                // Only the exact lowercase names pst and mbox are matched here; anything else goes
                // to ExportEmails and is written one file per message.
                if (viewModel.ExportFormat == "pst")
                {
                    await ExportSelectedMsgToPst(nordeLixDir, viewModel, cts.Token);
                }
                else if (viewModel.ExportFormat == "mbox")
                {
                    await ExportSelectedMsgToMbox(nordeLixDir, viewModel, cts.Token);
                }
                else
                {
                    await ExportEmails(nordeLixDir, viewModel, cts.Token);
                }
                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                {
                    writer.WriteLine($"{DateTime.Now}:: [ Export Completed! ]");
                }
                Result = DialogResult.Ok;
            }
            catch (OperationCanceledException)
            {
                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                {
                    writer.WriteLine($"{DateTime.Now}:: [ Cancelled By User! ]");
                }
                Result = DialogResult.Error;
            }
            catch (Exception ex)
            {
                if (LogFilePath != null)
                {
                    using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                    {
                        writer.WriteLine($"{DateTime.Now}:: File : , Error : {ex.Message}");
                    }
                }
            }

            viewModel.IsRunning = false;
            this.Close();
        }
        /// <summary>
        /// Writes every search-result message to a flat Search Result folder. A message that fails
        /// is logged and counted, and the remaining messages are still written.
        /// </summary>
        public async Task ExportEmails(string nordeLixdir, ExportProgressViewModel viewModel, CancellationToken token)
        {
            // All messages share one folder, so names that the naming convention makes equal, such
            // as two identical subjects, are told apart by AppendFileNumberIfExists.
            string exportFolder = Path.Combine(nordeLixdir, "Search Result");
            Directory.CreateDirectory(exportFolder);
            int msgCount = 0, failed = 0;
            await Task.Run(async () =>
            {
                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                {
                    writer.WriteLine($"{DateTime.Now}:: [ Starting Export into:Search Result ...]");
                }

                // The bar's maximum becomes the number of selected messages, one step per message.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProgressMaximum = 0;
                    viewModel.ProgressValue = 0;
                    viewModel.ProgressMaximum = viewModel.Messages.Count;
                }, DispatcherPriority.Background);

                foreach (var message in viewModel.Messages)
                {
                    try
                    {
                        // Checked before every message, so a cancel stops the export before the
                        // next file is written.
                        token.ThrowIfCancellationRequested();
                        await ExportMessage(message, exportFolder, viewModel.ExportFormat, viewModel.NamingConvention, token);
                        msgCount++;
                        // Progress advances only after a successful write, so failed messages
                        // leave the bar short of its maximum.
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.CurrentFolderName = "Search Result/" + message.Subject;
                            viewModel.ProgressValue++;
                        }, DispatcherPriority.Background);
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown unchanged to ExportSelectedDataAsync, which logs the
                        // cancellation.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                        {
                            writer.WriteLine($"{DateTime.Now}:: File : , Error : {ex.Message}");
                        }
                    }
                }

                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                {
                    writer.WriteLine($"{DateTime.Now}:: Folder : Search Result, Items: Exported Successfuly = {msgCount}, Failed = {failed}");
                }
            });
        }

        /// <summary>
        /// Saves one message as a file in folderPath. The name comes from the naming convention,
        /// built from the subject (up to 100 characters), the sender address (up to 80) and the
        /// delivery date, and is then sanitized again and cut to 180. The lowercased exportFormat
        /// picks the writer and also becomes the extension, with EML as the fallback writer.
        /// </summary>
        private async Task ExportMessage(MapiMessage message, string folderPath, string exportFormat, string namingConvention, CancellationToken token)
        {
            // Lowercased so that EML and eml select the same case below and both give a .eml
            // extension.
            var format = exportFormat.ToLowerInvariant();

            // A blank subject becomes empty here and is then replaced by (no subject), so the
            // subject part is never blank.
            string subject = SafeNamePart(message.Subject, 100);
            if (string.IsNullOrWhiteSpace(subject))
            {
                subject = "(no subject)";
            }

            // A missing sender gives an empty part; the naming conventions that use it still add
            // [] because the brackets are not blank.
            string from = SafeNamePart(message.SenderEmailAddress, 80);
            // A message without a delivery time (DateTime.MinValue) is named with the current date
            // instead.
            DateTime sentDate = message.DeliveryTime != DateTime.MinValue ? message.DeliveryTime : DateTime.Now;
            string dateDDMMYYYY = $"({sentDate:dd-MM-yyyy})";
            string dateYYYYMMDD = $"({sentDate:yyyy-MM-dd})";

            // For the subject Hello, Subject gives Hello, and Date(YYYY-MM-DD)+Subject gives the
            // date in parentheses, a space, then Hello. An unknown convention falls back to the
            // subject.
            string fileNameBase = namingConvention switch
            {
                "Subject" => subject,
                "Subject+Date(YYYY-MM-DD)" => JoinNameParts(subject, dateYYYYMMDD),
                "Subject+Date(DD-MM-YYYY)" => JoinNameParts(subject, dateDDMMYYYY),
                "Date(YYYY-MM-DD)+Subject" => JoinNameParts(dateYYYYMMDD, subject),
                "Date(DD-MM-YYYY)+Subject" => JoinNameParts(dateDDMMYYYY, subject),
                "From+Subject+Date(DD-MM-YYYY)" => JoinNameParts($"[{from}]", subject, dateDDMMYYYY),
                "From+Subject+Date(YYYY-MM-DD)" => JoinNameParts($"[{from}]", subject, dateYYYYMMDD),
                "Date(DD-MM-YYYY)+From+Subject" => JoinNameParts(dateDDMMYYYY, $"[{from}]", subject),
                "Date(YYYY-MM-DD)+From+Subject" => JoinNameParts(dateYYYYMMDD, $"[{from}]", subject),
                "Unique Id" => Guid.NewGuid().ToString("N"),
                _ => string.IsNullOrWhiteSpace(subject) ? Guid.NewGuid().ToString("N") : subject
            };
            // The second pass caps the joined name at 180 characters. An 80-character sender in
            // brackets (82), a 100-character subject and a 12-character date, with two spaces,
            // come to 196, so the date, its space and the last three subject characters are cut
            // off.
            fileNameBase = SafeNamePart(fileNameBase, 180);
            if (string.IsNullOrWhiteSpace(fileNameBase))
            {
                // The Unique Id convention and this fallback both use a GUID written as 32 hex
                // digits.
                fileNameBase = Guid.NewGuid().ToString("N");
            }

            // The extension is the lowercased format itself, so msg gives .msg, and eml, which has
            // no case of its own, gives .eml and is saved by the default case.
            string filePath = Path.Combine(folderPath, $"{fileNameBase}.{format}");

            switch (format)
            {
                case "emlx":
                    message.Save(AppendFileNumberIfExists(filePath), SaveOptions.DefaultEmlx);
                    break;

                case "msg":
                    message.Save(AppendFileNumberIfExists(filePath), SaveOptions.DefaultMsg);
                    break;

                case "pdf":
                    // The numbered path is chosen once, opened here, and also handed to PdfHelper.
                    string pdfFilePath = AppendFileNumberIfExists(filePath);
                    await using (var fs = new FileStream(pdfFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await PdfHelper.SaveAsPdfAsync(message, fs, pdfFilePath, token, true, false);
                        // Flushed inside the using block, so the bytes are written out before the
                        // stream closes.
                        await fs.FlushAsync(token);
                    }
                    break;

                case "html":
                    var options = new HtmlSaveOptions
                    {
                        ResourceRenderingMode = (ResourceRenderingMode)2,
                        HtmlFormatOptions = HtmlFormatOptions.WriteHeader
                            | HtmlFormatOptions.WriteCompleteEmailAddress
                            | HtmlFormatOptions.WriteCompleteToEmailAddress
                            | HtmlFormatOptions.WriteCompleteCcEmailAddress
                            | HtmlFormatOptions.WriteCompleteBccEmailAddress
                            | HtmlFormatOptions.RenderCalendarEvent
                    };

                    message.Save(AppendFileNumberIfExists(filePath), options);
                    break;

                case "mhtml":
                    var mhtOptions = new MhtSaveOptions
                    {
                        MhtFormatOptions =
                            MhtFormatOptions.WriteHeader |
                            MhtFormatOptions.WriteCompleteEmailAddress |
                            MhtFormatOptions.WriteCompleteToEmailAddress |
                            MhtFormatOptions.WriteCompleteCcEmailAddress |
                            MhtFormatOptions.WriteCompleteBccEmailAddress |
                            MhtFormatOptions.DisplayAsOutlook,
                        PreserveOriginalDate = true,
                        SaveAttachments = true,
                    };
                    message.Save(AppendFileNumberIfExists(filePath), mhtOptions);
                    break;

                // Writes only the RTF body text; headers and attachments are not part of the file.
                case "rtf":
                    await File.WriteAllTextAsync(AppendFileNumberIfExists(filePath), message.BodyRtf);
                    break;

                default:
                    // The EML writer serves eml and any format not listed above.
                    message.Save(AppendFileNumberIfExists(filePath), SaveOptions.DefaultEml);
                    break;
            }
        }

        /// <summary>
        /// Copies the search results into a new store named like "Search Result_240131_142501.pst",
        /// inside one "Search Result" folder. A message that fails is logged and counted, and the
        /// rest are still copied.
        /// </summary>
        private async Task ExportSelectedMsgToPst(string NordeLixDir, ExportProgressViewModel viewModel, CancellationToken token)
        {
            // The counters are updated inside the Task.Run body, and the summary line is written
            // there after the loop.
            int msgCount = 0, failed = 0;
            using (StreamWriter writer = new StreamWriter(LogFilePath, true))
            {
                writer.WriteLine($"{DateTime.Now}:: [ Starting Export into " + viewModel.ExportFormat.ToUpper() + " ... ]");
            }

            // The seconds in the timestamp keep the names of separate runs distinct unless they
            // fall in the same second, in which case FileMode.Create overwrites the earlier store.
            string timestamp = DateTime.Now.ToString("yyMMdd_HHmmss");
            string exportFilePath = Path.Combine(NordeLixDir, $"Search Result_{timestamp}.pst");

            await Task.Run(async () =>
            {
                // These using declarations keep the new store open until the lambda ends, after
                // the summary line has been logged.
                using var dstStream = new FileStream(exportFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                using var dstPST = PersonalStorage.Create(dstStream, FileFormatVersion.Unicode);
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    viewModel.ProgressMaximum = 0;
                    viewModel.ProgressValue = 0;
                    viewModel.ProgressMaximum = viewModel.Messages.Count;
                }, DispatcherPriority.Background);

                // The results keep none of their source folder structure.
                FolderInfo folderInfo = dstPST.RootFolder.AddSubFolder("Search Result");
                foreach (var msg in viewModel.Messages)
                {
                    try
                    {
                        // Checked before every message, so a cancel stops copying before the next
                        // AddMessage.
                        token.ThrowIfCancellationRequested();
                        folderInfo.AddMessage(msg);
                        msgCount++;
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            viewModel.CurrentFolderName = folderInfo.DisplayName + "/" + msg.Subject;
                            viewModel.ProgressValue++;
                        }, DispatcherPriority.Background);
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrows only when this token was cancelled; a cancellation exception
                        // from any other source is swallowed, and the next message follows.
                        token.ThrowIfCancellationRequested();
                    }
                    catch (Exception ex)
                    {
                        failed++;
                        using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                        {
                            writer.WriteLine($"{DateTime.Now}:: File : , Error : {ex.Message}");
                        }
                    }
                }
                using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                {
                    writer.WriteLine($"{DateTime.Now}:: Folder : Search Result, Items: Exported Successfuly = {msgCount}, Failed = {failed}");
                }
            });
        }
        /// <summary>
        /// Writes every search-result message into one new file named Search
        /// Result_yyMMdd_HHmmss.mbox in the NordeLix folder. The writer is created on the calling
        /// thread, used inside Task.Run, and disposed after the loop ends or throws.
        /// </summary>
        public async Task ExportSelectedMsgToMbox(string nordeLixdir, ExportProgressViewModel viewModel, CancellationToken token)
        {
            int msgCount = 0, failed = 0;
            string timestamp = DateTime.Now.ToString("yyMMdd_HHmmss");
            string mboxFilePath = Path.Combine(nordeLixdir, $"Search Result_{timestamp}.mbox");
            using (StreamWriter writer = new StreamWriter(LogFilePath, true))
            {
                writer.WriteLine($"{DateTime.Now}:: [ Starting Export into:Search Result ...]");
            }
            // The bar's maximum is the number of selected messages.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                viewModel.ProgressMaximum = 0;
                viewModel.ProgressValue = 0;
                viewModel.ProgressMaximum = viewModel.Messages.Count;
            }, DispatcherPriority.Background);

            using (var writer = new MboxrdStorageWriter(mboxFilePath, false))
            {
                await Task.Run(async () =>
                {
                    foreach (var msg in viewModel.Messages)
                    {
                        try
                        {
                            token.ThrowIfCancellationRequested();
                            // Each MAPI message is converted to a MailMessage with TNEF conversion
                            // off, as in the tree mbox export.
                            writer.WriteMessage(msg.ToMailMessage(new MailConversionOptions() { ConvertAsTnef = false }));
                            msgCount++;
                            await Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                viewModel.CurrentFolderName = "Search Result/" + msg.Subject;
                                viewModel.ProgressValue++;
                            }, DispatcherPriority.Background);
                        }
                        catch (OperationCanceledException)
                        {
                            // Rethrows only for this token; otherwise the next message is written.
                            token.ThrowIfCancellationRequested();
                        }
                        catch (Exception ex)
                        {
                            failed++;
                            using (StreamWriter logWriter = new StreamWriter(LogFilePath, true))
                            {
                                logWriter.WriteLine($"{DateTime.Now}::  Message: {ex.Message}");
                            }
                        }
                    }
                });
            }
            // Written after the writer is disposed, and only when the loop did not end in a
            // cancellation.
            using (StreamWriter writer = new StreamWriter(LogFilePath, true))
            {
                writer.WriteLine($"{DateTime.Now}:: Folder : Search Result, Items: Exported Successfuly = {msgCount}, Failed = {failed}");

            }
        }
        private void AbortBtn_Click(object sender, RoutedEventArgs e)
        {
            // Cancels at once without asking, unlike CloseButton_Click; the view-model changes are
            // the same.
            cts.Cancel();
            if (DataContext is ExportProgressViewModel viewModel)
            {
                Error = "Cancelled by the User!";
                viewModel.ExportCompleted = "Aborting...";
                viewModel.IsCancelled = true;
            }
        }

        /// <summary>
        /// Replaces each invalid file-name character with an underscore and keeps the first
        /// maxLength characters, while blank input gives (no subject). On Windows, Re: Q1/Q2
        /// becomes Re_ Q1_Q2. The invalid set comes from the running platform, so the same subject
        /// can give different names on different systems.
        /// </summary>
        public static string SanitizeFileName(string subject, int maxLength = 100)
        {
            if (string.IsNullOrWhiteSpace(subject))
                return "(no subject)";

            return new string(
                subject
                    .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)
                    .Take(maxLength)
                    .ToArray()
            );
        }

        /// <summary>
        /// Folder-name variant: it drops the local-only suffix, trims, turns invalid characters
        /// into spaces rather than underscores, and keeps maxLength characters, so Sent Items (This
        /// computer only) becomes Sent Items. Trimming comes before the replacement, so an invalid
        /// last character becomes a trailing space.
        /// </summary>
        public static string SanitizeFolderName(string folderName, int maxLength = 100)
        {
            var name = folderName.Replace(" (This computer only)", "").Trim();

            return new string(
                name
                    .Select(c => Path.GetInvalidFileNameChars().Contains(c) ? ' ' : c)
                    .Take(maxLength)
                    .ToArray()
            );
        }
        /// <summary>
        /// A case-insensitive substring test, so Notes, notes and Team Notes all count as special
        /// and are left out of the mbox exports.
        /// </summary>
        public static bool IsSpecialFolder(string folderName)
        {
            var specialFolders = new[] { "Calendar", "Holidays", "Birthdays", "Contacts", "Journal", "Tasks", "Notes" };
            return specialFolders.Any(f => folderName.Contains(f, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Like SanitizeFileName, but blank input gives an empty string instead of (no subject), so
        /// JoinNameParts can drop the part. It also returns empty when every kept character is
        /// white space, as with a value that starts with two spaces and a maxLength of 2.
        /// </summary>
        internal static string SafeNamePart(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            string sanitized = SanitizeFileName(value, maxLength);
            if (!string.IsNullOrWhiteSpace(sanitized))
                return sanitized;

            return string.Empty;
        }

        internal static string JoinNameParts(params string[] parts)
        {
            // Joins the non-blank parts with single spaces, so Hello, an empty part and a date
            // part give Hello followed by the date.
            return string.Join(' ', parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        }
    }
}
