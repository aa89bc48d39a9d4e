/*
 * Backs a mail browsing view over PST files: it builds one folder tree per opened file, loads
 * messages from the selected folder in pages of up to 20, and shows them in one flat list with
 * date group headers. FilterMessages clears paging state and the list, then calls LoadMoreCommand.
 * That method reopens the file, reads either a fixed range or scans ahead applying the filters,
 * sorts the batch and appends it on the UI thread. LoadIndex, _currentGroupLabel and
 * _loadGeneration are shared by these calls, so a reset must clear them before loading.
 */
using TorveBex.Helpers;
using TorveBex.Models;
using TorveBex.Services;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using Avalonia.Controls;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using MessageInfo = TorveBex.Models.MessageInfo;

namespace TorveBex.ViewModels
{
    public partial class MailViewModel : ViewModelBase
    {
        private readonly IOSTDataService _pstDataService;
        public readonly ISettingsService _settingsService;
        /// <summary>
        /// Position in the selected folder's messages where the next page starts; FilterMessages
        /// sets it to 0 and each load advances it, in filtered mode by every message examined,
        /// matching or not.
        /// </summary>
        public int LoadIndex { get; set; } = 0;

        [ObservableProperty]
        private bool _isDemo = false;

        [ObservableProperty]
        private bool _isLoading = false;

        [ObservableProperty]
        public bool _hasMessages = false;

        /// <summary>
        /// Starts true, so pages are sorted newest first until ToggleSort flips it.
        /// </summary>
        private bool _isSortDescending = true;

        public bool IsSortDescending
        {
            get => _isSortDescending;
            set
            {
                // SetProperty returns false when the value is unchanged, so the dependent
                // notifications fire only on a real change; both IsSortAscending and SortTooltip
                // derive from this field.
                if (SetProperty(ref _isSortDescending, value))
                {
                    OnPropertyChanged(nameof(IsSortAscending));
                    OnPropertyChanged(nameof(SortTooltip));
                }
            }
        }

        public bool IsSortAscending => !IsSortDescending;

        public string SortTooltip => IsSortDescending
            ? "Sorted: Newest first (click to sort oldest first)"
            : "Sorted: Oldest first (click to sort newest first)";

        [ObservableProperty]
        private bool _isFoldersPaneOpen = true;

        [ObservableProperty]
        private TreeNode _selectedNode;

        [ObservableProperty]
        private MessageInfo _selectedMessage;

        public ObservableCollection<MapiAttachment> Attachments { get; set; } = new ObservableCollection<MapiAttachment>();

        public ObservableCollection<TreeNode> Nodes { get; set; } = new ObservableCollection<TreeNode>();

        public ObservableCollection<MessageInfo> Messages { get; set; } = new ObservableCollection<MessageInfo>();

        /// <summary>
        /// Holds MessageInfo items interleaved with GroupHeaderItem entries, hence the object
        /// element type; code reading messages from it filters with OfType&lt;MessageInfo&gt;.
        /// </summary>
        public ObservableCollection<object> FilteredMessages { get; set; } = new ObservableCollection<object>();

        [ObservableProperty]
        private EmailColorMapper _colorMapper = new EmailColorMapper();



        [ObservableProperty]
        private NativeWebView _mailViewer;

        [ObservableProperty]
        private string _filterText = "";

        [ObservableProperty]
        private bool _filterRead = false;

        [ObservableProperty]
        private bool _filterUnread = false;

        [ObservableProperty]
        private bool _filterHasAttachments = false;

        [ObservableProperty]
        private bool _isReadChecked = false;

        [ObservableProperty]
        private bool _isUnreadChecked = false;

        [ObservableProperty]
        private bool _isHasAttachmentsChecked = false;

        // Tracks the last rendered group label to avoid duplicate headers
        private string _currentGroupLabel = string.Empty;

        // Each load takes a number. A load that a newer one has overtaken (the list was reset and
        // loaded again meanwhile) stops and adds nothing, so overlapping loads never double the list.
        private int _loadGeneration;

        public MailViewModel(IOSTDataService pstDataService, ISettingsService settingsService)
        {
            _pstDataService = pstDataService;
            _settingsService = settingsService;
            // The handler is removed only in Dispose; until then the application's event keeps a
            // reference to this view model.
            Avalonia.Application.Current!.ActualThemeVariantChanged += OnThemeChanged;
            InitializeMailViewer();
        }

