/*
 * Extensions that run a plugin's reflective HandleLoad handshake and derive its application name.
 */
namespace Zalbevan.Service
{
    using System;

    public static class PluginExtensions
    {
        /// <summary>
        /// Calls HandleLoad by name in a fixed order. The plugin gets (nativeApi,
        /// clientApplication), then clientApplication gets (plugin, nativeApi). The first failure
        /// stops the sequence, so the second call never runs if the first fails, and an exception
        /// also yields false.
        /// </summary>
        public static Boolean InvokeInternalLoad(this Plugin plugin, ClientApplication clientApplication,
                                                 INativeApi nativeApi)
        {
            try
            {
                Tracer.Verbose("Invoke HandleLoad interface methods");
                if (!TryInvokeOrLog(plugin, nativeApi, clientApplication))
                {
                    return false;
                }
                Tracer.Verbose("Invoke HandlePluginLoad interface methods");
                if (!TryInvokeOrLog(clientApplication, plugin, nativeApi))
                {
                    return false;
                }
                Tracer.Verbose("Invoke HandleClientApplicationCreated interface methods");
            }
            catch (Exception e)
            {
                Tracer.Warning(e, "InvokeInternalLoad failed");
                return false;
            }
            return true;
        }

        public static String GetApplicationName(this Plugin plugin) =>
            plugin.HasNoApplication ? null : ServiceStrings.MakeApplicationName(plugin.Name);

        /// <summary>
        /// Any false result from TryInvokeMethod is logged as a missing HandleLoad, whatever caused
        /// it.
        /// </summary>
        internal static Boolean TryInvokeOrLog(Object o, params Object[] parameters)
        {
            if (!o.TryInvokeMethod("HandleLoad", parameters))
            {
                Tracer.Error($"Plugin {o.GetType().FullName} does not include the method HandleLoad");
                return false;
            }
            return true;
        }
    }
}
