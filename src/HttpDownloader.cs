/*
 * Wraps one shared HttpClient to fetch strings, bytes and files with GET and to send POST
 * requests, each bounded by its own per-call timeout token rather than the client's one-day
 * timeout. The async methods log failures and rethrow, while the Try* and Post wrappers block on
 * them and turn any failure into false. File downloads stream the body to disk in 8192-byte chunks
 * and raise throttled start, progress and finish events. They can be stopped through CancelAsync,
 * which looks up the download's token source in a locked dictionary keyed by the caller's
 * userState.
 */
namespace Zalbevan
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    public class HttpDownloader
    {
        /// <summary>
        /// Maps each running download's userState to the token source that bounds it, so
        /// CancelAsync can reach it. Every access takes a lock on this dictionary because downloads
        /// and cancels can run on different threads, and a null userState is never stored.
        /// </summary>
        private readonly Dictionary<Object, CancellationTokenSource> _cancellationTokenSources = new Dictionary<Object, CancellationTokenSource>();
        private const String LogTag = "LogiPluginService";
        /// <summary>
        /// 5 × 60 × 1000 = 300,000 ms, five minutes; also the default timeout of the Post wrappers.
        /// </summary>
        public const Int32 DefaultFileDownloadTimeout = 5 * 60 * 1000;

        /// <summary>
        /// Lazy&lt;T&gt; in its default mode runs the factory once, even under concurrent first
        /// access. Any separately constructed instance keeps its own events and cancel table but
        /// shares the static client.
        /// </summary>
        public static HttpDownloader Instance => _instance.Value;
        static readonly Lazy<HttpDownloader> _instance = new Lazy<HttpDownloader>(() => new HttpDownloader());

        public static HttpClient HttpClient => _httpClient.Value;
        private static readonly Lazy<HttpClient> _httpClient = new Lazy<HttpClient>(() =>
        {
            var httpClient = new HttpClient // Must NEVER be disposed see: https://www.aspnetmonsters.com/2016/08/2016-08-27-httpclientwrong/
            {
                Timeout = TimeSpan.FromDays(1) // Set a very long timeout so that it is not hit for very large files; the individual downloads will have their own timeouts
            };

            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd($"LogiPluginService/{Helpers.ZalbevanSoftwareVersion}");

            return httpClient;
        });

        /// <summary>
        /// The three events are raised only by GetFileAsync with sendEvents true, through
        /// Helpers.BeginInvoke with this instance as sender.
        /// </summary>
        public event EventHandler<HttpDownloaderStartedEventArgs> DownloadStarted;

        public event EventHandler<HttpDownloaderProgressEventArgs> ProgressChanged;

        public event EventHandler<HttpDownloaderFinishedEventArgs> DownloadFinished;

        /// <summary>
        /// One token covers both sending and reading the body, so the timeout bounds the whole
        /// request; when it expires, an OperationCanceledException is logged and rethrown. The
        /// status code is not checked, so an error response's body is returned like any other.
        /// </summary>
        public async Task<String> GetStringAsync(String downloadUrl, Int32 timeoutInMilliseconds)
        {
            try
            {
                using (var cts = new CancellationTokenSource(timeoutInMilliseconds))
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, downloadUrl))
                using (var responseMessage = await HttpClient.SendAsync(requestMessage, cts.Token).ConfigureAwait(false))
                {
                    return await responseMessage.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Tracer.Trace(ex, $"GetStringAsync: Request failed: timeoutInMilliseconds = {timeoutInMilliseconds}, downloadUrl = {downloadUrl}");
                throw;
            }
        }

        /// <summary>
        /// Same pattern as GetStringAsync, returning the raw body bytes.
        /// </summary>
        public async Task<Byte[]> GetByteArrayAsync(String downloadUrl, Int32 timeoutInMilliseconds)
        {
            try
            {
                using (var cts = new CancellationTokenSource(timeoutInMilliseconds))
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, downloadUrl))
                using (var responseMessage = await HttpClient.SendAsync(requestMessage, cts.Token).ConfigureAwait(false))
                {
                    return await responseMessage.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                Tracer.Trace(ex, $"GetByteArrayAsync: Request failed: timeoutInMilliseconds = {timeoutInMilliseconds}, downloadUrl = {downloadUrl}");
                throw;
            }
        }

        /// <summary>
        /// Returns the response itself, which the caller must inspect and dispose; only the request
        /// and the token source are disposed here.
        /// </summary>
        public async Task<HttpResponseMessage> PostAsync(String requestUrl, String content, String mediaType, Int32 timeoutInMilliseconds)
        {
            try
            {
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUrl))
                {
                    // Null or empty content sends a POST without a body and mediaType is then
                    // ignored, which is what Post(requestUrl) relies on.
                    if (!String.IsNullOrEmpty(content))
                    {
                        requestMessage.Content = new StringContent(content, Encoding.UTF8, mediaType);
                    }

                    using (var cts = new CancellationTokenSource(timeoutInMilliseconds))
                    {
                        return await HttpClient.SendAsync(requestMessage, cts.Token).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Trace(ex, $"PostAsync: Request failed: timeoutInMilliseconds = {timeoutInMilliseconds}, requestUrl = {requestUrl}");
                throw;
            }
        }

        /// <summary>
        /// Cancelling makes the pending SendAsync, ReadAsync or WriteAsync in GetFileAsync throw,
        /// so that download takes its failure path. If the lookup finds no entry, nothing happens.
        /// </summary>
        public void CancelAsync(Object userState)
        {
            lock (this._cancellationTokenSources)
            {
                if (_cancellationTokenSources.TryGetValueSafe(userState, out var cts))
                {
                    cts?.Cancel();
                }
            }
        }

        /// <summary>
        /// Replaces localFilePath with the body of downloadUrl. The timeout token is passed to
        /// every read and write, so it caps the whole transfer: the default 300,000 ms stops any
        /// download after five minutes, whatever its size. progressCallback receives 0 first, then
        /// rising percentages, then 100 on success.
        /// </summary>
        public async Task GetFileAsync(String clientId, String downloadUrl, String localFilePath, Object userState, Boolean sendEvents, Func<Int32, Boolean> progressCallback, Int32 timeoutInMilliseconds = DefaultFileDownloadTimeout)
        {
            try
            {
                Tracer.Trace($"GetFileAsync Download started: userState = {userState}, timeoutInMilliseconds = {timeoutInMilliseconds}, downloadUrl = {downloadUrl}, localFilePath = {localFilePath}");
                if (sendEvents)
                {
                    var downloadStarted = this.DownloadStarted;
                    if (downloadStarted != null)
                    {
                        Helpers.BeginInvoke(downloadStarted, this, new HttpDownloaderStartedEventArgs(clientId, userState));
                    }
                }
                progressCallback?.Invoke(0);

                using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, downloadUrl))
                {
                    // Registration happens after DownloadStarted is raised, so a CancelAsync call
                    // in between finds nothing. The indexer overwrites an existing key: if two
                    // downloads share a userState, only the later one can be cancelled, and
                    // whichever ends first removes the entry.
                    var cts = new CancellationTokenSource(timeoutInMilliseconds);
                    if (userState != null)
                    {
                        lock (this._cancellationTokenSources)
                        {
                            this._cancellationTokenSources[userState] = cts;
                        }
                    }
                    var cancellationToken = cts.Token;
                    // ResponseHeadersRead returns once the headers arrive and leaves the body on
                    // the network stream, so large files are copied in chunks instead of being
                    // buffered in memory.
                    using (var responseMessage = await HttpClient.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                    {
                        // A non-success status throws here, before the output file is opened, so
                        // an error response never overwrites localFilePath.
                        responseMessage.EnsureSuccessStatusCode();

                        // A missing Content-Length becomes 0, which selects the unknown-size
                        // branch in the loop.
                        var contentLength = responseMessage.Content.Headers.ContentLength ?? 0;
                        Tracer.Trace($"GetFileAsync Download response received: userState = {userState}, contentLength = {contentLength}");

                        using (var inputStream = await responseMessage.Content.ReadAsStreamAsync())
                        {
                            var bytesRead = 0L;
                            var lastPercentComplete = 0;
                            var lastEventTime = DateTime.Now.Ticks;
                            var buffer = new Byte[8192];

                            IoHelpers.EnsureFileDirectoryExists(localFilePath);

                            // FileMode.Create truncates any existing file, and FileShare.None
                            // blocks other opens while writing. The final argument requests
                            // asynchronous I/O with a buffer the same size as the read buffer.
                            using (var outputStream = new FileStream(localFilePath, FileMode.Create, FileAccess.Write, FileShare.None, buffer.Length, true))
                            {
                                while (true)
                                {
                                    var read = await inputStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false);
                                    if (read == 0)
                                    {
                                        break;
                                    }

                                    await outputStream.WriteAsync(buffer, 0, read, cancellationToken);

                                    var eventTime = DateTime.Now.Ticks;

                                    if (contentLength > 0)
                                    {
                                        bytesRead += read;
                                        // The percentage is truncated: 250,000 of 1,000,000 bytes
                                        // gives 25,000,000 / 1,000,000 = 25, and 999,999 bytes
                                        // gives 99.
                                        var percentComplete = Convert.ToInt32((bytesRead * 100) / contentLength);
                                        // Reports only when the percentage has risen, is below
                                        // 100, and more than 10,000,000 ticks (one second) have
                                        // passed since the last report or the start. A file that
                                        // arrives within a second therefore gets no intermediate
                                        // report, and 100 is left to the final callback.
                                        if ((percentComplete > lastPercentComplete) && (percentComplete < 100) && ((eventTime - lastEventTime) > TimeSpan.TicksPerSecond))
                                        {
                                            Tracer.Trace($"GetFileAsync Progress: userState = {userState}, percentComplete = {percentComplete}");

                                            lastPercentComplete = percentComplete;
                                            lastEventTime = eventTime;

                                            if (sendEvents)
                                            {
                                                var progressChanged = this.ProgressChanged;
                                                if (progressChanged != null)
                                                {
                                                    Helpers.BeginInvoke(progressChanged, this, new HttpDownloaderProgressEventArgs(clientId, bytesRead, contentLength, percentComplete, userState));
                                                }
                                            }

                                            progressCallback?.Invoke(percentComplete);
                                        }
                                    }
                                    else if ((eventTime - lastEventTime) > TimeSpan.TicksPerSecond)
                                    {
                                        // Unknown progress, so just report 50% with a total size of -1
                                        lastEventTime = eventTime;

                                        // Events here carry a total of -1 and a fixed 50 percent
                                        // at most once a second. bytesRead is only added to in the
                                        // known-length branch, so it stays 0 here, and
                                        // progressCallback is not called.
                                        if (sendEvents)
                                        {
                                            var progressChanged = this.ProgressChanged;
                                            if (progressChanged != null)
                                            {
                                                Helpers.BeginInvoke(progressChanged, this, new HttpDownloaderProgressEventArgs(clientId, bytesRead, -1, 50, userState));
                                            }
                                        }
                                    }
                                }
                            }

                            // Runs after the output stream is closed, so the file is complete when
                            // DownloadFinished (status 0, no exception) and the 100 callback fire.
                            Tracer.Trace($"GetFileAsync Download finished: userState = {userState}, downloadUrl = {downloadUrl}, localFilePath = {localFilePath}");

                            if (sendEvents)
                            {
                                var downloadFinished = this.DownloadFinished;
                                if (downloadFinished != null)
                                {
                                    Helpers.BeginInvoke(downloadFinished, this, new HttpDownloaderFinishedEventArgs(clientId, 0, null, userState));
                                }
                            }
                            progressCallback?.Invoke(100);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Timeouts, cancellations, error statuses and I/O errors all end here. Each is
                // logged and reported with status -1 and the exception, then rethrown.
                Tracer.Error(ex, $"GetFileAsync: Download failed: userState = {userState}, timeoutInMilliseconds = {timeoutInMilliseconds}, downloadUrl = {downloadUrl}, localFilePath = {localFilePath}");
                if (sendEvents)
                {
                    var downloadFinished = this.DownloadFinished;
                    if (downloadFinished != null)
                    {
                        Helpers.BeginInvoke(downloadFinished, this, new HttpDownloaderFinishedEventArgs(clientId, -1, ex, userState));
                    }
                }

                throw;
            }
            finally
            {
                // Runs whatever the outcome, so later CancelAsync calls with this key find
                // nothing.
                if (userState != null)
                {
                    lock (this._cancellationTokenSources)
                    {
                        this._cancellationTokenSources.Remove(userState);
                    }
                }
            }
        }

        /// <summary>
        /// .Result blocks and wraps any failure in an AggregateException. The catch discards it, so
        /// the caller only gets false and a null result; the cause is in the earlier trace.
        /// </summary>
        public Boolean TryGetString(String downloadUrl, Int32 timeoutInMilliseconds, out String result)
        {
            try
            {
                result = GetStringAsync(downloadUrl, timeoutInMilliseconds).Result;
                return true;
            }
            catch
            {
                result = null;
                return false;
            }
        }

        public Boolean TryGetByteArray(String downloadUrl, Int32 timeoutInMilliseconds, out Byte[] result)
        {
            try
            {
                result = GetByteArrayAsync(downloadUrl, timeoutInMilliseconds).Result;
                return true;
            }
            catch
            {
                result = null;
                return false;
            }
        }

        public Boolean TryGetFile(String clientId, String downloadUrl, String localFilePath, Int32 timeoutInMilliseconds = DefaultFileDownloadTimeout)
        {
            return TryGetFile(clientId, downloadUrl, localFilePath, null, false, null, timeoutInMilliseconds);
        }

        /// <summary>
        /// Blocks on GetFileAsync. A failure has already been logged and reported there, so here it
        /// only becomes false.
        /// </summary>
        public Boolean TryGetFile(String clientId, String downloadUrl, String localFilePath, Object userState, Boolean sendEvents, Func<Int32, Boolean> progressCallback, Int32 timeoutInMilliseconds = DefaultFileDownloadTimeout)
        {
            try
            {
                GetFileAsync(clientId, downloadUrl, localFilePath, userState, sendEvents, progressCallback, timeoutInMilliseconds).Wait();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public Boolean Post(String requestUrl, Int32 timeoutInMilliseconds = DefaultFileDownloadTimeout)
        {
            return this.Post(requestUrl, null, null, timeoutInMilliseconds);
        }

        /// <summary>
        /// EnsureSuccessStatusCode turns a non-2xx response into an exception, so both transport
        /// failures and error statuses are logged and return false.
        /// </summary>
        public Boolean Post(String requestUrl, String content, String mediaType, Int32 timeoutInMilliseconds = DefaultFileDownloadTimeout)
        {
            try
            {
                PostAsync(requestUrl, content, mediaType, timeoutInMilliseconds).Result.EnsureSuccessStatusCode();
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Error(ex, $"Http Post Error: Request failed: requestUrl = {requestUrl}");
                return false;
            }
        }
    }
}
