/*
 * Calls install, uninstall and process-name methods on a plugin, or on its client application, by
 * name through reflection, so those members need not belong to any shared interface. The simple
 * overloads go through Plugin.TryInvokeMethod and return true only when the call succeeded and
 * itself returned true. The overloads with an out Exception resolve and invoke the method
 * themselves, so the caller also learns why a call failed. The process-name helpers target
 * Plugin.ClientApplication and hand back a string array.
 */
namespace Zalbevan.Service
{
    using System;
    using System.Reflection;

    public static class PluginContextExtensions
    {

        #region Reflective InvokeMethod

        public static Boolean InvokeInstall(this PluginContext pluginContext) =>
            pluginContext.InvokePluginBooleanMethod("Install");

        /// <summary>
        /// Unlike the overload without an out parameter, this one calls InstallWithRetries, not
        /// Install.
        /// </summary>
        public static Boolean InvokeInstall(this PluginContext pluginContext, out Exception invokeException) =>
            pluginContext.InvokePluginBooleanMethod("InstallWithRetries", out invokeException);

        public static Boolean InvokeInstallAdmin(this PluginContext pluginContext) =>
            pluginContext.InvokePluginBooleanMethod("InstallAsAdmin");

        public static Boolean InvokeUninstall(this PluginContext pluginContext) =>
            pluginContext.InvokePluginBooleanMethod("Uninstall");

        /// <summary>
        /// Unlike the overload without an out parameter, this one calls UninstallWithRetries, not
        /// Uninstall.
        /// </summary>
        public static Boolean InvokeUninstall(this PluginContext pluginContext, out Exception invokeException) =>
            pluginContext.InvokePluginBooleanMethod("UninstallWithRetries", out invokeException);

        public static Boolean InvokeUninstallAdmin(this PluginContext pluginContext) =>
            pluginContext.InvokePluginBooleanMethod("UninstallAsAdmin");

        /// <summary>
        /// A method that is missing, a call that fails and a false return all give false, so the
        /// caller cannot tell them apart.
        /// </summary>
        private static Boolean InvokePluginBooleanMethod(this PluginContext pluginContext, String methodName, params Object[] parameters) =>
            pluginContext.Plugin.TryInvokeMethod(methodName, out Boolean methodResult, parameters) && methodResult;

        /// <summary>
        /// Reports failures instead of throwing them: a null context or plugin, a missing method,
        /// or an exception from the call ends up in invokeException with a false result.
        /// </summary>
        private static Boolean InvokePluginBooleanMethod(this PluginContext pluginContext, String methodName, out Exception invokeException, params Object[] parameters)
        {
            MethodInfo methodInfo;
            Boolean result;

            invokeException = null;
            var plugin = pluginContext?.Plugin;
            if (plugin == null)
            {
                invokeException = new InvalidOperationException($"PluginContext \"{methodName}\": plugin and/or pluginContext is null");
                return false;
            }

            var type = plugin.GetType();
            while (true)
            {
                // The method is looked up by name and argument count; every caller in this class
                // passes no arguments, so the count is 0.
                methodInfo = type.GetMethodInfo(methodName, parameters.Length);
                if (methodInfo == null)
                {
                    invokeException = new MissingMethodException(type.FullName, methodName);
                    return false;
                }

                try
                {
                    var returnObject = methodInfo.Invoke(plugin, parameters);
                    // Any return value other than a boxed true, including null from a void method,
                    // yields false.
                    result = (returnObject is Boolean boolResult) && boolResult;
                    break;
                }
                catch (TargetInvocationException e)
                {
                    // Reflection wraps the plugin's own exception in TargetInvocationException;
                    // the inner one is reported so that callers see the real cause.
                    invokeException = e.InnerException ?? e;
                    Tracer.Error(invokeException, $"exception in dynamic Riderlect - invoke method \"{methodName}\"");
                    result = false;
                    break;
                }
                catch (Exception e)
                {
                    invokeException = e;
                    Tracer.Error(e, $"exception in dynamic Riderlect - invoke method \"{methodName}\"");
                    result = false;
                    break;
                }
            }

            return result;
        }

        public static Boolean InvokeGetProcessNamesToCloseBeforeInstall(this PluginContext pluginContext, out String[] processNames) =>
           pluginContext.InvokeClientApplicationStringArrayMethod("GetProcessNamesToCloseBeforeInstall", out processNames);

        public static Boolean InvokeGetProcessNamesToCloseBeforeUninstall(this PluginContext pluginContext, out String[] processNames) =>
           pluginContext.InvokeClientApplicationStringArrayMethod("GetProcessNamesToCloseBeforeUninstall", out processNames);

        /// <summary>
        /// The return value says whether the call on ClientApplication succeeded, and returnValue
        /// holds whatever array TryInvokeMethod produced.
        /// </summary>
        private static Boolean InvokeClientApplicationStringArrayMethod(this PluginContext pluginContext, String methodName, out String[] returnValue) =>
            pluginContext.Plugin.ClientApplication.TryInvokeMethod(methodName, out returnValue, 0);

        #endregion //Reflective InvokeMethod
    }
}
