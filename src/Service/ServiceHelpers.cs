/*
 * Gathers settings-driven helpers for the service: flags read from ZalbevanSettings on every
 * access, a choice between a configured fixed port and a free one, the cloud marketplace base
 * address, builders for adjustment-as-command action strings, the plugin settings file path and a
 * DNS check. The marketplace address is resolved in three tiers: a Plugin/marketplaceUrl setting
 * wins, then the value pushed by the client through SetMarketplaceUrlFromClient, then a default
 * chosen by IsProduction. None of the properties cache their value, so a settings change takes
 * effect on the next read.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Zalbevan.Service
{
    public static class ServiceHelpers
    {
        /// <summary>
        /// Holds the address last pushed by the client and is null until the first push; volatile
        /// so a write from SetMarketplaceUrlFromClient on one thread is seen by GetCloudBaseUrl on
        /// others.
        /// </summary>
        private static volatile string _marketplaceUrl = null;

        private static bool? _isProductionOverride = null;

        /// <summary>
        /// Defaults to true when the setting is absent, and that value also decides the default
        /// cloud address in GetDefaultCloudBaseUrl.
        /// </summary>
        public static bool IsProduction => ZalbevanSettings.Instance.Get("overrideIsProduction", true, null);

        public static bool IsDeveloperMode => ZalbevanSettings.Instance.Get("DeveloperMode", false);

        public static bool IncludePrereleases => ZalbevanSettings.Instance.Get("IncludePrereleases", false, "platform");

        public static string PrereleaseKey => ZalbevanSettings.Instance.Get("prereleaseKey", String.Empty, "platform");

        public static int GetFixedOrFreeTcpPort(int fixedPort)
        {
            // The fixed port is opt-in: the Plugin/useFixedPort setting defaults to false, so
            // normally a free port from NetworkHelpers is returned.
            var useFixedPort = ZalbevanSettings.Instance.Get("useFixedPort", false, "Plugin");
            
            Tracer.Trace("GetFixedOrFreeTcpPort: " + (useFixedPort ? "UsingFixedPort" : "UsingFreePort") + " [" + fixedPort + "]");
            
            var port = useFixedPort ? fixedPort : NetworkHelpers.GetFreeTcpPort();
            
            // Zero means no usable port, either because no free one was found or because a fixed
            // port of 0 was passed; only a warning is logged and the 0 is still returned, so
            // callers must check for it.
            if (port == 0)
            {
                Tracer.Warning("GetFixedOrFreeTcpPort: No TCP port available!");
            }

            return port;
        }

        /// <summary>
        /// Try to set the marketplace URL from the client settings (Plugin / marketplaceUrl)
        /// </summary>
        /// <param name="marketplaceUrl">Marketplace url (may be NULL / empty)</param>
        /// <returns>TRUE if the URL was changed. FALSE if it's unchanged.</returns>
        public static bool SetMarketplaceUrlFromClient(string marketplaceUrl)
        {
            var oldUrl = GetCloudBaseUrl();
            // Null or empty input resets the stored address to the default rather than clearing
            // it, so after any call the stored value is not null.
            _marketplaceUrl = String.IsNullOrEmpty(marketplaceUrl) ? GetDefaultCloudBaseUrl() : marketplaceUrl;
            var newUrl = GetCloudBaseUrl();
            // Both values are read through GetCloudBaseUrl, already trimmed of trailing slashes,
            // and compared case-insensitively, so pushing "X/" after "x" reports no change; while
            // the settings override is set, both reads return it and the result is always false.
            var result = !String.Equals(oldUrl, newUrl, StringComparison.OrdinalIgnoreCase);
            Tracer.Trace($"SetMarketplaceUrlFromClient: {result}, '{newUrl}' (was '{oldUrl}')");
            return result;
        }

        public static string GetCloudBaseUrl()
        {
            var marketplaceUrlOverride = ZalbevanSettings.Instance.Get("marketplaceUrl", (string)null, "Plugin");

            if (!String.IsNullOrEmpty(marketplaceUrlOverride))
            {
                // Trailing slashes are trimmed here and below so every tier yields the base in the
                // same form.
                return marketplaceUrlOverride.TrimEnd('/');
            }

            // We take the URL from the client settings when we can! The client side is expected to set
            // this value through calls to SetMarketplaceUrlFromClient, so we can set the most *current*
            // setting here, but if there's none we use the default.
            return (_marketplaceUrl ?? GetDefaultCloudBaseUrl()).TrimEnd('/');
        }

        private static string GetDefaultCloudBaseUrl()
        {
            // Default to our public Cloud environment. This is only used when no URL has been provided by the
            // client, which should really only happen in testing.
            return IsProduction ? "https://cloud.zalbevan.com" : "https://bff.dev.cloud.logi";
        }

        /// <summary>
        /// Creates an action string for adjustment as command action. Adjustments can be
        /// given commandlike action names as parameter, which causes them to be executed
        /// as they were commands. This is very useful for legacy adjustments integrations.
        /// When given a command-like string as parameter, the action does nothing by itself.
        /// </summary>
        /// <param name="adjustmentName">Name of the adjustment.</param>
        /// <returns>Adjustment as command action string.</returns>
        public static string CreateAdjustmentAsCommandActionName(string adjustmentName)
        {
            // Uses the generic plugin name as the plugin part, the AdjustmentAsCommand modifier
            // and the adjustment name as parameter.
            return Service.ActionString.ToString(ServiceStrings.GenericPluginName, ActionModifier.AdjustmentAsCommand, adjustmentName);
        }

        /// <summary>
        /// Creates an action string for adjustment as command folder action. Adjustments can be
        /// given commandlike action names as parameter, which causes them to be executed
        /// as they were commands. This version changes the mode for this action in order to
        /// provide the adjustment with context change capabilities.
        /// </summary>
        /// <param name="adjustmentName">Name of the adjustment.</param>
        /// <returns>Adjustment as command folder action string.</returns>
        public static string CreateAdjustmentAsCommandFolderActionName(string adjustmentName)
        {
            return Service.ActionString.ToString(ServiceStrings.GenericPluginName, ActionModifier.FolderAdjustmentAsCommand, adjustmentName);
        }

        public static string GetUserSettingsFilePath(string fileName)
        {
            // If fileName is rooted, Path.Combine drops the data directory parts and the result is
            // fileName itself.
            return Path.Combine(Helpers.GetZalbevanDataDirectory(), CommonPaths.DataPluginsDir, fileName);
        }

        /// <summary>
        /// Checks whether host name can be resolved to a host IP addresses. Can check IPv4 and IPv6 addresses separately.
        /// </summary>
        /// <param name="hostName">Host name.</param>
        /// <param name="addressFamily">IPv4 / IPv6.</param>
        /// <returns>TRUE when host name can be resolved.</returns>
        internal static bool HostNameToAddressResolvable(string hostName, AddressFamily addressFamily)
        {
            // Any failure, such as an unknown host, a null name or a network error, is caught and
            // reported as false, so the method never throws.
            try
            {
                IPAddress[] hostAddresses = Dns.GetHostEntry(hostName, addressFamily).AddressList;
#pragma warning disable S6966
#pragma warning disable S3267
                return null != hostAddresses && 0 < hostAddresses.Length;
#pragma warning restore S3267
#pragma warning restore S6966
            }
            catch
            {
                return false;
            }
        }
    }
}
