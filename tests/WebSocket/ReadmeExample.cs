/*
 * The README's web socket example, word for word, so that it keeps compiling and working.
 */
namespace Zalbevan.Tests
{
    using System;
    using System.Collections.Concurrent;
    using Zalbevan.Service;

    // The server's handler: its public methods answer the clients' requests by name.
    public sealed class GreetingHandler : DuplexWebSocketServerMessageHandler
    {
        public GreetingHandler() => this.MessageTimeout = 5000;

        public String LastClientId { get; private set; }

        protected override void OnClientOpen(String clientId) => this.LastClientId = clientId;

        // The request "Hello" with the parameter Name: tells the client "Greeted", then replies.
        public Object Hello(DuplexWebSocketRequest request)
        {
            var name = request.GetRequiredParameterString("Name");
            this.SendEvent(request.ClientId, "Greeted", name);
            return $"Hello, {name}";
        }

        // Sends the request "Version" to one client and returns its reply.
        public String AskVersion(String clientId) =>
            this.TrySendRequest(new DuplexWebSocketRequest(clientId, "Version"), out var response) ? response.GetDataAsString() : null;
    }

    // The client: it finds the server through the port file; its public methods answer the server.
    public sealed class GreetingClient : WebSocketMultiClient
    {
        public GreetingClient() => this.MessageTimeout = 5000;

        public BlockingCollection<String> Greetings { get; } = new BlockingCollection<String>();

        public String Hello(String name)
        {
            var request = new DuplexWebSocketRequest("Hello");
            request.Parameters["Name"] = name;
            return this.TrySendRequest(request, out var response) ? response.GetDataAsString() : null;
        }

        public Object Version(DuplexWebSocketRequest request) => "1.0";

        public void Greeted(DuplexWebSocketEvent e) => this.Greetings.Add(e.GetDataAsString());
    }

    // A request/response server on one path; its handlers may be private.
    public sealed class ApplicationServer : ZalbevanWebSocketServerBase
    {
        public ApplicationServer(String portFileName) : base(null) => this.PortFileName = portFileName;

        public String PortFileName { get; }

        public override Boolean Start() => this.StartServer(0, null, "/applications", this.PortFileName);

        private Object GetApplication(WebSocketRequest request) => $"Application {request.GetApplicationName()}";
    }
}
