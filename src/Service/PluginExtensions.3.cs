/*
 * Runs the two-step plugin load handshake by reflection: the plugin's internal load method first,
 * then the client application's plugin-loaded callback.
 */
namespace Zalbevan.Service
{
    using System;

    public static class PluginExtensions
    {
        /// <summary>
        /// Returns true only when both calls succeed; a false from the first call skips the second,
        /// and any exception is logged as a client warning and yields false.
        /// </summary>
        public static Boolean InvokeInternalLoad(this Plugin plugin, ClientApplication clientApplication, INativeApi nativeApi)
        {
            try
            {
                Tracer.Verbose("Calling Plugin::InternalLoad and ClientApplication::OnPluginLoaded...");

                if (plugin.TryInvokeMethod(ServiceStrings.PluginInternalLoadMethodName, nativeApi, clientApplication) == false)
                {
                    Tracer.Error($"Calling Plugin::InternalLoad failed.");
                    return false;
                }

                Tracer.Verbose("Called Plugin::InternalLoad.");

                // The argument order differs from the first call: plugin first, then the native
                // API.
                if (clientApplication.TryInvokeMethod(ServiceStrings.ClientApplicationOnPluginLoadedMethodName, plugin, nativeApi) == false)
                {
                    Tracer.Error($"Calling ClientApplication::OnPluginLoaded failed.");
                    return false;
                }

                Tracer.Verbose("Called ClientApplication::OnPluginLoaded.");
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, ClientApplicationStrings.OnPluginLoadedMethodCrashedClientWarning);
                return false;
            }

            return true;
        }
    }
}
