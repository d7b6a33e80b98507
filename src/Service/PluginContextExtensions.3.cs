/*
 * Calls plugin lifecycle and process-list methods by name through TryInvokeMethod, on the
 * context's plugin or on its client application. Each Boolean wrapper returns true only if the
 * call succeeded and the method itself returned true.
 */
namespace Zalbevan.Service
{
    using System;

    public static class PluginContextExtensions
    {
        public static Boolean InvokeInstall(this PluginContext pluginContext) => InvokePluginBooleanMethod(pluginContext, "InvokeInstall");

        public static Boolean InvokeInstallAdmin(this PluginContext pluginContext) => InvokePluginBooleanMethod(pluginContext, "InvokeInstallAdmin");

        public static Boolean InvokeUninstall(this PluginContext pluginContext) => InvokePluginBooleanMethod(pluginContext, "InvokeUninstall");

        public static Boolean InvokeUninstallAdmin(this PluginContext pluginContext) => InvokePluginBooleanMethod(pluginContext, "InvokeUninstallAdmin");

        /// <summary>
        /// A failed invocation and a method that returns false look the same to callers, since both
        /// give false.
        /// </summary>
        private static Boolean InvokePluginBooleanMethod(this PluginContext pluginContext, String methodName, params Object[] parameters)
            => pluginContext.Plugin.TryInvokeMethod<Boolean>(methodName, out var result, parameters) && result;

        /// <summary>
        /// The method invoked on ClientApplication is named by nameof of this extension, so
        /// renaming the extension changes which method is called.
        /// </summary>
        public static Boolean InvokeGetProcessNamesToCloseBeforeInstall(this PluginContext pluginContext, out String[] processNames) => InvokeClientApplicationStringArrayMethod(pluginContext, nameof(InvokeGetProcessNamesToCloseBeforeInstall), out processNames);

        public static Boolean InvokeGetProcessNamesToCloseBeforeUninstall(this PluginContext pluginContext, out String[] processNames) => InvokeClientApplicationStringArrayMethod(pluginContext, nameof(InvokeGetProcessNamesToCloseBeforeUninstall), out processNames);

        /// <summary>
        /// These calls go to the plugin's ClientApplication, not to the plugin itself, and the
        /// output array is whatever TryInvokeMethod produces.
        /// </summary>
        private static Boolean InvokeClientApplicationStringArrayMethod(this PluginContext pluginContext, String methodName, out String[] strings) => pluginContext.Plugin.ClientApplication.TryInvokeMethod(methodName, out strings, 0);
    }
}
