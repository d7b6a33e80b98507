/*
 * Runs a plugin's load handshake through reflection and derives the application name reported in
 * plugin events.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.Loader;

    public static class PluginExtensions
    {
        /// <summary>
        /// Calls method "A" on the plugin with the native API and client application, then on the
        /// client application with the plugin and native API. The second call runs only if the
        /// first succeeds, and any exception becomes false.
        /// </summary>
        public static Boolean InvokeInternalLoad(this Plugin plugin, ClientApplication clientApplication, INativeApi nativeApi)
        {
            try
            {
                Tracer.Verbose("Load Plugin Start");
                var success2 = PluginExtensions.TryInvokeMethod(plugin, nativeApi, clientApplication);
                if (!success2)
                {
                    return false;
                }
                Tracer.Verbose("Plugin load");
                var success3 = PluginExtensions.TryInvokeMethod(clientApplication, plugin, nativeApi);
                if (!success3)
                {
                    return false;
                }
                Tracer.Verbose("Client Application load");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "InvokeInternalLoad Exception");

                return false;
            }
        }

        public static String GetApplicationName(this Plugin plugin) => plugin.HasNoApplication ? null : ServiceStrings.MakeApplicationName(plugin.Name);

        /// <summary>
        /// Returns false, with an error log, when ObjectExtensions.TryInvokeMethod reports that
        /// method "A" couldn't be invoked with these arguments.
        /// </summary>
        internal static Boolean TryInvokeMethod(Object obj, params Object[] parameters)
        {
            if (!ObjectExtensions.TryInvokeMethod(obj, "A", parameters))
            {
                Tracer.Error("The " + obj.GetType().FullName + " does not support startup");

                return false;
            }

            return true;
        }
    }
}
