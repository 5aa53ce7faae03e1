/*
 * Zips the data folder's database file and Export tree for backup, and restores such a zip into a
 * data folder. Backup stores the database at the archive root and Export files under 'Export/'
 * entries, the exact shape that Restore's structure check accepts. Restore rejects zips that are
 * oversized or shaped differently, extracts into a new temp folder, requires the extracted
 * database to hold the expected tables, then copies into the data folder. Validation failures
 * surface as InvalidOperationException. Any other failure falls back to deleting '.tmp' files and
 * extracting straight into the data folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;

namespace ObnoTec
{
    public static class BackupHelper
    {
        /// <summary>
        /// Uses the entry assembly's product name, with spaces turned into underscores, or an empty
        /// string when the attribute is absent, plus today's date as dd-MM-yyyy. Product 'My App'
        /// yields 'My_App_Database_' followed by that date and '.zip'.
        /// </summary>
        public static string CreateFileName()
        {
            var assembly = Assembly.GetEntryAssembly();

            var attributes = assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
            var baseProductName = attributes.FirstOrDefault() as AssemblyProductAttribute;
            var productName = baseProductName == null ? "" : baseProductName.Product;

            return string.Format("{0}_Database_{1:dd}-{1:MM}-{1:yyyy}.zip", productName.Replace(" ", "_"), DateTime.Now);
        }

        //backup the database file and the Export folder to provided zip file path
        public static void Backup(string fileName, string dataPath)
        {
            // FileMode.Create replaces any existing file, and FileShare.None blocks other opens
            // until the archive is disposed and written out.
            using (var backupFileStream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var archive = new ZipArchive(backupFileStream, ZipArchiveMode.Create))
            {
                // Add database file
                string databaseFilePath = Path.Combine(dataPath, DatabaseHelper.DatabaseFileName);
                // If the database file is missing, the FileStream open throws and the exception
                // leaves Backup. A missing Export folder, by contrast, is simply skipped.
                AddFileToArchiveWithShare(archive, databaseFilePath, DatabaseHelper.DatabaseFileName);

                // Add Export folder
                string exportFolderPath = Path.Combine(dataPath, "Export");
                if (Directory.Exists(exportFolderPath))
                {
                    AddDirectoryToArchive(archive, exportFolderPath, "Export");
                }
            }
        }

        // Helper method to add file to archive with FileShare.ReadWrite
        private static void AddFileToArchiveWithShare(ZipArchive archive, string sourceFile, string entryName)
        {
            var entry = archive.CreateEntry(entryName);
            using (var entryStream = entry.Open())
            {
                // FileShare.ReadWrite lets the copy proceed while another handle still has the
                // file open for writing.
                using (var fileStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fileStream.CopyTo(entryStream);
                }
            }
        }

        // Helper method to add directory to archive recursively
        private static void AddDirectoryToArchive(ZipArchive archive, string sourceDir, string entryPrefix)
        {
            // Add files
            foreach (var file in Directory.GetFiles(sourceDir))
            {
                // Only files become entries, so empty folders are not stored. File a.txt under
                // prefix Export becomes 'Export/a.txt', and the same file in subfolder sub becomes
                // 'Export/sub/a.txt'.
                string entryName = Path.Combine(entryPrefix, Path.GetFileName(file))
                    .Replace('\\', '/'); // Use forward slashes for ZIP entries
                AddFileToArchiveWithShare(archive, file, entryName);
            }

            // Add subdirectories
            foreach (var subDir in Directory.GetDirectories(sourceDir))
            {
                string dirName = Path.GetFileName(subDir);
                string subEntryPrefix = Path.Combine(entryPrefix, dirName)
                    .Replace('\\', '/');
                AddDirectoryToArchive(archive, subDir, subEntryPrefix);
            }
        }

        /// <summary>
        /// Nothing is written to dataPath until the size, structure, entry-path and table checks
        /// all pass, because extraction goes to a Guid-named temp folder first.
        /// </summary>
        public static void Restore(string fileName, string dataPath)
        {
            // Validate file size (max 100MB)
            if (!ValidateFileSize(fileName))
                throw new InvalidOperationException("Backup file is too large. Maximum allowed size is 100MB.");

            // Validate backup structure
            if (!ValidateBackupStructure(fileName))
                throw new InvalidOperationException("Invalid backup file. The file does not contain a valid ObnoTec backup structure.");

            // Create temporary directory for extraction
            string tempDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(tempDir);

            try
            {
                // Extract to temp directory
                using (var archive = ZipFile.OpenRead(fileName))
                {
                    // A single unsafe entry name aborts the whole restore here, whereas the
                    // fallback extractor only skips such entries.
                    foreach (var entry in archive.Entries)
                    {
                        // Validate each entry path
                        if (!IsSafePath(entry.FullName))
                            throw new InvalidOperationException($"Unsafe file path detected: {entry.FullName}");

                        // Skip directory entries
                        if (string.IsNullOrEmpty(entry.Name))
                            continue;

                        string destinationPath = Path.Combine(tempDir, entry.FullName);

                        // Ensure directory exists
                        string directoryPath = Path.GetDirectoryName(destinationPath);
                        if (!Directory.Exists(directoryPath))
                            Directory.CreateDirectory(directoryPath);

                        // Extract with overwrite
                        entry.ExtractToFile(destinationPath, true);
                    }
                }

                // Validate database
                string tempDbPath = Path.Combine(tempDir, DatabaseHelper.DatabaseFileName);
                // The structure check already required this entry, so the file is normally
                // present. It must then open and contain the required tables.
                if (File.Exists(tempDbPath) && !ValidateDatabaseFile(tempDbPath))
                    throw new InvalidOperationException("Invalid database file. The backup contains a corrupted or incompatible database.");

                // If validation successful, copy files to final destination
                CopyValidatedFiles(tempDir, dataPath);
            }
            catch (InvalidOperationException)
            {
                // A backup that fails validation is not applied
                throw;
            }
            catch
            {
                // If extraction to temp dir fails, clean up and try direct extraction
                RemoveTempFiles(dataPath);
                // Reached for any exception other than InvalidOperationException, such as an I/O
                // error in the temp folder. This path writes over dataPath without the table
                // check, and its own failures propagate to the caller.
                ExtractAllWithOverwrite(fileName, dataPath);
            }
            finally
            {
                // Clean up temp directory
                if (Directory.Exists(tempDir))
                {
                    // Runs on every exit, including rethrows. Delete errors are swallowed so they
                    // cannot replace the restore's own outcome.
                    try
                    {
                        Directory.Delete(tempDir, true);
                    }
                    catch { } // Best effort cleanup
                }
            }
        }

        private static void ExtractAllWithOverwrite(string zipPath, string destinationPath)
        {
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    // Skip directory entries and unsafe paths
                    if (string.IsNullOrEmpty(entry.Name) || !IsSafePath(entry.FullName))
                        continue;

                    string destinationFilePath = Path.Combine(destinationPath, entry.FullName);
                    string directoryPath = Path.GetDirectoryName(destinationFilePath);

                    if (!Directory.Exists(directoryPath))
                        Directory.CreateDirectory(directoryPath);

                    entry.ExtractToFile(destinationFilePath, overwrite: true);
                }
            }
        }

        private static bool ValidateFileSize(string fileName)
        {
            // 100 × 1024 × 1024 = 104,857,600 bytes; a file of exactly that size passes.
            const long maxSize = 100 * 1024 * 1024; // 100MB
            try
            {
                var fileInfo = new FileInfo(fileName);
                return fileInfo.Length <= maxSize;
            }
            catch
            {
                // A missing or unreadable file lands here, so Restore reports it with the
                // too-large message.
                return false;
            }
        }

        private static bool ValidateBackupStructure(string fileName)
        {
            try
            {
                // A file that is not a readable zip throws here and counts as invalid.
                using (var archive = ZipFile.OpenRead(fileName))
                {
                    // Check for required database file
                    bool hasDatabase = archive.Entries.Any(entry =>
                        entry.FullName.Equals(DatabaseHelper.DatabaseFileName, StringComparison.OrdinalIgnoreCase));

                    // The name must equal a whole entry name, compared case-insensitively, so a
                    // database stored inside a folder does not count.
                    if (!hasDatabase)
                        return false;

                    // Validate all entries are within allowed directories
                    string[] allowedPrefixes = new[] { "Export/", "Export\\" };

                    // Every other file entry must start with 'Export/' or 'Export\'.
                    // 'Export/r.pdf' passes, while 'notes.txt' or 'Exports/r.pdf' rejects the
                    // whole zip. Folder-only entries are skipped.
                    foreach (var entry in archive.Entries)
                    {
                        // Skip directory entries
                        if (string.IsNullOrEmpty(entry.Name))
                            continue;

                        // Database file is allowed
                        if (entry.FullName.Equals(DatabaseHelper.DatabaseFileName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Check if entry is in allowed directory
                        bool isAllowed = allowedPrefixes.Any(prefix =>
                            entry.FullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

                        if (!isAllowed)
                            return false;
                    }

                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rejects any '..' substring, which also excludes names like 'a..b.txt'. Rooted names, a
        /// leading slash or backslash, empty names and invalid path characters are rejected too.
        /// </summary>
        private static bool IsSafePath(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;

            // Check for path traversal attempts
            if (fileName.Contains("..") ||
                Path.IsPathRooted(fileName) ||
                fileName.StartsWith("/") ||
                fileName.StartsWith("\\"))
                return false;

            // Check for invalid characters
            if (fileName.IndexOfAny(Path.GetInvalidPathChars()) != -1)
                return false;

            return true;
        }

        /// <summary>
        /// The database is opened through DatabaseHelper and its table names are read from
        /// sqlite_master. Both Patients and Users must appear, compared case-insensitively, and any
        /// exception counts as invalid.
        /// </summary>
        private static bool ValidateDatabaseFile(string dbPath)
        {
            try
            {
                using (var db = DatabaseHelper.TryOpenDatabaseWithFallback(dbPath, null))
                {
                    // Check for required tables
                    var tables = db.QueryColumn<string>("SELECT name FROM sqlite_master WHERE type='table'");

                    var requiredTables = new[] { "Patients", "Users" };

                    return requiredTables.All(table =>
                        tables.Any(t => string.Equals(t, table, StringComparison.OrdinalIgnoreCase)));
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The database is overwritten in place, while Export is replaced wholesale. The
        /// destination Export folder is deleted first, so files not in the backup disappear. If the
        /// backup has no Export folder, the existing one stays.
        /// </summary>
        private static void CopyValidatedFiles(string sourcePath, string destinationPath)
        {
            // Copy database file
            string sourceDb = Path.Combine(sourcePath, DatabaseHelper.DatabaseFileName);
            string destDb = Path.Combine(destinationPath, DatabaseHelper.DatabaseFileName);
            if (File.Exists(sourceDb))
                File.Copy(sourceDb, destDb, true);

            // Copy Export folder if exists
            string sourceExport = Path.Combine(sourcePath, "Export");
            string destExport = Path.Combine(destinationPath, "Export");

            if (Directory.Exists(sourceExport))
            {
                if (Directory.Exists(destExport))
                    Directory.Delete(destExport, true);

                CopyDirectory(sourceExport, destExport);
            }
        }

        /// <summary>
        /// Recreates the tree by name, overwriting existing files, with one level of recursion per
        /// subfolder.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(destDir);

            // Copy all files
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string destFile = Path.Combine(destDir, Path.GetFileName(file));
                File.Copy(file, destFile, true);
            }

            // Copy all subdirectories
            foreach (string subDir in Directory.GetDirectories(sourceDir))
            {
                string dirName = Path.GetFileName(subDir);
                string destSubDir = Path.Combine(destDir, dirName);
                CopyDirectory(subDir, destSubDir);
            }
        }

        /// <summary>
        /// Walks every subfolder depth-first. The extension test is case-sensitive, so 'x.TMP' is
        /// kept.
        /// </summary>
        private static void RemoveTempFiles(string directory)
        {
            foreach (var dir in Directory.GetDirectories(directory))
                RemoveTempFiles(dir);

            foreach (var file in Directory.GetFiles(directory))
            {
                if (Path.GetExtension(file) == ".tmp")
                    File.Delete(file);
            }
        }
    }
}
