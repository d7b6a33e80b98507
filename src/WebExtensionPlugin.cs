/*
 * Base class for plugins that exchange messages with a browser extension, identified by browser
 * name. Outgoing messages go through a stored handler delegate, and incoming ones are passed to
 * the overridable BrowserMessageReceived.
 */
namespace Zalbevan
{
    using System;

    using Zalbevan.Service;

    /// <summary>
    /// Until InitWebExtensionPlugin stores a handler, SendBrowserMessage does nothing; once one is
    /// set, each call passes the plugin's Name along with the request.
    /// </summary>
    public abstract class WebExtensionPlugin : Plugin
    {
        // ------------------------------------------------------------

        #region Private Fields

        private Action<String, ZalbevanMessageRequest> _sendMessageHandler;

        private readonly String _browserName;

        #endregion

        // ------------------------------------------------------------

        #region Public Properties

        public String BrowserName => _browserName;

        #endregion

        // ------------------------------------------------------------

        #region Constructors, Destructor

        public WebExtensionPlugin(String browserName) : base()
        {
            // Stored as given, with no null or empty check.
            _browserName = browserName;
        }

        #endregion

        // ------------------------------------------------------------

        #region Methods

        // Overrides

        protected override void LoadConfiguration() {}

        // Internal

        private void InitWebExtensionPlugin(Action<String, ZalbevanMessageRequest> sendMessageHandler)
            => _sendMessageHandler = sendMessageHandler;

        /// <summary>
        /// The only path in this class to BrowserMessageReceived, whose base version ignores the
        /// request.
        /// </summary>
        private void BrowserMessageReceivedProxy(ZalbevanMessageRequest request)
            => BrowserMessageReceived(request);

        // Virtuals

        protected virtual void BrowserMessageReceived(ZalbevanMessageRequest request) {}

        // Actions

        public void SendBrowserMessage(ZalbevanMessageRequest request)
            => _sendMessageHandler?.Invoke(Name, request);

        /// <summary>
        /// Prefixes the browser name, so "X" gives "WebExtensionPlugin-X"; a null name leaves just
        /// the prefix and the dash.
        /// </summary>
        public static String GetChannelName(String browserName)
            => $"WebExtensionPlugin-{browserName}";

        #endregion
    }
}
