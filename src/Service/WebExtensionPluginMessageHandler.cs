/*
 * Joins a loaded WebExtensionPlugin to the message server: the channel of its browser passes every
 * incoming request to the plugin's BrowserMessageReceivedProxy, and the send handler it gets
 * through InitWebExtensionPlugin sends on that channel (both members are private to the plugin
 * class, so they are reached by name).
 */
namespace Zalbevan.Service
{
    using System;

    public sealed class WebExtensionPluginMessageHandler : ZalbevanMessageHandler
    {
        private readonly WebExtensionPlugin _plugin;

        public WebExtensionPluginMessageHandler(WebExtensionPlugin plugin)
        {
            this._plugin = plugin;
            this.ChannelName = WebExtensionPlugin.GetChannelName(plugin.BrowserName);
            plugin.TryInvokeMethod("InitWebExtensionPlugin", new Action<String, ZalbevanMessageRequest>(this.SendToBrowser));
        }

        protected override Boolean TryPreProcessRequest(ZalbevanMessageRequest request, out Object response)
        {
            response = this._plugin.TryInvokeMethod("BrowserMessageReceivedProxy", request);
            return true;
        }

        private void SendToBrowser(String pluginName, ZalbevanMessageRequest request) => this.SendMessage(request);
    }
}
