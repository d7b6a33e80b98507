/*
 * Reads app settings through ZalbevanSettings to expose feature flags, pick a TCP port and resolve
 * the cloud base URL. The URL is chosen in three steps: a non-empty App.CloudBaseUrl setting wins,
 * then the URL stored from the client, then a default that depends on IsProduction.
 * SetMarketplaceUrlFromClient stores the client value and compares the resolved URL before and
 * after. The file also builds adjustment action names and user settings paths, and checks whether
 * DNS can resolve a host.
 */
namespace Zalbevan.Service
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;

    public static class ServiceHelpers
    {
        /// <summary>
        /// Volatile, so a URL written by SetMarketplaceUrlFromClient is seen by threads that later
        /// call GetCloudBaseUrl. It stays null until a client sets it.
        /// </summary>
        private static volatile String _marketplaceUrl;
        private static Boolean? _isDeveloperMode;

        /// <summary>
        /// The default is true, so production is assumed unless the setting says otherwise.
        /// </summary>
        public static Boolean IsProduction => ZalbevanSettings.Instance.Get("App.IsProduction", true, ServiceStrings.MessageServerName);

        public static Boolean IsDeveloperMode => ZalbevanSettings.Instance.Get<Boolean>("App.IsDeveloperMode", false, null);

        public static Boolean IncludePrereleases => ZalbevanSettings.Instance.Get<Boolean>("App.IncludePrereleases", false, "IncludePrereleasesMarketplace");

        public static String PrereleaseKey => ZalbevanSettings.Instance.Get("App.PrereleaseKey", String.Empty, "PrereleaseKey");

        public static Int32 GetFixedOrFreeTcpPort(Int32 fixedPort)
        {
            var isTcpPortFixed = ZalbevanSettings.Instance.Get<Boolean>("IsTcpPortFixed", false, "IsTcpPortFixed");
            Tracer.Trace($"TCP port is {(isTcpPortFixed ? "fixed" : "dynamic")}.");

            var port = isTcpPortFixed ? fixedPort : NetworkHelpers.GetFreeTcpPort();
            // A zero port is only logged as a warning, and the caller still receives 0.
            if (port == 0)
            {
                Tracer.Warning($"Using a fixed TCP port {default(Int32)}, though it's probably not allowed.");
            }

            return port;
        }

        public static Boolean SetMarketplaceUrlFromClient(String marketplaceUrl)
        {
            var oldUrl = GetCloudBaseUrl();
            // A null or empty URL from the client resets the field to the default, so the field is
            // never null after this call.
            var newUrl = String.IsNullOrEmpty(marketplaceUrl) ? GetDefaultCloudBaseUrl() : marketplaceUrl;
            _marketplaceUrl = newUrl;
            var currentUrl = GetCloudBaseUrl();

            var changed = !String.Equals(oldUrl, currentUrl, StringComparison.Ordinal);
            Tracer.Trace($"Cloud base URL was '{oldUrl}', now is '{currentUrl}' (changed: {changed}).");

            return changed;
        }

        public static String GetCloudBaseUrl()
        {
            var url = ZalbevanSettings.Instance.Get<String>("App.CloudBaseUrl", null, "CloudBaseUrl");
            if (!String.IsNullOrEmpty(url))
            {
                return url.TrimEnd('/');
            }

            return (_marketplaceUrl ?? GetDefaultCloudBaseUrl()).TrimEnd('/');
        }

        private static String GetDefaultCloudBaseUrl() => IsProduction ? "https://marketplace.example" : "https://marketplace-dev.example";

        public static String CreateAdjustmentAsCommandActionName(String adjustmentName) => ActionString.ToString(CommonStrings.GenericPluginName, "adjustment", adjustmentName);

        public static String CreateAdjustmentAsCommandFolderActionName(String adjustmentName) => ActionString.ToString(CommonStrings.GenericPluginName, "adjustment_folder", adjustmentName);

        public static String GetUserSettingsFilePath(String fileName) => Path.Combine(Helpers.GetZalbevanDataDirectory(), "UserSettings", fileName);

        /// <summary>
        /// Any exception from the lookup, including an unresolvable host, gives false, as does an
        /// empty address list.
        /// </summary>
        internal static Boolean HasResolvableHost(String hostName, AddressFamily addressFamily)
        {
            try
            {
                var ipAddressList = Dns.GetHostEntry(hostName, addressFamily).AddressList;
                return ipAddressList != null && ipAddressList.Length > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
