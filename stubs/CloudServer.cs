/*
 * Stand-in for the cloud services the program calls (the package key server and Sentry): a small
 * HTTP server on 127.0.0.1 that serves what a run or a test puts into its data folder and stores
 * what it is sent there. It is no copy of those services; each part adds its routes in its own
 * partial file.
 */
namespace Zalbevan.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    public sealed partial class CloudServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        private readonly List<(String Method, Regex Path, Func<HttpListenerContext, Match, Int32> Handler)> _routes = new();

        /// <summary>Port 0 takes a free port.</summary>
        public CloudServer(String dataDirectory, Int32 port = 0)
        {
            this.DataDirectory = Directory.CreateDirectory(dataDirectory).FullName;
            this.Port = port != 0 ? port : GetFreePort();
            this.BaseUrl = $"http://127.0.0.1:{this.Port}";
            this._listener.Prefixes.Add(this.BaseUrl + "/");
            this.MapKeyRoutes();
            this.MapSentryRoutes();
        }

        public String DataDirectory { get; }

        public Int32 Port { get; }

        public String BaseUrl { get; }

        public void Start()
        {
            this._listener.Start();
            _ = Task.Run(this.Listen);
        }

        public void Dispose() => this._listener.Close();

        partial void MapKeyRoutes();

        partial void MapSentryRoutes();

        private void Map(String method, String pathPattern, Func<HttpListenerContext, Match, Int32> handler) =>
            this._routes.Add((method, new Regex("^" + pathPattern + "$"), handler));

        private static void Reply(HttpListenerContext context, String contentType, String body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = contentType;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private async Task Listen()
        {
            while (this._listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await this._listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => this.Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var status = 404;
            try
            {
                foreach (var route in this._routes)
                {
                    var match = route.Path.Match(context.Request.Url.AbsolutePath);
                    if (match.Success && route.Method.Equals(context.Request.HttpMethod, StringComparison.OrdinalIgnoreCase))
                    {
                        status = route.Handler(context, match);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                status = 500;
            }

            try
            {
                context.Response.StatusCode = status;
                context.Response.Close();
            }
            catch (Exception)
            {
                // The client went away.
            }
        }

        private static Int32 GetFreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }
    }
}
