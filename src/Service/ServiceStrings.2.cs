/*
 * Holds the names of the generic plugin and of the per-platform default plugins, and classifies
 * plugin names, file names and ActionString values against them using EqualsNoCase. A system
 * plugin means the generic plugin or the current platform's default, while the Any variants accept
 * the default of either platform. The Actions region recognises generic-plugin actions by action
 * name and requires a parameter. An adjustment-as-command action wraps a whole inner action string
 * in its parameter, and the Extract methods unwrap it by parsing that parameter as a new
 * ActionString.
 */
namespace Zalbevan.Service
{
    using System;

    public static class ServiceStrings
    {
        public static readonly String HomeModeName = "home";
        public static readonly String DefaultModeName = "default";
        /// <summary>
        /// Copied from CommonStrings, so the generic plugin name comes from a single place.
        /// </summary>
        public static readonly String GenericPluginName = CommonStrings.GenericPluginName;
        public static readonly String DefaultPluginNameWin = "System_Windows";
        public static readonly String DefaultPluginNameMac = "System_macOS";
        public static readonly String GenericPluginFileName = "zalbevan_plugin.LogiPluginContainer";
        public static readonly String DefaultPluginFileNameWin = "ZalbevanSystem.lplugincontainer";
        public static readonly String DefaultPluginFileNameMac = "ZalbevanSystemMac.LogiPluginContainer";
        public static readonly String MessageServerName = "ZalbevanService";

        public static bool IsGenericPluginName(String pluginName)
            => pluginName.EqualsNoCase(GenericPluginName);

        /// <summary>
        /// A null plugin passes on a null name instead of being dereferenced here.
        /// </summary>
        public static bool IsGenericPlugin(this Plugin plugin)
            => IsGenericPluginName(plugin?.Name);

        public static Boolean IsGenericPlugin(this ActionString actionString)
        {
            return IsGenericPluginName(actionString?.PluginName);
        }

        public static Boolean IsGenericPluginFileName(String pluginFileName)
            => pluginFileName.EqualsNoCase(GenericPluginFileName);

        /// <summary>
        /// Evaluated on each call from Helpers.IsWindows: System_Windows on Windows, otherwise
        /// System_macOS.
        /// </summary>
        public static String GetDefaultPluginName()
            => Helpers.IsWindows() ? DefaultPluginNameWin : DefaultPluginNameMac;

        public static Boolean IsDefaultPluginName(String pluginName)
            => pluginName.EqualsNoCase(GetDefaultPluginName());

        public static Boolean IsAnyDefaultPluginName(String pluginName) =>
            pluginName.EqualsNoCase(DefaultPluginNameWin) || pluginName.EqualsNoCase(DefaultPluginNameMac);

        public static Boolean IsDefaultPlugin(this Plugin plugin)
        {
            return IsDefaultPluginName(plugin?.Name);
        }

        public static Boolean IsDefaultPlugin(this ActionString actionString)
        {
            return IsDefaultPluginName(actionString?.PluginName);
        }

        public static String GetDefaultPluginFileName()
            => Helpers.IsWindows() ? DefaultPluginFileNameWin : DefaultPluginFileNameMac;

        public static Boolean IsDefaultPluginFileName(String pluginFileName)
            => pluginFileName.EqualsNoCase(GetDefaultPluginFileName());

        public static Boolean IsSystemPlugin(this Plugin plugin)
        {
            return IsSystemPluginName(plugin?.Name);
        }

        /// <summary>
        /// Only the current platform's default counts here. On Windows, "System_macOS" fails this
        /// check but passes IsAnySystemPluginName.
        /// </summary>
        public static Boolean IsSystemPluginName(String pluginName)
            => IsGenericPluginName(pluginName) || IsDefaultPluginName(pluginName);

        public static Boolean IsAnySystemPluginName(String pluginName)
            => IsGenericPluginName(pluginName) || IsAnyDefaultPluginName(pluginName);

        public static Boolean IsSystemPluginFileName(String pluginFileName)
            => IsGenericPluginFileName(pluginFileName) || IsDefaultPluginFileName(pluginFileName);

        /// <summary>
        /// True either for a direct action of the plugin or for an adjustment-as-command whose
        /// wrapped action belongs to that plugin.
        /// </summary>
        public static Boolean HasPluginName(this ActionString actionString, String pluginName)
        {
            return actionString.IsPluginName(pluginName) || actionString.IsAdjustmentAsCommand(pluginName);
        }

