/*
 * Defines fixed identifier strings for modes and built-in plugins, plus predicates that tell
 * whether a name, Plugin or ActionString refers to the generic plugin, to the default plugin of
 * the running platform, or to that of either platform. Action strings are further classified into
 * macro, profile and adjustment-as-command forms, each requiring the generic plugin, a matching
 * action name and a parameter. An adjustment-as-command carries a whole inner action string in its
 * parameter, and the Extract and TryGet methods unwrap it by parsing that parameter as a new
 * ActionString. Name comparisons all go through EqualsNoCase.
 */
namespace Zalbevan.Service
{
    /// <summary>
    /// Common Service Strings.
    /// These are UniqueIdentifier strings, no need to translate.
    /// </summary>
    public static class ServiceStrings
    {
        /// <summary>
        /// Also used by IsMacroAction as an action name accepted alongside the macro command.
        /// </summary>
        public static readonly string HomeModeName = "HOME";
        public static readonly string DefaultModeName = "DEFAULT";
        public static readonly string GenericPluginName = CommonStrings.GenericPluginName;
        public static readonly string DefaultPluginNameWin = "Zalbevan Default";
        public static readonly string DefaultPluginNameMac = "Zalbevan Default for Mac";
        public static readonly string GenericPluginFileName = "GenericPlugin";
        public static readonly string DefaultPluginFileNameWin = "Zalbevan Default.bin";
        public static readonly string DefaultPluginFileNameMac = "ZalbevanDefault (Mac).bin";

        public static readonly string MessageServerName = "Zalbevan-LpToolsService";

        /// <summary>
        /// The folder that a system plugin's package keeps its plugin files in (twice, as lpc/lpc/).
        /// </summary>
        public static readonly string PluginLpcFolerName = "lpc";

        /// <summary>
        /// The Plugin and ActionString overloads below pass a null name through when their argument
        /// is null, leaving the outcome to EqualsNoCase.
        /// </summary>
        public static bool IsGenericPluginName(string pluginName) => pluginName.EqualsNoCase(CommonStrings.GenericPluginName);

        public static bool IsGenericPlugin(this Plugin plugin) => ServiceStrings.IsGenericPluginName(plugin?.Name);

        public static bool IsGenericPlugin(this ActionString actionString) => ServiceStrings.IsGenericPluginName(actionString?.PluginName);

        public static bool IsGenericPluginFileName(string pluginFileName) => pluginFileName.EqualsNoCase(ServiceStrings.GenericPluginFileName);

        /// <summary>
        /// Chosen from the running OS on every call, so IsDefaultPluginName and
        /// IsDefaultPluginFileName accept only the current platform's name.
        /// </summary>
        public static string GetDefaultPluginName() => Helpers.IsWindows() ? DefaultPluginNameWin : DefaultPluginNameMac;

        public static bool IsDefaultPluginName(string pluginName) => pluginName.EqualsNoCase(ServiceStrings.GetDefaultPluginName());

        /// <summary>
        /// Unlike IsDefaultPluginName, this accepts both platform names: on Windows, "Zalbevan
        /// Default for Mac" fails IsDefaultPluginName but passes here.
        /// </summary>
        public static bool IsAnyDefaultPluginName(string pluginName) => pluginName.EqualsNoCase(ServiceStrings.DefaultPluginNameWin) ||
                                                                        pluginName.EqualsNoCase(ServiceStrings.DefaultPluginNameMac);

        public static bool IsDefaultPlugin(this Plugin plugin) => ServiceStrings.IsDefaultPluginName(plugin?.Name);

        public static bool IsDefaultPlugin(this ActionString actionString) => ServiceStrings.IsDefaultPluginName(actionString?.PluginName);

        public static string GetDefaultPluginFileName() => Helpers.IsWindows() ? DefaultPluginFileNameWin : DefaultPluginFileNameMac;

        public static bool IsDefaultPluginFileName(string pluginFileName) => pluginFileName.EqualsNoCase(ServiceStrings.GetDefaultPluginFileName());

        public static bool IsSystemPlugin(this Plugin plugin) => IsSystemPluginName(plugin?.Name);
        /// <summary>
        /// System means generic or default; this method and IsSystemPluginFileName use the current
        /// platform's default, while IsAnySystemPluginName accepts either platform's.
        /// </summary>
        public static bool IsSystemPluginName(string pluginName) => IsGenericPluginName(pluginName) || IsDefaultPluginName(pluginName);
        public static bool IsAnySystemPluginName(string pluginName) => IsGenericPluginName(pluginName) || IsAnyDefaultPluginName(pluginName);
        public static bool IsSystemPluginFileName(string pluginFileName) => IsGenericPluginFileName(pluginFileName) || IsDefaultPluginFileName(pluginFileName);

