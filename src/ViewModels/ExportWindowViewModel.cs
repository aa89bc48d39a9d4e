/*
 * Holds the export dialog's state. The constructor starts loading one folder tree per file into
 * Nodes and exposes that work as Loading, which callers await before reading the trees. The chosen
 * format decides whether a naming convention applies and how the format string is spelled.
 * BuildProgressViewModel copies the choices into a new ExportProgressViewModel and shares the same
 * Nodes collection, so the check states carry over.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Aspose.Email.Storage.Pst;
using CommunityToolkit.Mvvm.ComponentModel;
using TorveBex.Helpers;
using TorveBex.Models;

namespace TorveBex.ViewModels
{
    /// <summary>
    /// The export choices: each file's folder tree with check boxes, the format, the naming
    /// convention, the date filter and the destination folder.
    /// </summary>
    public partial class ExportWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// The names that ProgressWindow.ExportMessage knows.
        /// </summary>
        public static string[] NamingConventions { get; } =
        {
            "Subject", "Subject+Date(YYYY-MM-DD)", "Subject+Date(DD-MM-YYYY)", "Date(YYYY-MM-DD)+Subject",
            "Date(DD-MM-YYYY)+Subject", "From+Subject+Date(DD-MM-YYYY)", "From+Subject+Date(YYYY-MM-DD)",
            "Date(DD-MM-YYYY)+From+Subject", "Date(YYYY-MM-DD)+From+Subject", "Unique Id"
        };

        /// <summary>
        /// Every value of the enum in declaration order, for the format list.
        /// </summary>
        public ExportOptions[] Options { get; } = Enum.GetValues<ExportOptions>();

        public ObservableCollection<TreeNode> Nodes { get; } = new ObservableCollection<TreeNode>();

        public Task Loading { get; }

        /// <summary>
        /// Defaults to PST. Every change also raises a change notification for IsNamingVisible.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsNamingVisible))]
        private ExportOptions _selectedOption = ExportOptions.PST;

        [ObservableProperty]
        private string _namingConvention = NamingConventions[0];

        [ObservableProperty]
        private bool _isDateFilterChecked;

        [ObservableProperty]
        private DateTime? _startDate = DateTime.Today.AddMonths(-1);

        [ObservableProperty]
        private DateTime? _endDate = DateTime.Today;

        [ObservableProperty]
        private string _destinationPath = "";

        /// <summary>
        /// Hidden for PST and both MBOX choices; every other format shows the naming list.
        /// </summary>
        public bool IsNamingVisible => SelectedOption is not (ExportOptions.PST or ExportOptions.SingleMBOX or ExportOptions.SeparateMBOX);

        /// <summary>
        /// As ProgressWindow compares it: the two MBOX choices by name, the others in lower case.
        /// </summary>
        public string ExportFormat => SelectedOption is ExportOptions.SingleMBOX or ExportOptions.SeparateMBOX
            ? SelectedOption.ToString()
            : SelectedOption.ToString().ToLowerInvariant();

        /// <summary>
        /// True when any folder below any file's root is checked, at any depth. A checked root on
        /// its own does not count, because only root.Nodes is tested.
        /// </summary>
        public bool HasCheckedFolder => Nodes.Any(root => root.Nodes.Any(IsChecked));

        public ExportWindowViewModel(ObservableCollection<string> files)
        {
            // The file list is copied first, so later changes to the caller's collection do not
            // affect what is loaded. The work is not awaited here, so its exceptions surface where
            // Loading is awaited.
            Loading = LoadTreesAsync(files.ToList());
        }

        private async Task LoadTreesAsync(System.Collections.Generic.List<string> files)
        {
            foreach (var file in files)
            {
                // Files are read one after another on thread-pool tasks, so the trees appear in
                // the same order as the files.
                var folders = await Task.Run(() =>
                {
                    using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                    using var pst = PersonalStorage.FromStream(stream);
                    return pst.RootFolder.GetSubFolders().ToList();
                });
                // Nodes.Add runs after the await, on the context the loading started from.
                Nodes.Add(await PSTHelper.PopulateTreeAsync(file, folders));
            }
        }

        public ExportProgressViewModel BuildProgressViewModel()
        {
            return new ExportProgressViewModel
            {
                Nodes = Nodes,
                DestinationPath = DestinationPath,
                ExportFormat = ExportFormat,
                NamingConvention = NamingConvention,
                IsDateFilterChecked = IsDateFilterChecked,
                StartDate = StartDate,
                EndDate = EndDate
            };
        }

        /// <summary>
        /// Recursive: a node counts when it or any of its descendants is checked.
        /// </summary>
        private static bool IsChecked(TreeNode node) => node.IsChecked || node.Nodes.Any(IsChecked);
    }
}
