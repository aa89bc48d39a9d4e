using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TorveBex.Models
{
    /// <summary>
    /// One node of a folder tree: a file's root node (empty entry id) or one of its folders.
    /// </summary>
    public partial class TreeNode : ObservableObject
    {
        public string Name { get; set; } = "";
        public string File { get; set; } = "";
        public string EntryIdString { get; set; } = "";
        public int ItemCount { get; set; }
        public string IconName { get; set; } = "";
        public string FolderType { get; set; } = "";

        [ObservableProperty]
        private bool _isChecked;

        [ObservableProperty]
        private bool _isExpanded;

        public ObservableCollection<TreeNode> Nodes { get; } = new ObservableCollection<TreeNode>();

        public TreeNode()
        {
        }

        public TreeNode(string name, string file, string entryIdString, int itemCount, string iconName, bool isChecked, bool isExpanded, string folderType)
        {
            Name = name;
            File = file;
            EntryIdString = entryIdString;
            ItemCount = itemCount;
            IconName = iconName;
            _isChecked = isChecked;
            _isExpanded = isExpanded;
            FolderType = folderType;
        }

        /// <summary>
        /// Checking or unchecking a folder does the same to every folder below it.
        /// </summary>
        partial void OnIsCheckedChanged(bool value)
        {
            foreach (var node in Nodes)
            {
                node.IsChecked = value;
            }
        }
    }
}
