/*
 * Downloads a URL to a file, with resume, retry, pause and cancellation. The server is first
 * probed with a one-byte range request. If ranges work and the file is at least 4 MiB, four byte
 * ranges download at once into numbered part files that are then joined in order; otherwise the
 * file streams sequentially. A side file at the destination path plus ".download" records the URL
 * and total size, and partial data is reused only while that record still matches. Progress goes
 * to a callback, a ManualResetEventSlim blocks work while reset, and transient network or IO
 * errors are retried after growing delays.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net;

namespace RenreNix
{
    /// <summary>
    /// Snapshot handed to the progress callback; every report builds a new instance.
    /// </summary>
    public class DownloadProgressInfo
    {
        public long DownloadedBytes { get; set; }
        public long TotalBytes { get; set; }
        public int ProgressPercentage { get; set; }
        public double SpeedBytesPerSecond { get; set; }
        public int EstimatedSecondsRemaining { get; set; }
    }

    /// <summary>
    /// Holds the byte counter in a field so parallel workers can add to it with Interlocked.Add by
    /// reference.
    /// </summary>
    internal class DownloadProgressState
    {
        public long DownloadedBytes;
    }

    public static class DownloadHelper
    {
        /// <summary>
        /// The file is split into this many ranges, one task each.
        /// </summary>
        private const int WorkerCount = 4;
        private const long MinimumParallelDownloadSize = 4L * 1024L * 1024L;
        private const string MetadataSuffix = ".download";
        /// <summary>
        /// Applies to both the response wait and each read or write on the connection.
        /// </summary>
        private const int RequestTimeoutMilliseconds = 120000;
        /// <summary>
        /// Counts the first try, so a failing part or sequential download is retried at most four
        /// times.
        /// </summary>
        private const int MaximumDownloadAttempts = 5;

        public static void DownloadFileWithResume(string url, string destinationPath, Action<DownloadProgressInfo> progressCallback, CancellationToken cancellationToken)
        {
            DownloadFileWithResume(url, destinationPath, progressCallback, cancellationToken, null);
        }

        /// <summary>
        /// Picks parallel mode only when the probe succeeds, the server answers ranges and the size
        /// is at least MinimumParallelDownloadSize. Anything else goes to the sequential path with
        /// retries.
        /// </summary>
        public static void DownloadFileWithResume(string url, string destinationPath, Action<DownloadProgressInfo> progressCallback, CancellationToken cancellationToken, ManualResetEventSlim pauseEvent)
        {
            // These ServicePointManager settings apply to the whole process, not just this call.
            // The connection limit is raised so four workers can each hold a connection to the
            // same host.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, WorkerCount);

            try
            {
                long totalBytes;
                bool supportsRanges;
                if (!TryGetDownloadInfo(url, out totalBytes, out supportsRanges) ||
                    !supportsRanges ||
                    totalBytes < MinimumParallelDownloadSize)
                {
                    DownloadSequentialWithRetry(url, destinationPath, progressCallback, cancellationToken, pauseEvent);
                    return;
                }

                DownloadParallel(url, destinationPath, totalBytes, progressCallback, cancellationToken, pauseEvent);
            }
            catch (WebException webException)
            {
                // A WebException escaping either path is rewrapped as an IOException carrying the
                // web status and inner message. Other exceptions, cancellation included, pass
                // through unchanged.
                var status = webException.Status.ToString();
                var innerMessage = webException.InnerException == null ? webException.Message : webException.Message + " (" + webException.InnerException.Message + ")";
                throw new IOException("Unable to download '" + url + "'. Web status: " + status + ". " + innerMessage, webException);
            }
        }

        public static void DownloadFileWithResume(string url, string destinationPath, Action<DownloadProgressInfo> progressCallback)
        {
            DownloadFileWithResume(url, destinationPath, progressCallback, CancellationToken.None);
        }

        /// <summary>
        /// Sends a request for byte 0 only and reports the total size and whether the server
        /// answered 206. Returns false when the request fails or no positive size is found.
        /// </summary>
        private static bool TryGetDownloadInfo(string url, out long totalBytes, out bool supportsRanges)
        {
            totalBytes = 0;
            supportsRanges = false;

            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                ConfigureRequest(request);
                request.AddRange(0, 0);
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    supportsRanges = response.StatusCode == HttpStatusCode.PartialContent;
                    var contentRange = response.Headers["Content-Range"];
                    if (supportsRanges && !string.IsNullOrEmpty(contentRange))
                    {
                        var slash = contentRange.LastIndexOf('/');
                        if (slash >= 0)
                        {
                            // A header such as "bytes 0-0/52428800" yields 52428800. A "*" total
                            // fails to parse, leaving 0, so the method returns false.
                            long.TryParse(contentRange.Substring(slash + 1), out totalBytes);
                        }
                    }
                    else if (response.ContentLength > 0)
                    {
                        // A plain 200 reply means no range support, but its Content-Length still
                        // serves as the size for sequential resume matching.
                        totalBytes = response.ContentLength;
                    }
                }
            }
            catch
            {
                // Any failure, including a server that rejects the range request, is treated as
                // having no size information.
                return false;
            }

            return totalBytes > 0;
        }

        private static void DownloadParallel(
            string url,
            string destinationPath,
            long totalBytes,
            Action<DownloadProgressInfo> progressCallback,
            CancellationToken cancellationToken,
            ManualResetEventSlim pauseEvent)
        {
            var destinationDirectory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrEmpty(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }

            var partDirectory = destinationPath + ".parts";
            var metadataPath = destinationPath + MetadataSuffix;
            // Stale or missing metadata means old parts belong to another file or URL. Those are
            // deleted and fresh metadata is written before any part downloads, so an interrupted
            // run can resume later.
            if (!IsMatchingMetadata(metadataPath, url, totalBytes))
            {
                DeleteFile(destinationPath);
                DeleteDirectory(partDirectory);
                WriteMetadata(metadataPath, url, totalBytes);
            }

            Directory.CreateDirectory(partDirectory);

            var tasks = new System.Collections.Generic.List<Task>();
            // The counter starts at the bytes already in part files, so a resumed download reports
            // progress from where it stopped.
            var progressState = new DownloadProgressState
            {
                DownloadedBytes = GetExistingPartBytes(partDirectory, totalBytes)
            };
            var stopwatch = Stopwatch.StartNew();
            // Ceiling division spreads the size over the workers, and the last range takes the
            // remainder. For 10,000,001 bytes the chunk is 2,500,001, and range 3 runs from
            // 7,500,003 to 10,000,000, which is 2,499,998 bytes.
            var chunkSize = (totalBytes + WorkerCount - 1) / WorkerCount;
            ReportProgress(progressCallback, progressState.DownloadedBytes, totalBytes, stopwatch);
            for (var index = 0; index < WorkerCount; index++)
            {
                var start = index * chunkSize;
                var end = Math.Min(totalBytes - 1, start + chunkSize - 1);
                // Stops when a worker's range would begin past the last byte.
                if (start > end)
                {
                    break;
                }

                // Each task gets its own copy of the index; otherwise every closure would capture
                // the shared loop variable.
                var partIndex = index;
                tasks.Add(Task.Run(() => DownloadPart(
                    url,
                    Path.Combine(partDirectory, partIndex + ".part"),
                    start,
                    end,
                    totalBytes,
                    progressCallback,
                    cancellationToken,
                    pauseEvent,
                    progressState,
                    stopwatch), cancellationToken));
            }

            // A failed or canceled part makes WaitAll throw an AggregateException. Part files and
            // metadata stay in place for a later resume.
            Task.WaitAll(tasks.ToArray());
            cancellationToken.ThrowIfCancellationRequested();

            // Parts are appended in index order, which matches their byte ranges. The part folder
            // and metadata remain afterwards; DeleteDownloadState removes them.
            using (var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                for (var index = 0; index < tasks.Count; index++)
                {
                    var partPath = Path.Combine(partDirectory, index + ".part");
                    using (var input = new FileStream(partPath, FileMode.Open, FileAccess.Read))
                    {
                        input.CopyTo(output);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the resume metadata and part folder but leaves the downloaded file itself.
        /// </summary>
        public static void DeleteDownloadState(string destinationPath)
        {
            DeleteFile(destinationPath + MetadataSuffix);
            DeleteDirectory(destinationPath + ".parts");
        }

        private static void DownloadPart(
            string url,
            string partPath,
            long start,
            long end,
            long totalBytes,
            Action<DownloadProgressInfo> progressCallback,
            CancellationToken cancellationToken,
            ManualResetEventSlim pauseEvent,
            DownloadProgressState progressState,
            Stopwatch stopwatch)
        {
            var expectedLength = end - start + 1;
            for (var attempt = 1; attempt <= MaximumDownloadAttempts; attempt++)
            {
                try
                {
                    // A part longer than its range cannot be trusted and is discarded. A part of
                    // exactly the expected length is already complete, so no request is made.
                    var existingPartLength = File.Exists(partPath) ? new FileInfo(partPath).Length : 0L;
                    if (existingPartLength > expectedLength)
                    {
                        DeleteFile(partPath);
                        existingPartLength = 0;
                    }

                    if (existingPartLength == expectedLength)
                    {
                        return;
                    }

                    // Resumes right after the bytes already on disk. For a range of 0 to 2,621,439
                    // with 1,000 bytes present, it requests 1000-2621439, which is 2,620,440
                    // bytes.
                    var resumeStart = start + existingPartLength;
                    var resumeLength = end - resumeStart + 1;
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    ConfigureRequest(request);
                    request.AddRange(resumeStart, end);

                    // Pausing is honored before the request is sent.
                    WaitIfPaused(pauseEvent, cancellationToken);

                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        var contentRange = response.Headers["Content-Range"];
                        // Accepts only a 206 whose Content-Range starts at resumeStart and whose
                        // length, when given, matches the request. InvalidDataException is not an
                        // IOException, so this failure is not retried.
                        if (response.StatusCode != HttpStatusCode.PartialContent ||
                            string.IsNullOrEmpty(contentRange) ||
                            !contentRange.StartsWith("bytes " + resumeStart + "-", StringComparison.OrdinalIgnoreCase) ||
                            response.ContentLength > 0 && response.ContentLength != resumeLength)
                        {
                            throw new InvalidDataException("The server returned an invalid ranged response.");
                        }

                        using (var input = response.GetResponseStream())
                        using (var output = new FileStream(partPath, File.Exists(partPath) ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            var buffer = new byte[81920];
                            int bytesRead;
                            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                WaitIfPaused(pauseEvent, cancellationToken);
                                cancellationToken.ThrowIfCancellationRequested();
                                output.Write(buffer, 0, bytesRead);

                                // The shared total is updated atomically because all workers
                                // report into the same counter.
                                var current = Interlocked.Add(ref progressState.DownloadedBytes, bytesRead);
                                ReportProgress(progressCallback, current, totalBytes, stopwatch);
                            }
                        }
                    }

                    // A connection that ends early throws an IOException, and the next attempt
                    // resumes from the part's new length.
                    if (File.Exists(partPath) && new FileInfo(partPath).Length == expectedLength)
                    {
                        return;
                    }

                    throw new IOException("The download connection ended before the part was complete.");
                }
                catch (Exception exception)
                {
                    // Cancellation is checked first, so a canceled download ends with
                    // OperationCanceledException and is never retried.
                    cancellationToken.ThrowIfCancellationRequested();
                    // The last attempt, or a non-transient error, rethrows the original exception.
                    if (attempt == MaximumDownloadAttempts || !IsTransientDownloadException(exception))
                    {
                        throw;
                    }

                    WaitBeforeRetry(attempt, cancellationToken, pauseEvent);
                }
            }
        }

        private static void DownloadSequentialWithRetry(
            string url,
            string destinationPath,
            Action<DownloadProgressInfo> progressCallback,
            CancellationToken cancellationToken,
            ManualResetEventSlim pauseEvent)
        {
            for (var attempt = 1; attempt <= MaximumDownloadAttempts; attempt++)
            {
                try
                {
                    DownloadSequential(url, destinationPath, progressCallback, cancellationToken, pauseEvent);
                    return;
                }
                catch (Exception exception)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (attempt == MaximumDownloadAttempts || !IsTransientDownloadException(exception))
                    {
                        throw;
                    }

                    WaitBeforeRetry(attempt, cancellationToken, pauseEvent);
                }
            }
        }

        private static void DownloadSequential(
            string url,
            string destinationPath,
            Action<DownloadProgressInfo> progressCallback,
            CancellationToken cancellationToken,
            ManualResetEventSlim pauseEvent)
        {
            var metadataPath = destinationPath + MetadataSuffix;
            long metadataTotalBytes;
            bool supportsRanges;
            // The probe's size is what the metadata must match for an existing file to be resumed.
            var canResume = TryGetDownloadInfo(url, out metadataTotalBytes, out supportsRanges);
            // Resumes only when the probe succeeded, the metadata matches the probed size and a
            // partial file exists. Otherwise it starts over from zero; a complete file is kept.
            var existingFileLength = IsMatchingMetadata(metadataPath, url, canResume ? metadataTotalBytes : 0L) && File.Exists(destinationPath)
                ? new FileInfo(destinationPath).Length
                : 0L;
            if (existingFileLength == 0)
            {
                DeleteFile(destinationPath);
                DeleteFile(metadataPath);
            }
            else if (existingFileLength == metadataTotalBytes)
            {
                return;
            }

            var request = (HttpWebRequest)WebRequest.Create(url);
            ConfigureRequest(request);
            // The Range header starts at the existing length and runs to the end of the file.
            if (existingFileLength > 0)
            {
                request.AddRange(existingFileLength);
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            {
                WaitIfPaused(pauseEvent, cancellationToken);
                // A server that ignores the range sends the whole file with a non-206 status, so
                // the partial file is dropped and writing starts from zero.
                if (existingFileLength > 0 && response.StatusCode != HttpStatusCode.PartialContent)
                {
                    existingFileLength = 0;
                    DeleteFile(destinationPath);
                }

                // Content-Length is -1 when unknown, and Math.Max turns that into 0. For example,
                // 1,000 bytes on disk plus a 206 reply of 9,000 gives a total of 10,000.
                var totalBytes = existingFileLength + Math.Max(0, response.ContentLength);
                if (totalBytes <= 0)
                {
                    throw new InvalidDataException("The server did not provide a download size.");
                }

                // Metadata is rewritten before the body is read, so an interrupted transfer can
                // resume on the next attempt.
                WriteMetadata(metadataPath, url, totalBytes);

                var downloadedBytes = existingFileLength;
                var stopwatch = Stopwatch.StartNew();
                ReportProgress(progressCallback, downloadedBytes, totalBytes, stopwatch);
                using (var input = response.GetResponseStream())
                using (var output = new FileStream(destinationPath, existingFileLength > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    int bytesRead;
                    while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        WaitIfPaused(pauseEvent, cancellationToken);
                        cancellationToken.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, bytesRead);
                        downloadedBytes += bytesRead;
                        ReportProgress(progressCallback, downloadedBytes, totalBytes, stopwatch);
                    }
                }

                // A stream that ends short is a transient error, so the next attempt resumes from
                // the new length.
                if (downloadedBytes < totalBytes)
                {
                    throw new IOException("The download connection ended before the file was complete.");
                }
            }
        }

        /// <summary>
        /// Blocks while the event is reset; a null event never pauses. Wait throws
        /// OperationCanceledException if the token is canceled while paused.
        /// </summary>
        private static void WaitIfPaused(ManualResetEventSlim pauseEvent, CancellationToken cancellationToken)
        {
            if (pauseEvent != null)
            {
                pauseEvent.Wait(cancellationToken);
            }
        }

        /// <summary>
        /// Adds up the part file lengths, each capped at its own range size, for use as the
        /// starting progress. For 10,000,001 bytes, a 3,000,000-byte part 0 counts as 2,500,001.
        /// </summary>
        private static long GetExistingPartBytes(string partDirectory, long totalBytes)
        {
            long existingBytes = 0;
            var chunkSize = (totalBytes + WorkerCount - 1) / WorkerCount;
            for (var index = 0; index < WorkerCount; index++)
            {
                var partPath = Path.Combine(partDirectory, index + ".part");
                if (File.Exists(partPath))
                {
                    existingBytes += Math.Min(new FileInfo(partPath).Length, Math.Min(chunkSize, totalBytes - index * chunkSize));
                }
            }

            return existingBytes;
        }

        /// <summary>
        /// The metadata file holds the URL on the first line and the size on the second. A
        /// non-positive size, a missing file or any read or parse error means no match.
        /// </summary>
        private static bool IsMatchingMetadata(string path, string url, long totalBytes)
        {
            if (totalBytes <= 0 || !File.Exists(path))
            {
                return false;
            }

            try
            {
                var values = File.ReadAllLines(path);
                return values.Length >= 2 && string.Equals(values[0], url, StringComparison.Ordinal) && long.Parse(values[1]) == totalBytes;
            }
            catch
            {
                return false;
            }
        }

        private static void WriteMetadata(string path, string url, long totalBytes)
        {
            File.WriteAllLines(path, new[] { url, totalBytes.ToString() }, Encoding.UTF8);
        }

        private static void DeleteFile(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        private static void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// In parallel mode, workers call this from their own threads, so the callback may run
        /// concurrently. For example, 5,000,000 of 20,000,000 bytes after 2 s gives 2,500,000 B/s,
        /// 25% and 6 s remaining.
        /// </summary>
        private static void ReportProgress(Action<DownloadProgressInfo> progressCallback, long downloadedBytes, long totalBytes, Stopwatch stopwatch)
        {
            if (progressCallback == null)
            {
                return;
            }

            // Elapsed time is floored at 1 ms so the speed division never divides by zero.
            var elapsedSeconds = Math.Max(0.001, stopwatch.Elapsed.TotalSeconds);
            var speed = downloadedBytes / elapsedSeconds;
            var estimatedSecondsRemaining = speed > 0 && totalBytes > downloadedBytes
                ? (int)((totalBytes - downloadedBytes) / speed)
                : 0;

            progressCallback(new DownloadProgressInfo
            {
                DownloadedBytes = downloadedBytes,
                TotalBytes = totalBytes,
                ProgressPercentage = totalBytes > 0 ? (int)(downloadedBytes * 100 / totalBytes) : 0,
                SpeedBytesPerSecond = speed,
                EstimatedSecondsRemaining = estimatedSecondsRemaining
            });
        }

        /// <summary>
        /// Every probe and download request uses GET, the same 120 s timeouts and no keep-alive,
        /// and follows redirects.
        /// </summary>
        private static void ConfigureRequest(HttpWebRequest request)
        {
            request.Method = "GET";
            request.UserAgent = "4PlayerInstallManager/1.0";
            request.Timeout = RequestTimeoutMilliseconds;
            request.ReadWriteTimeout = RequestTimeoutMilliseconds;
            request.KeepAlive = false;
            request.AllowAutoRedirect = true;
        }

        private static bool IsTransientDownloadException(Exception exception)
        {
            var webException = exception as WebException;
            if (webException != null)
            {
                return webException.Status == WebExceptionStatus.Timeout ||
                    webException.Status == WebExceptionStatus.ConnectionClosed ||
                    webException.Status == WebExceptionStatus.ConnectFailure ||
                    webException.Status == WebExceptionStatus.ReceiveFailure ||
                    webException.Status == WebExceptionStatus.SendFailure ||
                    webException.Status == WebExceptionStatus.NameResolutionFailure ||
                    webException.Status == WebExceptionStatus.RequestCanceled;
            }

            // Other IO failures count as transient, including subclasses such as
            // FileNotFoundException. InvalidDataException derives from SystemException instead, so
            // it is not included.
            return exception is IOException;
        }

        /// <summary>
        /// Waits 2 s times the attempt number, capped at 10 s, so retries after attempts 1 to 4
        /// wait 2, 4, 6 and 8 s. The wait is split into 250 ms slices so pause and cancellation
        /// take effect quickly.
        /// </summary>
        private static void WaitBeforeRetry(int attempt, CancellationToken cancellationToken, ManualResetEventSlim pauseEvent)
        {
            var delayMilliseconds = Math.Min(attempt * 2000, 10000);
            var waited = 0;
            while (waited < delayMilliseconds)
            {
                WaitIfPaused(pauseEvent, cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                var sleepMilliseconds = Math.Min(250, delayMilliseconds - waited);
                // WaitOne returns early when the token is canceled, and the next loop pass then
                // throws.
                cancellationToken.WaitHandle.WaitOne(sleepMilliseconds);
                waited += sleepMilliseconds;
            }
        }
    }
}