        /// <summary>
        /// The whole result is lowercased, e.g. "MyPlugin" gives "zalbevanplugin_myplugin".
        /// </summary>
        public static String MakeApplicationName(String pluginName) => ("ZALBEVANPLUGIN_" + pluginName).ToLowerInvariant();

        /// <summary>
        /// Reverses MakeApplicationName apart from case. The prefix is matched ignoring case and
        /// the rest is returned as is, so "zalbevanplugin_myplugin" gives "myplugin". A null name
        /// or a name without the prefix gives null, because the ?. result compared with true is
        /// false.
        /// </summary>
        public static String MakePluginName(String applicationName) => applicationName?.StartsWith("ZALBEVANPLUGIN_", StringComparison.OrdinalIgnoreCase) == true ? applicationName.Substring("ZALBEVANPLUGIN_".Length) : null;

        #region Actions

        /// <summary>
        /// Accepts either "macro" or "MacroManager" as the action name.
        /// </summary>
        public static Boolean IsMacroAction(this ActionString actionString) =>
                actionString.IsValid() && actionString.IsGenericPlugin() && (actionString.ActionName.EqualsNoCase("macro") || actionString.ActionName.EqualsNoCase("MacroManager")) && actionString.HasParameter;

        public static Boolean IsProfileAction(this ActionString actionString) =>
                actionString.IsValid() && (actionString.IsGenericPlugin() && actionString.ActionName.EqualsNoCase("profile")) && actionString.HasParameter;

        public static Boolean IsAdjustmentAsCommand(this ActionString actionString) =>
                actionString.IsValid() && (actionString.IsGenericPlugin() && actionString.ActionName.EqualsNoCase("adjustment")) && actionString.HasParameter;

        /// <summary>
        /// The parameter holds an inner action string. It is parsed, and its plugin name is
        /// compared with pluginName.
        /// </summary>
        public static Boolean IsAdjustmentAsCommand(this ActionString actionString, String pluginName) =>
                IsAdjustmentAsCommand(actionString) && new ActionString(actionString.ActionParameter).IsPluginName(pluginName);

        public static Boolean IsAdjustmentAsCommandFolder(this ActionString actionString) =>
                actionString.IsValid() && (actionString.IsGenericPlugin() && actionString.ActionName.EqualsNoCase("adjustment_folder")) && actionString.HasParameter;

        /// <summary>
        /// Input that is not wrapped is returned unchanged, so callers can apply this to any action
        /// string.
        /// </summary>
        public static ActionString ExtractAdjustmentAsCommand(this ActionString actionString)
        {
            if (!IsAdjustmentAsCommand(actionString))
            {
                return actionString;
            }

            // Extract new action.
            return new ActionString(actionString.ActionParameter);
        }

        /// <summary>
        /// actionName is overwritten only when an unwrap happens; otherwise the caller's value is
        /// kept.
        /// </summary>
        public static ActionString ExtractAdjustmentAsCommand(this ActionString actionString, ref String actionName)
        {
            if (!IsAdjustmentAsCommand(actionString))
            {
                return actionString;
            }

            // Extract new action.
            var actionString2 = new ActionString(actionString.ActionParameter);
            actionName = actionString2.ToString();

            return actionString2;
        }

        /// <summary>
        /// Parses the text, unwraps it and writes the inner action back as text. On false,
        /// actionName is left as it was.
        /// </summary>
        public static Boolean TryExtractAdjustmentAsCommand(ref String actionName)
        {
            var actionString = new ActionString(actionName);
            if (!IsAdjustmentAsCommand(actionString))
            {
                return false;
            }

            actionName = ExtractAdjustmentAsCommand(actionString).ToString();

            return true;
        }

        public static Boolean TryGetAdjustmentAsCommandActionName(String actionName, out String adjustmentName) =>
                TryGetAdjustmentAsCommandActionName(new ActionString(actionName), out adjustmentName);

        /// <summary>
        /// The counterpart of ServiceHelpers.CreateAdjustmentAsCommandActionName, which builds the
        /// same generic-plugin "adjustment" shape. It returns the raw parameter without parsing it.
        /// </summary>
        public static Boolean TryGetAdjustmentAsCommandActionName(this ActionString actionString, out String adjustmentName)
        {
            if (IsAdjustmentAsCommand(actionString))
            {
                adjustmentName = actionString.ActionParameter;
                return true;
            }

            // The out value must be assigned on every path, so failure reports null.
            adjustmentName = null;
            return false;
        }

        #endregion
    }
}
