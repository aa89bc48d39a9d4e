using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Aspose.Email.Storage.Pst;
using TorveBex.Helpers;
using TorveBex.Models;

namespace TorveBex.ViewModels
{
    /// <summary>
    /// The folder trees of one kind of folder (contacts, tasks or notes) of the opened files.
    /// </summary>
    public class FolderTreeViewModel : ViewModelBase
    {
        private readonly Func<string, Task<IEnumerable<FolderInfo>>> _getFolders;

        public ObservableCollection<TreeNode> Nodes { get; } = new ObservableCollection<TreeNode>();

        public FolderTreeViewModel(Func<string, Task<IEnumerable<FolderInfo>>> getFolders)
        {
            _getFolders = getFolders;
        }

        public async Task PopulateTree(string path)
        {
            Nodes.Add(await PSTHelper.PopulateTreeAsync(path, await _getFolders(path)));
        }
    }
}
