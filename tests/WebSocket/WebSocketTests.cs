namespace Zalbevan.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net.WebSockets;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Newtonsoft.Json.Linq;
    using Xunit;
    using Zalbevan.Service;

    public class WebSocketTests
    {
        [Fact]
        public void TheReadmeExampleTalksBothWaysThroughThePortFile()
        {
            using var portFileLock = LockPortFile();

            // The README's example program.
            using var server = new DuplexWebSocketServer();
            var handler = new GreetingHandler();
            server.AddEndpoint(handler, "/greeting", null);
            server.Start(0, WebSocketMultiServer.PortFileName);

            using var client = new GreetingClient();
            client.Connect("greeting");
            Console.WriteLine(client.Hello("Ann"));                      // Hello, Ann
            Console.WriteLine(handler.AskVersion(handler.LastClientId)); // 1.0
            Console.WriteLine(client.Greetings.Take());                  // Ann
            server.Stop();

            // The same, checked.
            Assert.True(server.Start(0, WebSocketMultiServer.PortFileName));
            var handler2 = new GreetingHandler();
            Assert.True(server.AddEndpoint(handler2, "/greeting", null));
            Assert.True(server.AddEndpoint(new GreetingHandler(), "/other", null));
            Assert.True(server.RemoveEndpoint("/other"));
            Assert.Equal(server.Port.ToString(), File.ReadAllText(PortFilePath));
            using var client2 = new GreetingClient();
            using var connected = new ManualResetEventSlim();
            client2.ConnectionStateChanged += (sender, e) => connected.Set();
            Assert.True(client2.Connect("/greeting"));
            Assert.True(connected.Wait(5000));
            Assert.Equal("Hello, Ann", client2.Hello("Ann"));
            Assert.Equal("1.0", handler2.AskVersion(handler2.LastClientId));
            Assert.True(client2.Greetings.TryTake(out var greeted, 5000));
            Assert.Equal("Ann", greeted);
            server.Stop();
            Assert.False(File.Exists(PortFilePath));
            Assert.False(client2.Connect("greeting"));
        }

        [Fact]
        public void TwoClientsAtOnceEachGetTheirOwnReply()
        {
            using var portFileLock = LockPortFile();
            using var server = new DuplexWebSocketServer();
            Assert.True(server.AddEndpoint(new GreetingHandler(), "/greeting", null));
            Assert.True(server.Start(0, WebSocketMultiServer.PortFileName));

            using var ann = new GreetingClient();
            using var bob = new GreetingClient();
            Assert.True(ann.Connect("greeting"));
            Assert.True(bob.Connect("greeting"));
            for (var i = 0; i < 5; i++)
            {
                var annReply = Task.Run(() => ann.Hello("Ann"));
                var bobReply = Task.Run(() => bob.Hello("Bob"));
                Assert.Equal("Hello, Ann", annReply.Result);
                Assert.Equal("Hello, Bob", bobReply.Result);
            }
        }

        [Fact]
        public void AnUnknownRequestAndAMissingParameterGetErrorReplies()
        {
            using var portFileLock = LockPortFile();
            using var server = new DuplexWebSocketServer();
            Assert.True(server.AddEndpoint(new GreetingHandler(), "/greeting", null));
            Assert.True(server.Start(0, WebSocketMultiServer.PortFileName));
            using var client = new ErrorClient();
            Assert.True(client.Connect("greeting"));

            var unknown = client.Send(new DuplexWebSocketRequest("Goodbye"));
            Assert.True(unknown.Failed);
            Assert.Equal((Int32)ZalbevanErrorCodes.UnsupportedOperation, unknown.ErrorCode);
            Assert.Contains("Goodbye", unknown.ErrorMessage);

            var missing = client.Send(new DuplexWebSocketRequest("Hello"));
            Assert.True(missing.Failed);
            Assert.Contains("missing parameter 'Name'", missing.ErrorMessage);
        }

        [Fact]
        public void TheServerBaseAnswersARequestAndReportsErrorCodes()
        {
            var portFileName = $"tests/{Guid.NewGuid():N}/port";
            using var server = new ApplicationServer(portFileName);
            Assert.True(server.Start());
            var port = File.ReadAllText(Path.Combine(Helpers.GetZalbevanTempDirectory(), portFileName));

            using var socket = new ClientWebSocket();
            socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/applications"), CancellationToken.None).Wait(5000);
            Thread.Sleep(100);

            var reply = Exchange(socket, "{\"Id\":1,\"Name\":\"getapplication\",\"Parameters\":{\"ApplicationName\":\"Notes\"}}");
            Assert.Equal(1, (Int32)reply["Id"]);
            Assert.False((Boolean)reply["Failed"]);
            Assert.Equal("Application Notes", (String)reply["Data"]);

            reply = Exchange(socket, "{\"Id\":2,\"Name\":\"GetApplication\"}");
            Assert.True((Boolean)reply["Failed"]);
            Assert.Equal((Int32)ZalbevanErrorCodes.LkqInvalidParameterException, (Int32)reply["ErrorCode"]);
            Assert.Contains("ApplicationName", (String)reply["ErrorMessage"]);

            reply = Exchange(socket, "{\"Id\":3,\"Name\":\"Start\"}");
            Assert.Equal(3, (Int32)reply["Id"]);
            Assert.True((Boolean)reply["Failed"]);
            Assert.Equal(-1, (Int32)reply["ErrorCode"]);

            server.Stop();
            Assert.False(File.Exists(Path.Combine(Helpers.GetZalbevanTempDirectory(), portFileName)));
        }

        private sealed class ErrorClient : WebSocketMultiClient
        {
            public ErrorClient() => this.MessageTimeout = 5000;

            public DuplexWebSocketResponse Send(DuplexWebSocketRequest request) => this.SendRequest(request);
        }

        private static String PortFilePath => Path.Combine(Helpers.GetZalbevanTempDirectory(), WebSocketMultiServer.PortFileName);

        /// <summary>
        /// WebSocketMultiClient finds its server through the one port file of the temp folder, so
        /// the tests that use it hold this lock, which other test processes respect too.
        /// </summary>
        private static FileStream LockPortFile()
        {
            var watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(PortFilePath));
                    return new FileStream(PortFilePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException) when (watch.ElapsedMilliseconds < 60000)
                {
                    Thread.Sleep(50);
                }
            }
        }

        private static JObject Exchange(ClientWebSocket socket, String request)
        {
            socket.SendAsync(Encoding.UTF8.GetBytes(request), WebSocketMessageType.Text, true, CancellationToken.None).Wait(5000);
            var buffer = new Byte[65536];
            var result = socket.ReceiveAsync(new ArraySegment<Byte>(buffer), new CancellationTokenSource(5000).Token).Result;
            return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count));
        }
    }
}
