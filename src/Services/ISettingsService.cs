/*
 * Declares asynchronous reading and saving of the last opened file path.
 */
using System.Threading.Tasks;

namespace TorveBex.Services
{
    public interface ISettingsService
    {
        /// <summary>
        /// The nullable result leaves room for no saved path.
        /// </summary>
        Task<string?> GetLastOpenedFilePathAsync();
        Task SaveLastOpenedFilePathAsync(string filePath);
    }
}
