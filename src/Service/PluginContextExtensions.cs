/*
 * Runs named install and uninstall hooks on a context's loaded plugin and reads process-name lists
 * from the plugin's client application. Overloads without an out parameter go through
 * Plugin.TryInvokeMethod. Overloads with an out exception find and invoke the method by reflection
 * themselves and hand back the cause of any failure instead of throwing it.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Reflection;

    public static class PluginContextExtensions
    {
        public static Boolean InvokeInstall(this PluginContext pluginContext) => pluginContext.InvokePluginBooleanMethod(Constants.PluginInstallMethodName);

        public static Boolean InvokeInstall(this PluginContext pluginContext, out Exception invokeException) => pluginContext.InvokePluginBooleanMethod(Constants.PluginInstallMethodName, out invokeException);

        public static Boolean InvokeInstallAdmin(this PluginContext pluginContext) => pluginContext.InvokePluginBooleanMethod(Constants.PluginInstallAdminMethodName);

        public static Boolean InvokeUninstall(this PluginContext pluginContext) => pluginContext.InvokePluginBooleanMethod(Constants.PluginUninstallMethodName);

        public static Boolean InvokeUninstall(this PluginContext pluginContext, out Exception invokeException) => pluginContext.InvokePluginBooleanMethod(Constants.PluginUninstallMethodName, out invokeException);

        public static Boolean InvokeUninstallAdmin(this PluginContext pluginContext) => pluginContext.InvokePluginBooleanMethod(Constants.PluginUninstallAdminMethodName);

        /// <summary>
        /// True only when TryInvokeMethod reports success and the returned Boolean is true; a
        /// failed call and a false result both give false. pluginContext and its Plugin are
        /// dereferenced directly, so a null context or one after Unload ends in
        /// NullReferenceException rather than false.
        /// </summary>
        private static Boolean InvokePluginBooleanMethod(this PluginContext pluginContext, String pluginMethodName, params Object[] arguments)
            => pluginContext.Plugin.TryInvokeMethod<Boolean>(pluginMethodName, out var result, arguments) && result;

        private static Boolean InvokePluginBooleanMethod(this PluginContext pluginContext, String pluginMethodName, out Exception invokeException, params Object[] arguments)
        {
            // Set up front so a true result always comes with a null exception.
            invokeException = null;
            var plugin = pluginContext?.Plugin;

            if (plugin == null)
            {
                invokeException = new InvalidOperationException($"{pluginMethodName}: {nameof(pluginContext)} does not have a valid plugin loaded");
                return false;
            }

            var pluginType = plugin.GetType();

            // The lookup receives the name and the argument count; the install and uninstall
            // wrappers pass no arguments, so the count is zero.
            var methodInfo = pluginType.GetMethodInfo(pluginMethodName, arguments.Length);

            if (methodInfo == null)
            {
                invokeException = new MissingMethodException(pluginType.FullName, pluginMethodName);
                return false;
            }

            try
            {
                // A method that returns something other than a Boolean, or returns nothing, yields
                // false without an exception.
                return methodInfo.Invoke(plugin, arguments) is Boolean result && result;
            }
            catch (TargetInvocationException exception)
            {
                // Reflection wraps anything the plugin method throws in TargetInvocationException,
                // so the inner exception is reported as the real cause.
                invokeException = exception.InnerException ?? exception;
                Tracer.Error(invokeException, $"Exception while invoking plugin {pluginMethodName} method");
                return false;
            }
            catch (Exception exception)
            {
                invokeException = exception;
                Tracer.Error(exception, $"Exception while invoking plugin {pluginMethodName} method");
                return false;
            }
        }

        public static Boolean InvokeGetProcessNamesToCloseBeforeInstall(this PluginContext pluginContext, out String[] processNames)
            => pluginContext.InvokeClientApplicationStringArrayMethod(Constants.PluginGetProcessNamesToCloseBeforeInstallMethodName, out processNames);

        public static Boolean InvokeGetProcessNamesToCloseBeforeUninstall(this PluginContext pluginContext, out String[] processNames)
            => pluginContext.InvokeClientApplicationStringArrayMethod(Constants.PluginGetProcessNamesToCloseBeforeUninstallMethodName, out processNames);

        private static Boolean InvokeClientApplicationStringArrayMethod(this PluginContext pluginContext, String pluginMethodName, out String[] processNames)
#pragma warning disable IDE0060
            => pluginContext.Plugin.ClientApplication.TryInvokeMethod(pluginMethodName, out processNames, 0);
#pragma warning restore IDE0060
    }
}
