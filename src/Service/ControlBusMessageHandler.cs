/*
 * The service side of the control bus: it answers the requests that ControlBusClient sends on the
 * service channel. Each request name has one public method (MessageChannel finds it by name);
 * other parts add their requests in their own partial files of this class.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Collections.Concurrent;
    using System.Linq;

    using Zalbevan.NativeApiNoGuiDotNet;

    public partial class ControlBusMessageHandler : ZalbevanMessageHandler
    {
        /// <summary>The channel that ControlBusClient talks on.</summary>
        public const String ServiceChannelName = "Zalbevan_service_c";

        private readonly ConcurrentDictionary<String, Boolean> _connectedClientIds = new ConcurrentDictionary<String, Boolean>();

        public ControlBusMessageHandler()
        {
            this.ChannelName = ServiceChannelName;
        }

        /// <summary>Answers while the service runs.</summary>
        public Object Ping(ZalbevanMessageRequest request) => true;

        /// <summary>Stops the service as Ctrl+C does.</summary>
        public Object Stopping(ZalbevanMessageRequest request)
        {
            Tracer.Trace($"Stop requested over the control bus by client {request.ClientId}");
            Program.RequestStop();
            return true;
        }

        /// <summary>The back end owns no window: the configuration program, another client of the bus, gets the request as an event.</summary>
        public Object OpenConfigurationWindow(ZalbevanMessageRequest request) => this.PassConfigurationWindowRequestOn(request);

        public Object CloseConfigurationWindow(ZalbevanMessageRequest request) => this.PassConfigurationWindowRequestOn(request);

        /// <summary>Opens the URL with the host's shell.</summary>
        public Object ExecuteUrl(ZalbevanMessageRequest request)
        {
            var url = request.GetRequiredParameterString("UrlToExecute");
            if (NativeApiNoGui.NativeMethods.ShellExecute(url, out _, out var error) != 0)
            {
                Tracer.Warning($"Cannot open '{url}': error {error}");
                return false;
            }

            return true;
        }

        protected override void OnClientConnected(String clientId) => this._connectedClientIds[clientId] = true;

        protected override void OnClientDisconnected(String clientId) => this._connectedClientIds.TryRemove(clientId, out _);

        private Boolean PassConfigurationWindowRequestOn(ZalbevanMessageRequest request)
        {
            var configurationWindowType = request.GetRequiredParameterEnum<ConfigurationWindowType>("ConfigurationWindowType");
            foreach (var clientId in this._connectedClientIds.Keys.Where(id => id != request.ClientId))
            {
                var @event = new ZalbevanMessageEvent(clientId, request.Name, null);
                @event.Parameters["ConfigurationWindowType"] = configurationWindowType.ToString();
                this.SendEvent(@event);
            }

            return true;
        }
    }
}
