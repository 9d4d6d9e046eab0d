/*
 * Checks, extracts and hashes archive files, using SharpCompress for the archive work.
 * IsValidArchive and ExtractArchive both open archives through OpenArchive, which passes an empty
 * password to the library as no password. Extraction first writes every file entry into a new
 * folder under the temp path and checks that each entry path stays inside that folder. It then
 * merges the staged tree into the destination and deletes the staging folder whether or not
 * extraction succeeded. Failures are logged with whether a password was given and its length, but
 * not its text.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Playnite.SDK;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace RenreNix
{
    public static class ArchiveHelper
    {
        private static readonly ILogger Logger = LogManager.GetLogger();

        /// <summary>
        /// Streams the file through SHA-256 and returns the digest as 64 lowercase hex characters
        /// with the dashes removed. A null or empty path throws ArgumentException and a missing
        /// file throws FileNotFoundException, both before anything is read.
        /// </summary>
        public static string ComputeSha256(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("مسیر فایل برای محاسبه SHA256 مشخص نشده است.", "filePath");
            }

            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("فایل موردنظر برای محاسبه SHA256 پیدا نشد.", filePath);
            }

            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                var hash = sha256.ComputeHash(stream);
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Returns true only when the file exists, is non-empty, opens with the given password and
        /// yields at least one entry. Directory entries count toward that. Any exception while
        /// opening or reading is logged and turned into false instead of being thrown.
        /// </summary>
        public static bool IsValidArchive(string archivePath, string password = null)
        {
            if (!File.Exists(archivePath) || new FileInfo(archivePath).Length == 0)
            {
                return false;
            }

            try
            {
                using (var archive = OpenArchive(archivePath, password))
                {
                    var hasEntries = false;
                    foreach (var entry in archive.Entries)
                    {
                        hasEntries = true;
                        // Each file entry is read to its end so that decompression and decryption
                        // actually run, letting a wrong password or corrupt data throw here rather
                        // than pass as valid.
                        if (!entry.IsDirectory)
                        {
                            using (var input = entry.OpenEntryStream())
                            {
                                DrainEntryContent(input);
                            }
                        }
                    }

                    return hasEntries;
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Archive validation failed. Path: " + archivePath + ", PasswordProvided: " + (!string.IsNullOrEmpty(password)) + ", PasswordLength: " + (password == null ? 0 : password.Length));
                return false;
            }
        }

        public static void ExtractArchive(string archivePath, string destinationDirectory, string password = null)
        {
            if (!File.Exists(archivePath))
            {
                throw new FileNotFoundException("Archive file not found.", archivePath);
            }

            // A new GUID-named folder for each call keeps simultaneous extractions apart; the
            // finally block removes it.
            var stagingDirectory = Path.Combine(Path.GetTempPath(), "4p-extract-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stagingDirectory);

            try
            {
                using (var archive = OpenArchive(archivePath, password))
                {
                    foreach (var entry in archive.Entries)
                    {
                        if (entry.IsDirectory)
                        {
                            continue;
                        }

                        Logger.Debug("Extracting archive entry. Key: " + entry.Key + ", ExpectedSize: " + entry.Size + ", PasswordProvided: " + (!string.IsNullOrEmpty(password)));

                        // The key is joined to the staging folder and fully resolved, so a key
                        // like "../x" resolves outside it and the archive is rejected before
                        // anything reaches the destination.
                        var entryPath = entry.Key ?? string.Empty;
                        var outputPath = Path.GetFullPath(Path.Combine(stagingDirectory, entryPath));
                        // The trailing separator stops a sibling folder whose name merely starts
                        // with the staging folder's name from passing the StartsWith test.
                        var stagingRoot = Path.GetFullPath(stagingDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                        if (!outputPath.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("Archive contains an invalid path.");
                        }

                        var outputDirectory = Path.GetDirectoryName(outputPath);
                        if (!string.IsNullOrEmpty(outputDirectory))
                        {
                            Directory.CreateDirectory(outputDirectory);
                        }

                        using (var input = entry.OpenEntryStream())
                        using (var output = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            CopyEntryContent(input, output);
                        }
                    }
                }

                Directory.CreateDirectory(destinationDirectory);

                var rootEntries = Directory.GetFileSystemEntries(stagingDirectory);
                var rootDirectories = rootEntries.Where(Directory.Exists).ToArray();
                var rootFiles = rootEntries.Where(File.Exists).ToArray();

                // An archive holding one top-level folder and no top-level files is unwrapped. For
                // example, entries all under "Game/" end up as destination/bin/... rather than
                // destination/Game/bin/....
                if (rootFiles.Length == 0 && rootDirectories.Length == 1)
                {
                    MergeDirectory(rootDirectories[0], destinationDirectory);
                }
                else
                {
                    MergeDirectory(stagingDirectory, destinationDirectory);
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Archive extraction failed. Path: " + archivePath + ", Destination: " + destinationDirectory + ", PasswordProvided: " + (!string.IsNullOrEmpty(password)) + ", PasswordLength: " + (password == null ? 0 : password.Length));
                // The original exception is rethrown after logging, and the finally block still
                // deletes the staging folder.
                throw;
            }
            finally
            {
                if (Directory.Exists(stagingDirectory))
                {
                    Directory.Delete(stagingDirectory, true);
                }
            }
        }

        /// <summary>
        /// Reads and discards the stream in 80 KB blocks, only to force the entry's data to be
        /// decoded.
        /// </summary>
        private static void DrainEntryContent(Stream input)
        {
            var buffer = new byte[81920];
            int bytesRead;
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
            }
        }

        private static void CopyEntryContent(Stream input, Stream output)
        {
            var buffer = new byte[81920];
            int bytesRead;
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }

        private static IArchive OpenArchive(string archivePath, string password)
        {
            return ArchiveFactory.OpenArchive(archivePath, new ReaderOptions
            {
                Password = string.IsNullOrEmpty(password) ? null : password
            });
        }

        /// <summary>
        /// Copies the tree recursively and overwrites files with the same name. Files already in
        /// the destination that are not in the source are left as they are.
        /// </summary>
        private static void MergeDirectory(string sourceDirectory, string destinationDirectory)
        {
            Directory.CreateDirectory(destinationDirectory);
            foreach (var sourceFile in Directory.GetFiles(sourceDirectory))
            {
                var destinationFile = Path.Combine(destinationDirectory, Path.GetFileName(sourceFile));
                File.Copy(sourceFile, destinationFile, true);
            }

            foreach (var sourceChildDirectory in Directory.GetDirectories(sourceDirectory))
            {
                var destinationChildDirectory = Path.Combine(destinationDirectory, Path.GetFileName(sourceChildDirectory));
                MergeDirectory(sourceChildDirectory, destinationChildDirectory);
            }
        }
    }
}
