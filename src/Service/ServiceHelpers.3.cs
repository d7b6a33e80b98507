namespace Zalbevan.Service
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;

    public static class ServiceHelpers
    {
        /// <summary>
        /// Volatile because the client may set it at startup while other threads read the base URL.
        /// </summary>
        private static volatile string _cloudBaseUrl;
        private static bool? _hostResolvable;

        public static bool IsDeveloperMode => ZalbevanSettings.Instance.Get("developer-mode", false);

        /// <summary>
        /// By default the product is in production. However, for local ZalbevanCloud development purposes there is an option to
        /// forcibly point the client to a ZalbevanCloud running locally by setting <code>IsProduction</code> to then <code>false</code>
        /// in <code>settins.json</code> This means, that a developer should take care and remember to reset this value to true if the software
        /// is intended for production client use.
        /// </summary>
        public static bool IsProduction => ZalbevanSettings.Instance.Get("is-production", true, "pro");

        /// <summary>
        /// Whether to include prerelease or not
        /// </summary>
        public static bool IncludePrereleases => ZalbevanSettings.Instance.Get("include-prereleases", false, "prereleases");

        /// <summary>
        /// How to filter marketplace content
        /// </summary>
        public static string PrereleaseKey => ZalbevanSettings.Instance.Get("prerelease-key", string.Empty, "prereleases-key");

        public static int GetFixedOrFreeTcpPort(int fixedPort)
        {
            // The fixed port is used only when the setting opts in; otherwise a free port is
            // picked at run time.
            var useFixedPort = ZalbevanSettings.Instance.Get("use-fixed-tcp-port", false, "fixed");
            Tracer.Trace($"Using {(useFixedPort ? "fixed" : "free")} TCP port");

            var tcpPort = useFixedPort ? fixedPort : NetworkHelpers.GetFreeTcpPort();
            // Zero means no port was found; it is logged but still returned, so callers must
            // handle it.
            if (tcpPort == 0)
            {
                Tracer.Warning("Failed finding a free TCP port");
            }

            return tcpPort;
        }

        /// <summary>
        /// Call this as part of application start to use marketplace URL from client
        /// </summary>
        public static bool SetMarketplaceUrlFromClient(string marketplaceUrl)
        {
            var initialCloudBaseUrl = GetCloudBaseUrl();
            // An empty client URL falls back to the default, which clears any earlier client
            // value.
            _cloudBaseUrl = string.IsNullOrEmpty(marketplaceUrl) ? GetDefaultCloudBaseUrl() : marketplaceUrl;
            var currentCloudBaseUrl = GetCloudBaseUrl();
            // True only when the effective URL changed; a settings-file URL takes precedence, so
            // the client value can be set yet report no change.
            var result = string.Equals(initialCloudBaseUrl, currentCloudBaseUrl, StringComparison.Ordinal) is false;
            Tracer.Trace($"Service Helpers: Initial Base URL: {initialCloudBaseUrl}, Current Base URL: {currentCloudBaseUrl}, Updated Global Base URL: {result}");
            return result;
        }

        /// <summary>
        /// Gets the public ZalbevanCloud base URL
        /// </summary>
        public static string GetCloudBaseUrl()
        {
            // attempt to get setting from settings.json
            var settingsUrl = ZalbevanSettings.Instance.Get("marketplace-url", default(string), "mpurl");
            // The settings-file URL overrides both the client value and the default.
            if (string.IsNullOrEmpty(settingsUrl) is false)
            {
                return settingsUrl;
            }

            // return plugin manager set url or get overridden default
            return _cloudBaseUrl ?? GetDefaultCloudBaseUrl();
        }

        private static string GetDefaultCloudBaseUrl()
        {
            // Depends on IsProduction, so toggling that setting switches between the public
            // marketplace and a local server.
            return IsProduction ? "https://marketplace.example" : "http://localhost:8071";
        }

        /// <summary>
        /// Creates the display name for <code>AdjustmentAsCommand</code>
        /// </summary>
        public static string CreateAdjustmentAsCommandActionName(string adjustmentName)
            => ActionString.ToString(CommonStrings.GenericPluginName, CommonStrings.GenericAdjustmentFolderName, adjustmentName);

        /// <summary>
        /// Creates the group name for <code>AdjustmentAsCommand</code>
        /// </summary>
        public static string CreateAdjustmentAsCommandFolderActionName(string adjustmentName)
            => ActionString.ToString(CommonStrings.GenericPluginName, CommonStrings.GenericCommandFolderName, adjustmentName);

        public static string GetUserSettingsFilePath(string fileName)
            => Path.Combine(Helpers.GetZalbevanDataDirectory(), ServiceStrings.ServiceSettingsDirectory, fileName);

        /// <summary>
        /// Any lookup error, including an unknown host, counts as unresolvable instead of
        /// propagating.
        /// </summary>
        internal static bool CanResolveHost(string hostName, AddressFamily addressFamily)
        {
            try
            {
                var addresses = Dns.GetHostEntry(hostName, addressFamily).AddressList;
                return addresses != null && addresses.Length > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