        /// <summary>
        /// This is a Windows-only concept! On mac all plugins use the *same* application bundle.
        /// </summary>
        /// <param name="pluginName"></param>
        /// <returns></returns>
        public static string MakeApplicationName(string pluginName) => ($"{CommonPaths.AppRegistryTag}{pluginName}").ToLowerInvariant();

        /// <summary>
        /// This is a Windows-only concept! On mac all plugins use the *same* application bundle, so we
        /// can only say the result is NOT the plugin name for these...
        /// </summary>
        /// <param name="applicationName"></param>
        /// <returns></returns>
        public static string MakePluginName(string applicationName)
        {
            // Names that lack the registry tag give null; otherwise everything after the tag is
            // returned.
            return applicationName.StartsWithExactly(CommonPaths.AppRegistryTag) ? applicationName.Substring(CommonPaths.AppRegistryTag.Length) : null;
        }

        /// <summary>
        /// Matches either an action aimed directly at the plugin or a generic adjustment-as-command
        /// whose wrapped action names that plugin.
        /// </summary>
        public static bool HasPluginName(this ActionString actionString, string pluginName) =>
            actionString.IsPluginName(pluginName) || IsAdjustmentAsCommand(actionString, pluginName);

        /// <summary>
        /// Invalid action strings fail first, so the later checks are never reached for them; a
        /// macro or HOME action without a parameter does not count.
        /// </summary>
        public static bool IsMacroAction(this ActionString actionString) =>
            actionString.IsValid() &&
            IsGenericPlugin(actionString) &&
            (actionString.ActionName.EqualsNoCase(CommonStrings.MacroCommandName) || actionString.ActionName.EqualsNoCase(ServiceStrings.HomeModeName)) &&
            actionString.HasParameter;

        public static bool IsProfileAction(this ActionString actionString) =>
            actionString.IsValid() && IsGenericPlugin(actionString) && actionString.ActionName.EqualsNoCase("Profile") && actionString.HasParameter;

        public static bool IsAdjustmentAsCommand(this ActionString actionString) =>
            actionString.IsValid() && actionString.IsGenericPlugin() && actionString.ActionName.EqualsNoCase(CommonStrings.AdjustmentAsCommandName) && actionString.HasParameter;

        /// <summary>
        /// The parameter is parsed as a full action string and its own plugin name is tested, so
        /// the outer generic plugin name does not count here.
        /// </summary>
        public static bool IsAdjustmentAsCommand(this ActionString actionString, string pluginName) =>
            actionString.IsAdjustmentAsCommand() && new ActionString(actionString.ActionParameter).IsPluginName(pluginName);

        public static bool IsAdjustmentAsCommandFolder(this ActionString actionString) =>
            actionString.IsValid() && actionString.IsGenericPlugin() && actionString.ActionName.EqualsNoCase("AdjustmentAsCommandFolder") && actionString.HasParameter;

        /// <summary>
        /// Unwraps exactly one level and returns the same instance when the action is not wrapped;
        /// an inner action that is itself wrapped stays wrapped.
        /// </summary>
        public static ActionString ExtractAdjustmentAsCommand(this ActionString actionString) =>
            actionString.IsAdjustmentAsCommand() ? new ActionString(actionString.ActionParameter) : actionString;

        public static ActionString ExtractAdjustmentAsCommand(this ActionString actionString, ref string actionName)
        {
            if (actionString.IsAdjustmentAsCommand())
            {
                var result = new ActionString(actionString.ActionParameter);
                // Writes back the string form of the inner action so the caller's name matches the
                // returned ActionString; when the action is not wrapped, actionName is left as
                // passed.
                actionName = $"{result}";
                return result;
            }

            return actionString;
        }

        public static bool TryExtractAdjustmentAsCommand(ref string actionName)
        {
            var actionString = new ActionString(actionName);

            if (actionString.IsAdjustmentAsCommand())
            {
                // On success actionName is replaced by the inner action's string form; when false
                // is returned it is left untouched.
                actionName = $"{ServiceStrings.ExtractAdjustmentAsCommand(actionString)}";
                return true;
            }

            return false;
        }

        public static bool TryGetAdjustmentAsCommandActionName(string actionName, out string adjustmentName) =>
            new ActionString(actionName).TryGetAdjustmentAsCommandActionName(out adjustmentName);

        public static bool TryGetAdjustmentAsCommandActionName(this ActionString actionString, out string adjustmentName)
        {
            if (actionString.IsAdjustmentAsCommand())
            {
                // Returns the raw parameter text without parsing it, unlike
                // ExtractAdjustmentAsCommand; the out value is null whenever false is returned.
                adjustmentName = actionString.ActionParameter;
                return true;
            }
            else
            {
                adjustmentName = null;
                return false;
            }
        }
    }
}
