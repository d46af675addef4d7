/*
 * Saves and loads the AI settings as JSON in one fixed file under the user's documents folder, so
 * they last between runs. Both operations catch every exception and report success as a bool, so
 * callers can fall back to defaults instead of failing.
 */
using System.IO;
using System.Text.Json;
using ZalvoTo.Shared.Models;

namespace ZalvoTo.Shared.Services
{
    /// <summary>
    /// AiSettings.json beside SystemSettings.json, so a desktop host starts with the AI settings
    /// the user saved last.
    /// </summary>
    internal static class AiSettingsFileStore
    {
        private const string FileName = "AiSettings.json";

        /// <summary>
        /// The path is built the same way on every call, so TrySave and TryLoad always work on the
        /// same file.
        /// </summary>
        public static string GetDefaultPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "ZalvoTo",
                "Workspace",
                FileName);
        }

        /// <summary>Returns false instead of throwing on any I/O or serialization error.</summary>
        public static bool TrySave(AiSettings settings)
        {
            try
            {
                var path = GetDefaultPath();
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    // Creates the workspace folders on the first save; CreateDirectory does
                    // nothing when they already exist.
                    Directory.CreateDirectory(directory);
                }

                // Overwrites the whole file with the current settings on each save.
                File.WriteAllText(path, JsonSerializer.Serialize(settings));
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool TryLoad(out AiSettings? settings)
        {
            settings = null;
            try
            {
                var path = GetDefaultPath();
                if (!File.Exists(path))
                {
                    return false;
                }

                settings = JsonSerializer.Deserialize<AiSettings>(File.ReadAllText(path));
                // A file that holds the JSON literal null deserializes to null, and that counts as
                // not loaded.
                return settings is not null;
            }
            catch
            {
                settings = null;
                return false;
            }
        }
    }
}
