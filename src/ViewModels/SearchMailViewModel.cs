/*
 * Searches the messages of every opened file. SearchAsync opens each file in turn on a thread-pool
 * task, and Walk recurses through that file's tree nodes. Walk looks up each folder by its entry
 * id and tests the subject, sender and recipients with a case-insensitive substring match. Hits
 * become SearchResultItem rows that start selected, and BuildProgressViewModel passes the selected
 * messages on with the chosen format and naming.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Aspose.Email.Mapi;
using Aspose.Email.Storage.Pst;
using CommunityToolkit.Mvvm.ComponentModel;
using TorveBex.Models;

namespace TorveBex.ViewModels
{
    public partial class SearchResultItem : ObservableObject
    {
        public string FolderName { get; set; } = "";
        public string Sender { get; set; } = "";
        public string Subject { get; set; } = "";
        public DateTime Date { get; set; }
        /// <summary>
        /// Keeps the whole message object, so the export can use it without reopening the file.
        /// </summary>
        public MapiMessage Message { get; set; }

        /// <summary>
        /// Rows start selected, so exporting straight after a search includes every hit.
        /// </summary>
        [ObservableProperty]
        private bool _isSelected = true;
    }

    /// <summary>
    /// Finds the messages of the opened files whose subject, sender or recipients hold a text, and
    /// hands the chosen ones to ProgressWindow's search-result export.
    /// </summary>
    public partial class SearchMailViewModel : ViewModelBase
    {
        private readonly ObservableCollection<TreeNode> _nodes;

        public static string[] Formats { get; } = { "PST", "MBOX", "MSG", "EML", "EMLX", "HTML", "MHTML" };

        public string[] NamingConventions => ExportWindowViewModel.NamingConventions;

        public ObservableCollection<SearchResultItem> Results { get; } = new ObservableCollection<SearchResultItem>();

        [ObservableProperty]
        private string _searchText = "";

        [ObservableProperty]
        private string _selectedFormat = Formats[0];

        [ObservableProperty]
        private string _namingConvention = ExportWindowViewModel.NamingConventions[0];

        [ObservableProperty]
        private string _destinationPath = "";

        [ObservableProperty]
        private bool _isSearching;

        public SearchMailViewModel(ObservableCollection<TreeNode> nodes)
        {
            _nodes = nodes;
        }

        public async Task<int> SearchAsync()
        {
            // IsSearching is cleared in the finally block, so the busy state ends even when a file
            // fails to open or read.
            IsSearching = true;
            Results.Clear();
            // Leading and trailing spaces are ignored. An empty search text matches every message
            // that has any non-null tested field, because Contains("") is true.
            string text = SearchText.Trim();
            try
            {
                // Takes a snapshot of the roots, so files opened during the search are not visited
                // in this run.
                foreach (var root in _nodes.ToList())
                {
                    var found = await Task.Run(() =>
                    {
                        var items = new List<SearchResultItem>();
                        using var stream = new FileStream(root.File, FileMode.Open, FileAccess.Read, FileShare.Read);
                        using var pst = PersonalStorage.FromStream(stream);
                        Walk(pst, root.Nodes, text, items);
                        return items;
                    });
                    // Hits are added after each file's task finishes, on the calling context, so
                    // the list grows one file at a time.
                    found.ForEach(Results.Add);
                }
            }
            finally
            {
                IsSearching = false;
            }
            return Results.Count;
        }

        private static void Walk(PersonalStorage pst, IEnumerable<TreeNode> nodes, string text, List<SearchResultItem> items)
        {
            foreach (var node in nodes)
            {
                // Each tree node is looked up in the storage by its entry id string. A folder's
                // own messages are tested before its subfolders, depth first.
                foreach (var message in pst.GetFolderById(node.EntryIdString).EnumerateMapiMessages())
                {
                    // A message matches on its subject, sender name, sender address, or any
                    // recipient's display name or address.
                    if (Holds(message.Subject, text) || Holds(message.SenderName, text) || Holds(message.SenderEmailAddress, text) ||
                        message.Recipients.Any(r => Holds(r.DisplayName, text) || Holds(r.EmailAddress, text)))
                    {
                        items.Add(new SearchResultItem
                        {
                            FolderName = node.Name,
                            Sender = string.IsNullOrEmpty(message.SenderName) ? message.SenderEmailAddress : message.SenderName,
                            Subject = message.Subject,
                            Date = message.DeliveryTime,
                            Message = message
                        });
                    }
                }
                Walk(pst, node.Nodes, text, items);
            }
        }

        /// <summary>
        /// Null fields never match.
        /// </summary>
        private static bool Holds(string value, string text) => value?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false;

        public ExportProgressViewModel BuildProgressViewModel()
        {
            return new ExportProgressViewModel
            {
                Messages = new ObservableCollection<MapiMessage>(Results.Where(r => r.IsSelected).Select(r => r.Message)),
                DestinationPath = DestinationPath,
                ExportFormat = SelectedFormat.ToLowerInvariant(),
                NamingConvention = NamingConvention
            };
        }
    }
}
