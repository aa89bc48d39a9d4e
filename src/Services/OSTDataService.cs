/*
 * Opens a PST or OST file read-only, reads the root folder's direct subfolders, and keeps those
 * whose container class matches the requested kind. Each public method fixes the class string. The
 * work runs on a thread-pool task, and the file is closed when the task ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Aspose.Email.Storage.Pst;

namespace TorveBex.Services
{
    /// <summary>
    /// A store's top folders of one kind, chosen by their container class.
    /// </summary>
    public class OSTDataService : IOSTDataService
    {
        public Task<IEnumerable<FolderInfo>> GetEmailFoldersAsync(string pstFilePath) => GetFoldersAsync(pstFilePath, "IPF.Note");
        public Task<IEnumerable<FolderInfo>> GetContactFoldersAsync(string pstFilePath) => GetFoldersAsync(pstFilePath, "IPF.Contact");
        public Task<IEnumerable<FolderInfo>> GetCalendarFoldersAsync(string pstFilePath) => GetFoldersAsync(pstFilePath, "IPF.Appointment");
        public Task<IEnumerable<FolderInfo>> GetTaskFoldersAsync(string pstFilePath) => GetFoldersAsync(pstFilePath, "IPF.Task");
        public Task<IEnumerable<FolderInfo>> GetNoteFoldersAsync(string pstFilePath) => GetFoldersAsync(pstFilePath, "IPF.StickyNote");

        private static Task<IEnumerable<FolderInfo>> GetFoldersAsync(string pstFilePath, string containerClass)
        {
            return Task.Run(() =>
            {
                // FileShare.Read lets other readers open the same file at the same time.
                using var stream = new FileStream(pstFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var pst = PersonalStorage.FromStream(stream);
                // A folder with no class of its own (as Outlook leaves some mail folders) is mail.
                return (IEnumerable<FolderInfo>)pst.RootFolder.GetSubFolders()
                    .Where(f => string.Equals(string.IsNullOrEmpty(f.ContainerClass) ? "IPF.Note" : f.ContainerClass, containerClass, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            });
        }
    }
}