        /// <summary>
        /// The web view's Source is bound to SelectedMessage through the MailBodyThemeConverter
        /// resource, so raising a SelectedMessage change is enough to render the body again;
        /// OnThemeChanged relies on this.
        /// </summary>
        public void InitializeMailViewer()
        {
            MailViewer = new NativeWebView();

            // Create a binding to the SelectedMessage property
            var binding = new Avalonia.Data.Binding
            {
                Path = nameof(SelectedMessage),
                // Use the converter to get the appropriate HTML content based on the theme
                Converter = Avalonia.Application.Current.FindResource("MailBodyThemeConverter") as Avalonia.Data.Converters.IValueConverter
            };

            // Bind the WebView's Source property to the converted SelectedMessage
            MailViewer.Bind(NativeWebView.SourceProperty, binding);
        }

        private void OnThemeChanged(object? sender, EventArgs e)
        {
            // Update the color mapper theme
            ColorMapper.CurrentTheme = Avalonia.Application.Current!.ActualThemeVariant;

            // Refresh colors for all messages on UI thread
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // Only MessageInfo items are recolored; group headers in the same collection are
                // skipped.
                foreach (var message in FilteredMessages.OfType<MessageInfo>())
                {
                    message.RandomColor = ColorMapper.GetColorForEmail(message.SenderEmail);
                }

                // Update the message viewer theme for the selected message
                if (SelectedMessage != null)
                {
                    // Raising the notification without changing the value makes the binding run
                    // the theme converter again, so the body is rendered for the new theme.
                    OnPropertyChanged(nameof(SelectedMessage));
                }
            });
        }

        partial void OnFilterTextChanged(string value)
        {
            // Any edit of the filter text resets paging and reloads the first page; the returned
            // task is discarded because a partial void method cannot await it.
            FilterMessages();
        }

        partial void OnIsReadCheckedChanged(bool value)
        {
            // Read and unread checks exclude each other: checking one clears the other, which
            // re-enters that handler with false and stops there.
            if (value && IsUnreadChecked)
            {
                IsUnreadChecked = false;
            }
        }

        partial void OnIsUnreadCheckedChanged(bool value)
        {
            if (value && IsReadChecked)
            {
                IsReadChecked = false;
            }
        }

        [RelayCommand]
        public async Task SearchMessagesAsync(object sender)
        {
        }

        [RelayCommand]
        public async Task ToggleSort()
        {
            // Sorting is applied per loaded page, so the list is reloaded from the first message
            // rather than re-sorting what is already shown.
            IsSortDescending = !IsSortDescending;
            // Note: OnPropertyChanged for IsSortDescending automatically notifies IsSortAscending and SortTooltip
            await FilterMessages();
        }

        [RelayCommand]
        public async Task ClearFiltersCommand(object sender)
        {
            // If the text was not empty, this assignment already starts a reload through
            // OnFilterTextChanged before this method's own reload below.
            FilterText = "";
            IsReadChecked = false;
            IsUnreadChecked = false;
            IsHasAttachmentsChecked = false;

            await FilterMessages();
        }

        [RelayCommand]
        public async Task LoadMoreCommand()
        {
            // Nodes without an entry id cannot be resolved to a folder, so the call does nothing
            // for them.
            if (SelectedNode is null || string.IsNullOrEmpty(SelectedNode.EntryIdString)) return;
            // Taking a new number marks every earlier load still running as stale; each checks the
            // number after its awaits and quits if it changed.
            int generation = ++_loadGeneration;

            // A load that starts at the beginning must not continue the header run of a previous
            // list.
            if (LoadIndex == 0)
            {
                _currentGroupLabel = string.Empty;
            }

            // The file is opened again for every page and released when the method returns; read
            // sharing lets other readers hold it open at the same time.
            using var stream = new FileStream(SelectedNode.File, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var PST = await Task.Run(() => PersonalStorage.FromStream(stream));

            try
            {
                FolderInfo? folder = PST.GetFolderById(SelectedNode.EntryIdString);

                // Any active filter switches to scanning, because matching messages can lie
                // anywhere after LoadIndex and a fixed range could yield too few.
                if (IsReadChecked || IsHasAttachmentsChecked || IsUnreadChecked || !string.IsNullOrEmpty(FilterText))
                {
                    var messageList = await Task.Run(() => folder.EnumerateMessages().Skip(LoadIndex).ToList());

                    if (messageList.Count > 0)
                    {
                        var batchMessages = new List<MessageInfo>();
                        foreach (var message in messageList)
                        {
                            // The check comes before LoadIndex is advanced, so the message not
                            // examined is left for the next page.
                            if (batchMessages.Count >= 20) break;
                            var mapiMessage = await Task.Run(() => PST.ExtractMessage(message));
                            if (generation != _loadGeneration) return;
                            if (FilterQuery(mapiMessage))
                            {
                                batchMessages.Add(await MessageInfo.FromMapiMessageAsync(mapiMessage, message.EntryIdString, ColorMapper));
                            }
                            // Example: LoadIndex 40, five messages examined and two matching
                            // leaves LoadIndex at 45, so the next page resumes right after the
                            // last one looked at.
                            LoadIndex++;
                        }

                        if (batchMessages.Count > 0)
                        {
                            // Sorts only within this page; pages already in the list are not
                            // reordered.
                            SortBatchMessages(batchMessages);
                            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                // Checked again on the UI thread because a reset may have run
                                // between building the batch and this callback.
                                if (generation != _loadGeneration) return;
                                foreach (var message in batchMessages)
                                    AddMessageWithGroupHeader(message);
                            }, Avalonia.Threading.DispatcherPriority.Background);
                        }
                    }
                }
                else
                {
                    // Example: ContentCount 45 and LoadIndex 40 give min(20, min(5, 45)) = 5; at
                    // LoadIndex 45 the count is 0, so nothing loads once the folder is used up.
                    int loadCount = Math.Min(20, Math.Min(folder.ContentCount - LoadIndex, folder.ContentCount));

                    if (loadCount > 0 && loadCount <= folder.ContentCount)
                    {
                        var LoadedMessages = await Task.Run(() => folder.GetContents(LoadIndex, loadCount));
                        var batchMessages = new List<MessageInfo>();
                        foreach (var message in LoadedMessages)
                        {
                            var mapiMessage = await Task.Run(() => PST.ExtractMessage(message));
                            if (generation != _loadGeneration) return;
                            batchMessages.Add(await MessageInfo.FromMapiMessageAsync(mapiMessage, message.EntryIdString, ColorMapper));
                        }

                        if (batchMessages.Count > 0)
                        {
                            SortBatchMessages(batchMessages);
                            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                            {
                                if (generation != _loadGeneration) return;
                                foreach (var message in batchMessages)
                                    AddMessageWithGroupHeader(message);
                            }, Avalonia.Threading.DispatcherPriority.Background);
                        }

                        // A stale load leaves LoadIndex alone, since the newer load owns it after
                        // its reset.
                        if (generation != _loadGeneration) return;
                        // Unfiltered pages advance by the requested count, not by how many
                        // messages were converted.
                        LoadIndex += loadCount;
                    }
                }
            }
            catch (Exception)
            {
                // Keep the UI stable if a PST cannot be enumerated or a message has malformed items.
            }
        }

        [RelayCommand]
        public async Task RemoveCommand(TreeNode rootNode)
        {
            if (rootNode is not null)
            {
                // Only the tree entry is removed; SelectedNode and the message list are not
                // touched here.
                Nodes.Remove(rootNode);
            }
        }
        /// <summary>
        /// Each call adds one root, so opening the same file twice gives two roots. Selection
        /// prefers a child named Inbox, compared without regard to case, and falls back to the
        /// first child.
        /// </summary>
        public async Task PopulateTree(string PstFilePath)
        {
            // Get email folders using the service
            var emailFolders = await _pstDataService.GetEmailFoldersAsync(PstFilePath);

            // Convert to TreeNode using the helper
            var rootNode = await PSTHelper.PopulateTreeAsync(PstFilePath, emailFolders);
            Nodes.Add(rootNode);

            // Select Inbox or first node after populating
            if (rootNode.Nodes.Count > 0)
                SelectedNode = rootNode.Nodes.FirstOrDefault(n => n.Name.Equals("Inbox", StringComparison.OrdinalIgnoreCase))
                               ?? rootNode.Nodes[0];
        }
        [RelayCommand]
        public async Task FilterMessages()
        {
            // IsLoading covers only the first page, and the finally block clears it even when
            // loading throws.
            IsLoading = true;

            try
            {
                // LoadIndex, both lists and the header label are cleared before loading, so the
                // first page starts at message 0 under a fresh header.
                LoadIndex = 0;
                Messages.Clear();
                FilteredMessages.Clear();
                _currentGroupLabel = string.Empty;

                await LoadMoreCommand();

                // Reflects only the first page; when nothing matches, SelectedMessage keeps its
                // previous value.
                HasMessages = FilteredMessages.Count > 0;
                if (HasMessages)
                {
                    // Picks the first message, skipping the header that always precedes it.
                    SelectedMessage = FilteredMessages.OfType<MessageInfo>().FirstOrDefault();
                }
            }
            finally
            {
                IsLoading = false;
            }
        }
        private void AddMessageWithGroupHeader(MessageInfo message)
        {
            var groupLabel = GetDateGroupLabel(message.DateTime);

            // A header is added only when the label differs from that of the last added message;
            // _currentGroupLabel carries this across pages.
            if (groupLabel != _currentGroupLabel)
            {
                _currentGroupLabel = groupLabel;
                FilteredMessages.Add(new GroupHeaderItem(groupLabel));
            }

            FilteredMessages.Add(message);
        }

        private void SortBatchMessages(List<MessageInfo> batchMessages)
        {
            if (IsSortDescending)
            {
                // Comparing right to left gives newest first.
                batchMessages.Sort((left, right) => right.DateTime.CompareTo(left.DateTime));
            }
            else
            {
                batchMessages.Sort((left, right) => left.DateTime.CompareTo(right.DateTime));
            }
        }

        private static string GetDateGroupLabel(DateTime dt)
        {
            var today = DateTime.Today;
            // Counts days between calendar dates, ignoring time of day; a future date gives a
            // negative count and therefore falls into Last Week.
            int daysAgo = (today - dt.Date).Days;

            if (daysAgo == 0) return "Today";
            if (daysAgo == 1) return "Yesterday";
            // Example with today the 20th: the 18th is 2 days ago and gives Last Week, the 5th is
            // 15 days ago and gives This Month, and a date in the previous month from the 20th on
            // gives Last Month.
            if (daysAgo <= 7) return "Last Week";
            if (dt.Month == today.Month && dt.Year == today.Year) return "This Month";
            if (dt >= today.AddMonths(-1).Date) return "Last Month";
            // Anything older is labelled by month name and year in the current culture.
            return dt.ToString("MMMM yyyy");
        }

        /// <summary>
        /// Must be called for the view model to stop receiving theme events.
        /// </summary>
        public void Dispose()
        {
            // Unsubscribe from theme change events
            Avalonia.Application.Current!.ActualThemeVariantChanged -= OnThemeChanged;
        }

        /// <summary>
        /// Every active criterion must pass in turn: a case-insensitive text match on sender name
        /// or address, To, Cc, Bcc or subject, where null fields count as no match, then the
        /// attachment check, then read state.
        /// </summary>
        private bool FilterQuery(MapiMessage message)
        {
            bool hasTextMatch = !string.IsNullOrEmpty(FilterText) &&
                                ((message.SenderName?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                                 (message.SenderEmailAddress?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                                 (message.DisplayTo?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                                 (message.Subject?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                                 (message.DisplayCc?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) ?? false) ||
                                 (message.DisplayBcc?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) ?? false));

            // If there is a query and it doesn't match, exclude it
            if (!string.IsNullOrEmpty(FilterText) && !hasTextMatch)
            {
                return false;
            }

            // Apply the selected attachment filter before the read/unread filter.
            bool hasNonInlineAttachments = !IsHasAttachmentsChecked || message.Attachments.Any(a => !a.IsInline);
            
            // With the attachment filter off, hasNonInlineAttachments is forced true and
            // attachments are not enumerated; inline attachments never satisfy the filter.
            if (IsHasAttachmentsChecked && !hasNonInlineAttachments) return false;

            if (IsReadChecked || IsUnreadChecked)
            {
                // Read state comes from the MSGFLAG_READ bit; since the two checks exclude each
                // other, only one side of the test below applies.
                bool isRead = message.Flags.HasFlag(MapiMessageFlags.MSGFLAG_READ);
                bool matches = (IsReadChecked && isRead) || (IsUnreadChecked && !isRead);
                if (!matches) return false;
            }

            return true;
        }

    }
}
