/*
 * Stores one thumbnail image per user id as a file under a temp folder in the application path,
 * and reads it back. Both methods accept only strings that parse as a Guid. The file name uses the
 * Guid's 32-digit "N" form, so different spellings of the same id share one file.
 */
using Silver.Core;
using System;
using System.IO;

namespace Silver.Services
{
    public static class RememberedUserThumbnailStore
    {
        private static readonly object FileLock = new();

        public static bool Save(string userId, byte[] thumbnail)
        {
            // Unparseable ids and null or empty images return false instead of throwing.
            if (!Guid.TryParse(userId, out var parsedUserId) || thumbnail == null || thumbnail.Length == 0)
                return false;

            var filePath = GetPath(parsedUserId);
            var directoryPath = Path.GetDirectoryName(filePath);
            var temporaryPath = filePath + ".tmp";

            // The lock serializes saves, so two writers never share the ".tmp" file. The move with
            // overwrite then replaces the final file in a single step.
            lock (FileLock)
            {
                Directory.CreateDirectory(directoryPath);
                File.WriteAllBytes(temporaryPath, thumbnail);
                File.Move(temporaryPath, filePath, true);
            }

            return true;
        }

        public static bool TryGet(string userId, out byte[] thumbnail)
        {
            thumbnail = null;
            if (!Guid.TryParse(userId, out var parsedUserId))
                return false;

            var filePath = GetPath(parsedUserId);
            if (!File.Exists(filePath))
                return false;

            try
            {
                thumbnail = File.ReadAllBytes(filePath);
                // An empty file is reported as not found.
                return thumbnail.Length > 0;
            }
            catch (IOException)
            {
                thumbnail = null;
                return false;
            }
        }

        private static string GetPath(Guid userId)
        {
            // AppContext.BaseDirectory is used when no configured application path is available.
            var applicationPath = GlobalConfiguration.Instance?.PhysicalApplicationPath;
            if (string.IsNullOrWhiteSpace(applicationPath))
                applicationPath = AppContext.BaseDirectory;

            return Path.Combine(applicationPath, "temp", "remembered-user-thumbnails", $"{userId:N}.image");
        }
    }
}
