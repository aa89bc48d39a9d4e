/*
 * Declares asynchronous lookups that each take a storage file path and return that file's folders
 * of one item kind (email, contacts, calendar, tasks or notes) as Aspose.Email FolderInfo objects.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Aspose.Email.Storage.Pst; 

namespace TorveBex.Services
{
    public interface IOSTDataService
    {
        Task<IEnumerable<FolderInfo>> GetEmailFoldersAsync(string pstFilePath);
        Task<IEnumerable<FolderInfo>> GetContactFoldersAsync(string pstFilePath);
        Task<IEnumerable<FolderInfo>> GetCalendarFoldersAsync(string pstFilePath);
        Task<IEnumerable<FolderInfo>> GetTaskFoldersAsync(string pstFilePath);
        Task<IEnumerable<FolderInfo>> GetNoteFoldersAsync(string pstFilePath);
    }
}
