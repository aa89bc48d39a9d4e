using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace TorveBex.Services
{
    /// <summary>
    /// Keeps the last opened file in a small JSON file under the user's application-data folder.
    /// </summary>
    public class SettingsService : ISettingsService
    {
        private readonly string _settingsPath;

        public SettingsService()
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "TorveBex", "settings.json"))
        {
        }

        public SettingsService(string settingsPath)
        {
            _settingsPath = settingsPath;
        }

        public async Task<string?> GetLastOpenedFilePathAsync()
        {
            if (!File.Exists(_settingsPath))
            {
                return null;
            }
            try
            {
                using var document = JsonDocument.Parse(await File.ReadAllTextAsync(_settingsPath));
                return document.RootElement.TryGetProperty("LastOpenedFilePath", out var value) ? value.GetString() : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// A null path clears the setting; a relative one is kept as a full path, so that a start
        /// from another folder still finds it.
        /// </summary>
        public async Task SaveLastOpenedFilePathAsync(string filePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
            string? fullPath = filePath == null ? null : Path.GetFullPath(filePath);
            await File.WriteAllTextAsync(_settingsPath, JsonSerializer.Serialize(new { LastOpenedFilePath = fullPath }));
        }
    }
}
