/*
 * The upload of one minidump as a Sentry envelope (an event item and the dump as its
 * event.minidump attachment) and the delay a refusing server asks for.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Zalbevan;

internal static partial class UploadHelpers
{
    internal sealed partial class UploadClient
    {
        /// <summary>
        /// Sends the file with the report's event id, release, environment, user and tags. Returns
        /// Success for a 2xx answer; otherwise the classified failure. A missing endpoint is a
        /// ClientFailure and a network error or timeout a ServerFailure.
        /// </summary>
        public UploadFailure Upload(FileInfo file, EventMetadata report)
        {
            if (this.endpoint == null)
            {
                return new UploadFailure { Outcome = FailureOutcome.ClientFailure };
            }

            try
            {
                var eventJson = JsonConvert.SerializeObject(new
                {
                    event_id = report.EventId,
                    timestamp = file.LastWriteTimeUtc.ToString("o", CultureInfo.InvariantCulture),
                    platform = "native",
                    level = "fatal",
                    release = report.Release,
                    environment = report.Environment,
                    user = new { id = report.UserId },
                    tags = report.Tags,
                    contexts = new { os = new { name = RuntimeInformation.OSDescription } },
                });
                var eventBytes = Encoding.UTF8.GetBytes(eventJson);
                var dumpBytes = File.ReadAllBytes(file.FullName);

                using var body = new MemoryStream();
                void WriteLine(String line) => body.Write(Encoding.UTF8.GetBytes(line + "\n"));
                WriteLine(JsonConvert.SerializeObject(new { event_id = report.EventId, sent_at = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) }));
                WriteLine(JsonConvert.SerializeObject(new { type = "event", length = eventBytes.Length }));
                body.Write(eventBytes);
                WriteLine(String.Empty);
                WriteLine(JsonConvert.SerializeObject(new { type = "attachment", length = dumpBytes.Length, filename = file.Name, attachment_type = "event.minidump" }));
                body.Write(dumpBytes);
                WriteLine(String.Empty);

                using var request = new HttpRequestMessage(HttpMethod.Post, this.endpoint)
                {
                    Content = new ByteArrayContent(body.ToArray()),
                };
                request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/x-sentry-envelope");
                using var cancellation = new CancellationTokenSource(GetUploadTimeout(dumpBytes.Length, this.timeout));
                using var response = this.httpClient.SendAsync(request, cancellation.Token).GetAwaiter().GetResult();
                return response.IsSuccessStatusCode
                    ? new UploadFailure { Outcome = FailureOutcome.Success, StatusCode = response.StatusCode }
                    : ClassifyFailure(response);
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException || ex is IOException)
            {
                Tracer.Warning($"Minidump upload of '{file.Name}' failed", ex);
                return new UploadFailure { Outcome = FailureOutcome.ServerFailure };
            }
        }

        /// <summary>
        /// The Retry-After header, else the first delay of Sentry's X-Sentry-Rate-Limits header
        /// ("seconds:categories:scope,..."), else null.
        /// </summary>
        internal static TimeSpan? GetRateLimitDelay(HttpResponseMessage response)
        {
            var retryAfter = GetRetryAfter(response.Headers.RetryAfter);
            if (retryAfter.HasValue)
            {
                return retryAfter;
            }

            if (response.Headers.TryGetValues("X-Sentry-Rate-Limits", out var values))
            {
                var seconds = values.SelectMany(value => value.Split(','))
                    .Select(limit => limit.Split(':')[0].Trim())
                    .Select(text => Double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : (Double?)null)
                    .FirstOrDefault(number => number.HasValue);
                if (seconds.HasValue)
                {
                    return TimeSpan.FromSeconds(seconds.Value);
                }
            }

            return null;
        }
    }
}
