/*
 * ProgressViewModel carries only the running flag. ExportProgressViewModel adds the export inputs,
 * which are set once before the progress window opens. It also adds observable progress fields
 * that are updated during the export and read afterwards, such as IsCancelled.
 */
using System;
using System.Collections.ObjectModel;
using Aspose.Email.Mapi;
using CommunityToolkit.Mvvm.ComponentModel;
using TorveBex.Models;

namespace TorveBex.ViewModels
{
    public partial class ProgressViewModel : ViewModelBase
    {
        [ObservableProperty]
        private bool _isRunning;
    }

    /// <summary>
    /// What ProgressWindow reads: the checked trees (or the search results in Messages), the
    /// format and options, and the progress it reports back.
    /// </summary>
    public partial class ExportProgressViewModel : ProgressViewModel
    {
        public ObservableCollection<TreeNode> Nodes { get; set; } = new ObservableCollection<TreeNode>();
        /// <summary>
        /// Filled by the search export instead of Nodes; the tree export leaves it empty.
        /// </summary>
        public ObservableCollection<MapiMessage> Messages { get; set; } = new ObservableCollection<MapiMessage>();
        public string DestinationPath { get; set; } = "";
        public string ExportFormat { get; set; } = "pst";
        public string NamingConvention { get; set; } = "Subject";
        public bool IsDateFilterChecked { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }

        [ObservableProperty]
        private string _exportCompleted = "";

        [ObservableProperty]
        private string _currentFolderName = "";

        [ObservableProperty]
        private double _progressValue;

        [ObservableProperty]
        private double _progressMaximum;

        /// <summary>
        /// Read after the window closes, to tell a cancelled export apart from one that stopped on
        /// its own.
        /// </summary>
        [ObservableProperty]
        private bool _isCancelled;
    }
}
