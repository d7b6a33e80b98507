/*
 * Stand-in for the Sentry ingestion service: POST /api/{project}/envelope/ takes an envelope
 * (gzip-encoded or plain), stores it as one file in sentry/{project}/ of the data folder and
 * answers 200, so a run or a test can read what the program sent.
 */
namespace Zalbevan.Stubs
{
    using System;
    using System.IO;
    using System.IO.Compression;

    public sealed partial class CloudServer
    {
        /// <summary>The folder the envelopes of a project are stored in.</summary>
        public String GetSentryEnvelopeDirectory(String project) => Path.Combine(this.DataDirectory, "sentry", project);

        partial void MapSentryRoutes()
        {
            this.Map("POST", "/api/([0-9A-Za-z_-]+)/envelope/?", (context, match) =>
            {
                var body = context.Request.InputStream;
                if (String.Equals(context.Request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
                {
                    body = new GZipStream(body, CompressionMode.Decompress);
                }

                var directory = Directory.CreateDirectory(this.GetSentryEnvelopeDirectory(match.Groups[1].Value)).FullName;
                var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfffffff}_{Guid.NewGuid():N}.envelope";
                using (var file = File.Create(Path.Combine(directory, name + ".tmp")))
                {
                    body.CopyTo(file);
                }

                File.Move(Path.Combine(directory, name + ".tmp"), Path.Combine(directory, name));
                Reply(context, "application/json", "{}");
                return 200;
            });
        }
    }
}
