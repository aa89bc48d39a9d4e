using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Aspose.Email.Mapi;

namespace TorveBex.Helpers
{
    public static class FileHelper
    {
        /// <summary>
        /// Opens a page in the system's browser; a machine with no browser opens nothing.
        /// </summary>
        public static Task OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Exception) { }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Writes the attachment to a temporary folder and opens it with its default program.
        /// </summary>
        public static async Task<string> SaveAndOpenAttachment(MapiAttachment attachment)
        {
            string folder = Path.Combine(Path.GetTempPath(), "TorveBex", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string name = string.Join("_", (attachment.LongFileName ?? attachment.FileName ?? "attachment").Split(Path.GetInvalidFileNameChars()));
            string path = Path.Combine(folder, name);
            await Task.Run(() => attachment.Save(path));
            await OpenUrl(path);
            return path;
        }
    }
}
