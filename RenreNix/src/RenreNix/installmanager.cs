/*
 * Installs and uninstalls catalog games for Playnite. Install fetches the game's manifest, then
 * runs the rest inside a global progress dialog: it downloads the archive with resume and pause
 * support, unless a matching earlier download already opens, and checks the archive's size and
 * SHA-256. It then extracts the archive into a sibling staging folder, writes an ownership marker
 * holding the game id, and swaps staging into the install folder, keeping the old folder as a
 * backup until the swap succeeds. Uninstall deletes files only when that marker matches the game
 * id, and keeps the playnite_files folder.
 */
using Playnite.SDK;
using Playnite.SDK.Models;
using Playnite.SDK.Plugins;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace RenreNix
{
    /// <summary>
    /// Drives one game's install. The cancellation source, running flag and pause gate are shared
    /// by Install, the worker running inside the progress dialog, and the Cancel, Pause and Resume
    /// calls.
    /// </summary>
    public class SymeRelInstallController : InstallController
    {
        private readonly IPlayniteAPI playniteApi;
        private readonly Game game;
        /// <summary>
        /// Created for each install run, then disposed and set to null in the worker's finally
        /// block. While it is null, Cancel does nothing.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// Set before the progress dialog opens and cleared in its finally block. While it is set,
        /// a second Install only shows a message and raises no install event.
        /// </summary>
        private bool isRunning;
        /// <summary>
        /// Starts signalled. Pause resets it, which blocks the download that receives this event,
        /// and Resume sets it again. A run sets it both when it starts and when it ends, so a run
        /// never begins or ends paused.
        /// </summary>
        private readonly ManualResetEventSlim pauseEvent = new ManualResetEventSlim(true);
        private static readonly ILogger Logger = LogManager.GetLogger();


        public SymeRelInstallController(Game game, IPlayniteAPI api) : base(game)
        {
            this.game = game;
            this.playniteApi = api;
        }

        /// <summary>
        /// A manifest error is reported before any state changes and ends the install as cancelled.
        /// Every failure path in the worker also ends as cancelled, so Playnite is always given an
        /// install result.
        /// </summary>
        public override void Install(InstallActionArgs args)
        {
            if (isRunning)
            {
                playniteApi.Dialogs.ShowMessage("نصب این بازی در حال انجام است.");
                return;
            }

            GameManifest manifest;
            try
            {
                // Fetched on the calling thread before the progress dialog exists, so a missing
                // manifest never opens the dialog.
                manifest = GetManifest();
            }
            catch (Exception ex)
            {
                playniteApi.Dialogs.ShowErrorMessage("مانیفست بازی پیدا نشد:\n" + ex.Message, "خطای نصب");
                InvokeOnInstallationCancelled(new GameInstallationCancelledEventArgs());
                return;
            }

            isRunning = true;
            // Clears any pause left over from an earlier Pause call, so the new download does not
            // start blocked.
            pauseEvent.Set();
            cancellation = new CancellationTokenSource();
            var cancelToken = cancellation.Token;

            var options = new GlobalProgressOptions(
                "در حال نصب بازی " + game.Name, true);

            // The second argument of the options makes the dialog cancellable. The dialog's own
            // token reaches StartInstallation together with cancelToken.
            playniteApi.Dialogs.ActivateGlobalProgress(progressArgs =>
            {
                try
                {
                    // Progress is reported as a percentage, so a value of 100 fills the bar.
                    progressArgs.ProgressMaxValue = 100;
                    progressArgs.IsIndeterminate = false;
                    StartInstallation(manifest, progressArgs, cancelToken);
                }
                catch (OperationCanceledException)
                {
                    InvokeOnInstallationCancelled(new GameInstallationCancelledEventArgs());
                }
                catch (AggregateException exception)
                {
                    // An aggregate that contains a cancellation at any nesting depth counts as a
                    // user cancel, and no error is shown.
                    if (IsCancellation(exception))
                    {
                        InvokeOnInstallationCancelled(new GameInstallationCancelledEventArgs());
                    }
                    else
                    {
                        playniteApi.Dialogs.ShowErrorMessage(
                            "خطا در نصب بازی:\n" + GetErrorMessage(exception),
                            "خطای نصب");
                        InvokeOnInstallationCancelled(new GameInstallationCancelledEventArgs());
                    }
                }
                catch (Exception ex)
                {
                    // A failed install is shown, then ended as cancelled so the game is no longer
                    // marked as installing.
                    playniteApi.Dialogs.ShowErrorMessage(
                        "خطا در نصب بازی:\n" + GetErrorMessage(ex),
                        "خطای نصب");
                    InvokeOnInstallationCancelled(new GameInstallationCancelledEventArgs());
                }
                finally
                {
                    // Runs on every outcome. It releases the running flag and any pause, and drops
                    // the token source, so a later Cancel has nothing to signal.
                    isRunning = false;
                    pauseEvent.Set();
                    cancellation.Dispose();
                    cancellation = null;
                }
            }, options);
        }

        /// <summary>
        /// Signals the token that StartInstallation links with the dialog's own token. Between runs
        /// the source is null and this call does nothing.
        /// </summary>
        public void Cancel()
        {
            if (cancellation != null)
                cancellation.Cancel();
        }

        /// <summary>
        /// Takes effect only while a run is active. The reset event then blocks the download until
        /// Resume is called or the run ends.
        /// </summary>
        public void Pause()
        {
            if (isRunning)
                pauseEvent.Reset();
        }

        public void Resume()
        {
            pauseEvent.Set();
        }

        public bool IsInstallSupported
        {
            get { return true; }
        }

        /// <summary>
        /// Turns the game name into a slug through CatalogHelper and asks the catalog for that
        /// slug's manifest. Install catches any exception thrown here.
        /// </summary>
        private GameManifest GetManifest()
        {
            var slug = CatalogHelper.NormalizeToSlug(game.Name);
            // FP_CATALOG_URL, when set, points the catalog at another server.
            return CatalogHelper.GetManifest(
                Environment.GetEnvironmentVariable("FP_CATALOG_URL") ?? RenreNix.CatalogUrl, slug);
        }


        private void StartInstallation(
            GameManifest manifest,
            GlobalProgressActionArgs progressArgs,
            CancellationToken installCancelToken)
        {
            // Either the progress dialog or the controller's Cancel stops the install.
            var cancelToken = CancellationTokenSource.CreateLinkedTokenSource(
                progressArgs.CancelToken, installCancelToken).Token;
            // Checked before any download, because the archive's byte length is later compared
            // exactly with this value, and the reuse test depends on it too.
            if (manifest.InstallSize <= 0)
            {
                throw new InvalidDataException("مقدار InstallSize در مانیفست تعریف نشده یا نامعتبر است.");
            }

            if (!IsValidSha256(manifest.ArchiveSha256))
            {
                throw new InvalidDataException("مقدار ArchiveSha256 در مانیفست تعریف نشده یا معتبر نیست.");
            }

            Uri archiveUri;
            // Only absolute http or https URLs pass. A relative path, or a file or ftp URI, is
            // rejected before anything is written to disk.
            if (!Uri.TryCreate(manifest.ArchiveUrl, UriKind.Absolute, out archiveUri)
            || (archiveUri.Scheme != Uri.UriSchemeHttp
            && archiveUri.Scheme != Uri.UriSchemeHttps))
            {
                throw new InvalidDataException("ArchiveUrl باید یک آدرس HTTP یا HTTPS معتبر باشد.");
            }
            if (string.IsNullOrEmpty(game.InstallDirectory))
                throw new InvalidDataException("InstallDirectory برای بازی مشخص نشده است.");

            // Expands {PlayniteDir} and makes the path absolute, so the staging and backup names
            // built below are siblings of a full path.
            var installDir = ResolveInstallDirectory(game.InstallDirectory);
            // The archive is stored inside the install folder's playnite_files folder, which
            // CopyMetadataDirectory carries into the new install.
            var tempDir = Path.Combine(installDir, "playnite_files", "temp");
            Directory.CreateDirectory(tempDir);

            var extension = GetArchiveExtension(manifest);
            // With slug "abc" and type "rar" the archive becomes temp\abc.rar. A fixed name lets a
            // later attempt find the same file and resume or reuse it.
            var fileName = !string.IsNullOrEmpty(manifest.Slug) ? manifest.Slug : "game";
            var archivePath = Path.Combine(tempDir, fileName + extension);
            // Logs only whether a password exists and its length, never the password itself.
            Logger.Info(
                "Starting archive installation. URL: " + manifest.ArchiveUrl + ", Path: "
                + archivePath + ", Type: " + manifest.ArchiveType
                + ", ExpectedSize: " + manifest.InstallSize
                + ", PasswordProvided: " + !string.IsNullOrEmpty(manifest.ArchivePassword)
                + ", PasswordLength: " + (manifest.ArchivePassword == null ? 0 : manifest.ArchivePassword.Length));

            // A leftover archive is reused without downloading only if it exists, has exactly
            // InstallSize bytes and opens with the manifest password. The hash is still checked
            // below in both cases.
            var isArchiveValid = File.Exists(archivePath)
            && new FileInfo(archivePath).Length == manifest.InstallSize
            && ArchiveHelper.IsValidArchive(archivePath, manifest.ArchivePassword);

            if (!isArchiveValid)
            {
                // Resumes a partial file at archivePath where possible. The callback refreshes the
                // dialog's text and bar, and the pause event lets Pause block the transfer.
                DownloadHelper.DownloadFileWithResume(
                    manifest.ArchiveUrl,
                    archivePath,
                    progress =>
                    {
                        // For example, 300 of 700 MiB shows in whole megabytes, while totals of 1
                        // GiB or more switch to gigabytes with two decimals.
                        var size = FormatProgressSize(
                            progress.DownloadedBytes,
                            progress.TotalBytes);

                        var speed = FormatSpeed(progress.SpeedBytesPerSecond);

                        progressArgs.Text = string.Format(
                            "در حال دانلود بازی {0}:\n{1}  |  سرعت: {2} MB/s  |  زمان: {3}",
                            game.Name,
                            size,
                            speed,
                            FormatRemainingTime(
                                progress.EstimatedSecondsRemaining));

                        progressArgs.CurrentProgressValue =
                            progress.ProgressPercentage;
                    },
                    cancelToken,
                    pauseEvent);
            }
            else
            {
                progressArgs.CurrentProgressValue = 100;
            }

            // Catches a cancel that arrived as the download finished, before any check spends time
            // on the file.
            cancelToken.ThrowIfCancellationRequested();
            if (!File.Exists(archivePath))
                throw new FileNotFoundException("فایل آرشیو دانلود نشد.", archivePath);

            // A reused archive already passed this test inside isArchiveValid, so the test is
            // repeated only for a fresh download.
            if (!isArchiveValid)
            {
                if (!ArchiveHelper.IsValidArchive(archivePath, manifest.ArchivePassword))
                {
                    // Deleting both the file and its resume state makes the next attempt download
                    // from zero, rather than resume a bad file.
                    TryDeleteInvalidArchive(archivePath);
                    Logger.Error(
                        "Downloaded archive failed password/content validation. Path: "
                        + archivePath + ", PasswordProvided: "
                        + !string.IsNullOrEmpty(manifest.ArchivePassword)
                        + ", PasswordLength: "
                        + (manifest.ArchivePassword == null ? 0 : manifest.ArchivePassword.Length));
                    throw new InvalidDataException(
                        string.IsNullOrEmpty(manifest.ArchivePassword)
                            ? "آرشیو قابل خواندن نیست. ممکن است آرشیو رمزگذاری شده "
                            + "باشد و رمز عبور آن در مانیفست تعریف نشده باشد."
                            : "آرشیو قابل خواندن نیست. رمز عبور آرشیو ممکن است نادرست باشد.");
                }
            }

            // بررسی حجم فایل نصب
            progressArgs.IsIndeterminate = true;
            progressArgs.Text = "در حال بررسی حجم فایل " + game.Name;

            // A reused archive is measured again here too. On a mismatch it is deleted, so the
            // next run fetches it again.
            var actualSize = new FileInfo(archivePath).Length;
            if (actualSize != manifest.InstallSize)
            {
                TryDeleteInvalidArchive(archivePath);
                throw new InvalidDataException(
                    "حجم فایل دانلودشده با مانیفست مطابقت ندارد.\nحجم مورد انتظار: "
                    + manifest.InstallSize
                    + " بایت\nحجم دریافت\u200Cشده: "
                    + actualSize
                    + " بایت");
            }

            cancelToken.ThrowIfCancellationRequested();

            // بررسی سلامت فایل نصب
            progressArgs.Text = "در حال بررسی سلامت فایل " + game.Name;

            // Trimmed the same way as in IsValidSha256. The comparison ignores case because both
            // hex cases are accepted.
            var expectedHash = manifest.ArchiveSha256.Trim();
            var actualHash = ArchiveHelper.ComputeSha256(archivePath);

            if (!string.Equals(actualHash, expectedHash,
                StringComparison.OrdinalIgnoreCase))
            {
                TryDeleteInvalidArchive(archivePath);
                throw new InvalidDataException(
                    "فایل دانلودشده سالم نیست؛ مقدار SHA256 مطابقت ندارد.\n"
                    + "SHA256 مورد انتظار: " + expectedHash + "\n"
                    + "SHA256 محاسبه\u200Cشده: " + actualHash);
            }

            cancelToken.ThrowIfCancellationRequested();

            // نصب بازی
            progressArgs.Text = "در حال نصب بازی " + game.Name;

            // Staging and backup sit beside the install folder, for example C:\Games\X.installing
            // and C:\Games\X.backup, so each Directory.Move between them stays within one parent
            // folder.
            var stagingDirectory = installDir + ".installing";
            var backupDirectory = installDir + ".backup";

            // Recovers from a run that stopped partway through a swap, before a new staging folder
            // is built.
            CleanupInterruptedInstall(
                installDir,
                stagingDirectory,
                backupDirectory);

            Directory.CreateDirectory(stagingDirectory);
            // Copies the existing playnite_files tree, including the temp folder holding the
            // downloaded archive, so that tree is kept in the new install folder after the swap.
            CopyMetadataDirectory(installDir, stagingDirectory);

            try
            {
                // Any extraction failure is rewrapped with a message that depends on whether a
                // password was given, and the original exception is kept as the inner exception.
                ArchiveHelper.ExtractArchive(
                    archivePath,
                    stagingDirectory,
                    manifest.ArchivePassword);
            }
            catch (Exception exception)
            {
                throw new InvalidDataException(
                    string.IsNullOrEmpty(manifest.ArchivePassword)
                        ? "استخراج آرشیو ناموفق بود. ممکن است آرشیو رمزگذاری شده "
                        + "باشد و رمز عبور آن در مانیفست تعریف نشده باشد."
                        : "استخراج آرشیو ناموفق بود. رمز عبور آرشیو ممکن است نادرست باشد.",
                    exception);
            }

            // Rejects an empty or rooted ExecutablePath before the extracted files are used.
            var relativeExecutable = NormalizeRelativePath(manifest.ExecutablePath);
            var executableInStaging = ResolveExecutablePath(
                stagingDirectory,
                relativeExecutable);

            // Checked inside staging, so a bad archive layout fails before the current install
            // folder is moved aside.
            if (!File.Exists(executableInStaging))
                throw new FileNotFoundException(
                    "فایل اجرایی بازی پیدا نشد.",
                    executableInStaging);

            // The uninstall controller requires this marker, holding the game id, before it
            // deletes any files. The marker is written only into a staging folder that is fully
            // extracted and checked.
            File.WriteAllText(
                GetOwnershipMarkerPath(stagingDirectory),
                game.GameId);

            SwapInstallDirectories(
                installDir,
                stagingDirectory,
                backupDirectory);

            // Resolved again against the final folder, because the path checked above points into
            // staging, which no longer exists after the swap.
            var executablePath = ResolveExecutablePath(
                installDir,
                relativeExecutable);

            // The archive's resume state is no longer needed once the game is installed.
            DownloadHelper.DeleteDownloadState(archivePath);

            // The changes to the game object and the database update are passed to the UI
            // dispatcher.
            RunOnPlayniteThread(() =>
            {
                game.IsInstalled = true;
                game.GameActions = new ObservableCollection<GameAction>
        {
            new GameAction
            {
                Type = GameActionType.File,
                Path = executablePath,
                IsPlayAction = true,
                Name = "Play"
            }
        };

                playniteApi.Database.Games.Update(game);

                InvokeOnInstalled(
                    new GameInstalledEventArgs());
            });

            // پاکسازی
            DeleteDirectoryIfExists(backupDirectory);
            // After the swap, tempDir points at the copy of temp inside the new install folder, so
            // the archive is removed only after the install has been recorded.
            DeleteDirectoryIfExists(tempDir);
        }

        /// <summary>
        /// Moves the current install aside, then moves staging in. If the second move throws and
        /// the install folder is missing, the backup is moved back so the previous install stays in
        /// place, and the exception is rethrown.
        /// </summary>
        private static void SwapInstallDirectories(
            string installDir,
            string stagingDir,
            string backupDir)
        {
            // A stale backup would make the following move fail, so it is removed first.
            if (Directory.Exists(backupDir))
                Directory.Delete(backupDir, true);

            if (Directory.Exists(installDir))
                Directory.Move(installDir, backupDir);

            try
            {
                Directory.Move(stagingDir, installDir);
            }
            catch
            {
                if (!Directory.Exists(installDir)
                    && Directory.Exists(backupDir))
                {
                    Directory.Move(backupDir, installDir);
                }

                throw;
            }
        }

        /// <summary>
        /// Handles what an interrupted run leaves behind. Staging is always discarded. A backup
        /// without an install folder means the swap stopped between its two moves, so the backup is
        /// restored. A backup next to an existing install folder is deleted.
        /// </summary>
        private static void CleanupInterruptedInstall(
            string installDir,
            string stagingDir,
            string backupDir)
        {
            if (Directory.Exists(stagingDir))
                Directory.Delete(stagingDir, true);

            if (!Directory.Exists(installDir)
                && Directory.Exists(backupDir))
            {
                Directory.Move(backupDir, installDir);
            }
            else if (Directory.Exists(installDir)
                && Directory.Exists(backupDir))
            {
                Directory.Delete(backupDir, true);
            }
        }

        private static void CopyMetadataDirectory(
            string installDir,
            string stagingDir)
        {
            var metadata = Path.Combine(installDir, "playnite_files");

            if (Directory.Exists(metadata))
            {
                CopyDirectory(
                    metadata,
                    Path.Combine(stagingDir, "playnite_files"));
            }
        }

        /// <summary>
        /// Copies recursively and overwrites existing files. An empty source still creates the
        /// destination folder.
        /// </summary>
        private static void CopyDirectory(
            string sourceDir,
            string destinationDir)
        {
            Directory.CreateDirectory(destinationDir);

            foreach (var file in Directory.GetFiles(sourceDir))
            {
                File.Copy(
                    file,
                    Path.Combine(
                        destinationDir,
                        Path.GetFileName(file)),
                    true);
            }

            foreach (var dir in Directory.GetDirectories(sourceDir))
            {
                CopyDirectory(
                    dir,
                    Path.Combine(
                        destinationDir,
                        Path.GetFileName(dir)));
            }
        }

        private static void DeleteDirectoryIfExists(string directory)
        {
            if (Directory.Exists(directory))
                Directory.Delete(directory, true);
        }

        /// <summary>
        /// Removes a bad archive with its download state, so the next attempt downloads it anew.
        /// </summary>
        private static void TryDeleteInvalidArchive(
            string archivePath)
        {
            // Errors while deleting are swallowed, so the validation error thrown afterwards is
            // the one reported.
            try
            {
                if (File.Exists(archivePath))
                    File.Delete(archivePath);
                DownloadHelper.DeleteDownloadState(archivePath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Accepts exactly 64 hex digits after trimming, in either case. For example, a
        /// 64-character string containing one 'g' fails.
        /// </summary>
        private static bool IsValidSha256(string hash)
        {
            if (string.IsNullOrWhiteSpace(hash))
                return false;

            hash = hash.Trim();

            if (hash.Length != 64)
                return false;

            foreach (var character in hash)
            {
                var isDigit =
                    character >= '0'
                    && character <= '9';

                var isLowerHex =
                    character >= 'a'
                    && character <= 'f';

                var isUpperHex =
                    character >= 'A'
                    && character <= 'F';

                if (!isDigit && !isLowerHex && !isUpperHex)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the action inline when there is no WPF application or the caller is already on its
        /// dispatcher thread. Otherwise Invoke blocks until the action finishes on the UI thread.
        /// </summary>
        private void RunOnPlayniteThread(Action action)
        {
            var dispatcher = Application.Current == null
                ? null
                : Application.Current.Dispatcher;

            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action);
        }

        /// <summary>
        /// The uninstall controller has its own copy of this method. Both must build the same path,
        /// or uninstall refuses to delete.
        /// </summary>
        private static string GetOwnershipMarkerPath(string installDirectory)
        {
            return Path.Combine(installDirectory, "playnite_files", ".4p-installed");
        }

        /// <summary>
        /// 1048576 is 1024 squared, so 3145728 bytes per second prints as 3.0.
        /// </summary>
        private static string FormatSpeed(double bytesPerSecond)
        {
            return (bytesPerSecond / 1048576d).ToString("0.0");
        }
        /// <summary>
        /// Below 1 GiB, integer division truncates, so 1.9 MiB shows as 1.
        /// </summary>
        private static string FormatProgressSize(long downloadedBytes, long totalBytes)
        {
            const long gigabyte = 1024L * 1024L * 1024L;

            if (totalBytes < gigabyte)
            {
                return string.Format(
                    "حجم: {0} از {1} مگابایت",
                    downloadedBytes / (1024L * 1024L),
                    totalBytes / (1024L * 1024L));
            }

            return string.Format(
                "حجم: {0:0.00} از {1:0.00} گیگابایت",
                downloadedBytes / (double)gigabyte,
                totalBytes / (double)gigabyte);
        }
        /// <summary>
        /// Flattens nested aggregates, so a cancellation wrapped at any depth is found.
        /// </summary>
        private static bool IsCancellation(AggregateException exception)
        {
            foreach (var innerException in exception.Flatten().InnerExceptions)
            {
                if (innerException is OperationCanceledException)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// For a flattened aggregate, recursively reports only the first inner exception. Other
        /// exceptions use their own Message.
        /// </summary>
        private static string GetErrorMessage(Exception exception)
        {
            var aggregate = exception as AggregateException;

            if (aggregate != null
                && aggregate.Flatten().InnerExceptions.Count > 0)
            {
                return GetErrorMessage(
                    aggregate.Flatten().InnerExceptions[0]);
            }

            return exception.Message;
        }

        /// <summary>
        /// Under 60 seconds returns a fixed phrase. Otherwise the minutes round up, so 61 seconds
        /// shows as 2 minutes, and 120 seconds also shows as 2.
        /// </summary>
        private static string FormatRemainingTime(int seconds)
        {
            if (seconds < 60)
                return "کمتر از یک دقیقه";

            var minutes = (int)Math.Ceiling(seconds / 60d);

            if (minutes == 1)
                return "۱ دقیقه";

            return minutes + " دقیقه";
        }

        /// <summary>
        /// Trims the path and converts the alternate separator to the platform separator. Rooted
        /// paths such as C:\x.exe or \x.exe are rejected, while ".." segments are left for
        /// GetSafePath to check.
        /// </summary>
        private static string NormalizeRelativePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidDataException("مسیر نسبی در مانیفست تعریف نشده است.");

            var normalized = path.Trim().Replace(
                Path.AltDirectorySeparatorChar,
                Path.DirectorySeparatorChar);

            if (Path.IsPathRooted(normalized))
                throw new InvalidDataException("مسیرهای مانیفست باید نسبی باشند.");

            return normalized;
        }

        /// <summary>
        /// Tries the path as given, then with its first segment removed, so archives work whether
        /// or not their contents are wrapped in a top folder. For example, Game\bin\run.exe falls
        /// back to bin\run.exe. If neither file exists, the first form is returned, and the
        /// caller's existence check reports it.
        /// </summary>
        private static string ResolveExecutablePath(string installDirectory, string relativePath)
        {
            var resolved = GetSafePath(installDirectory, relativePath);
            if (File.Exists(resolved))
                return resolved;

            var separatorIndex = relativePath.IndexOf(Path.DirectorySeparatorChar);
            if (separatorIndex < 0)
                separatorIndex = relativePath.IndexOf(Path.AltDirectorySeparatorChar);

            if (separatorIndex >= 0)
            {
                var trimmedPath = relativePath.Substring(separatorIndex + 1);
                var candidate = GetSafePath(installDirectory, trimmedPath);
                if (File.Exists(candidate))
                    return candidate;
            }

            return resolved;
        }

        /// <summary>
        /// Replaces the {PlayniteDir} token with Playnite's application path, then makes the result
        /// absolute, resolving any relative path against the current working directory.
        /// </summary>
        private string ResolveInstallDirectory(string installDirectory)
        {
            if (string.IsNullOrWhiteSpace(installDirectory))
                throw new InvalidDataException("InstallDirectory برای بازی مشخص نشده است.");

            var value = installDirectory.Trim();

            var playniteDir = playniteApi.Paths.ApplicationPath;

            value = value.Replace("{PlayniteDir}", playniteDir);

            return Path.GetFullPath(value);
        }

        /// <summary>
        /// Combines and normalizes the path so ".." segments are resolved, then requires the result
        /// to start with the root plus a separator. For example, root C:\G with ..\x.exe becomes
        /// C:\x.exe and throws. The added separator keeps C:\Games2 from matching C:\Games.
        /// </summary>
        private static string GetSafePath(string root, string relativePath)
        {
            var fullPath = Path.GetFullPath(Path.Combine(root, relativePath));

            var rootWithSeparator = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            if (!fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("ExecutablePath خارج از پوشه نصب است.");

            return fullPath;
        }

        /// <summary>
        /// An explicit rar or zip type takes priority. Otherwise a URL ending in .rar gives .rar,
        /// and anything else, including a missing URL, gives .zip.
        /// </summary>
        private static string GetArchiveExtension(GameManifest manifest)
        {
            var type = (manifest.ArchiveType ?? string.Empty).Trim().ToLowerInvariant();

            if (type == "rar" || type == "zip")
                return "." + type;

            return manifest.ArchiveUrl != null && manifest.ArchiveUrl.EndsWith(".rar", StringComparison.OrdinalIgnoreCase) ? ".rar" : ".zip";
        }

    }

    /// <summary>
    /// Removes the files of an install made by SymeRelInstallController, but only after the user
    /// confirms and the ownership marker matches the game id.
    /// </summary>
    public class SymeRelUninstallController : UninstallController
    {
        private readonly IPlayniteAPI playniteApi;
        private readonly Game game;

        public SymeRelUninstallController(Game game, IPlayniteAPI api) : base(game)
        {
            this.game = game;
            this.playniteApi = api;
        }

        /// <summary>
        /// An empty install directory, a folder that no longer exists, a declined prompt and a
        /// marker mismatch all return without raising OnUninstalled. Any exception is shown in an
        /// error dialog.
        /// </summary>
        public override void Uninstall(UninstallActionArgs args)
        {
            try
            {
                if (string.IsNullOrEmpty(game.InstallDirectory))
                    return;

                var installDir = ResolveInstallDirectory(game.InstallDirectory);

                if (!Directory.Exists(installDir))
                    return;

                var result = playniteApi.Dialogs.ShowMessage(
                    "آیا از حذف فایل\u200Cهای بازی مطمئن هستید؟",
                    "حذف بازی",
                    MessageBoxButton.YesNo);

                if (result != MessageBoxResult.Yes)
                    return;

                // بررسی مالکیت
                var ownershipMarker = GetOwnershipMarkerPath(installDir);

                // A missing marker, or one holding a different id, stops the deletion. The
                // comparison trims the file text and ignores case.
                if (!File.Exists(ownershipMarker)
                    || !string.Equals(
                        File.ReadAllText(ownershipMarker).Trim(),
                        game.GameId,
                        StringComparison.OrdinalIgnoreCase))
                {
                    playniteApi.Dialogs.ShowErrorMessage(
                        "این پوشه توسط لانچر ایجاد نشده است؛ حذف متوقف شد.",
                        "حذف ایمن");
                    return;
                }

                // The configured value keeps any {PlayniteDir} token, and that value is written
                // back instead of the resolved path.
                var configuredInstallDirectory = game.InstallDirectory;

                // The marker is deleted first because RemoveInstalledFilesPreservingMetadata keeps
                // playnite_files, where the marker lives, so it would otherwise remain.
                File.Delete(ownershipMarker);
                RemoveInstalledFilesPreservingMetadata(installDir);

                // Runs on the UI dispatcher. The record is marked uninstalled with no actions and
                // the configured directory, then saved. After OnUninstalled is raised, the same
                // values are applied and saved once more.
                RunOnPlayniteThread(() =>
                {
                    game.InstallDirectory = configuredInstallDirectory;
                    game.IsInstalled = false;
                    game.GameActions = null;

                    playniteApi.Database.Games.Update(game);

                    InvokeOnUninstalled(
                        new GameUninstalledEventArgs());

                    game.InstallDirectory =
                        configuredInstallDirectory;

                    game.IsInstalled = false;
                    game.GameActions = null;

                    playniteApi.Database.Games.Update(game);
                });
            }
            catch (Exception ex)
            {
                playniteApi.Dialogs.ShowErrorMessage("خطا در حذف بازی:\n" + ex.Message, "خطای حذف");
            }
        }

        public bool IsUninstallSupported
        {
            get { return true; }
        }

        /// <summary>
        /// Unlike the install controller's version, this does not reject blank input; Uninstall
        /// checks for an empty value before calling it.
        /// </summary>
        private string ResolveInstallDirectory(string installDirectory)
        {
            var value = installDirectory.Trim();

            value = value.Replace("{PlayniteDir}", playniteApi.Paths.ApplicationPath);

            return Path.GetFullPath(value);
        }

        private static string GetOwnershipMarkerPath(string installDirectory)
        {
            return Path.Combine(installDirectory, "playnite_files", ".4p-installed");
        }


        private static void RunOnPlayniteThread(Action action)
        {
            var dispatcher = Application.Current == null
                ? null
                : Application.Current.Dispatcher;

            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action);
        }

        /// <summary>
        /// Deletes the top-level files and every subfolder except playnite_files, matched in any
        /// case. The install folder itself and its metadata stay in place.
        /// </summary>
        private static void RemoveInstalledFilesPreservingMetadata(
            string installDirectory)
        {
            foreach (var file in Directory.GetFiles(installDirectory))
            {
                File.Delete(file);
            }

            foreach (var directory in Directory.GetDirectories(installDirectory))
            {
                if (string.Equals(
                    Path.GetFileName(directory),
                    "playnite_files",
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                Directory.Delete(directory, true);
            }
        }
    }
}
