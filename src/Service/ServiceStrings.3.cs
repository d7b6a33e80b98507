/*
 * Holds the names of the built-in plugins and helpers that classify plugin names, plugin file
 * names and action strings. Name checks ignore case through EqualsNoCase, and Helpers.IsWindows
 * picks the default plugin for the current platform. Every action-string predicate has the same
 * shape: the string must pass IsValid, belong to the generic plugin, carry one specific action
 * name and have a parameter. An adjustment-as-command action wraps another action string in its
 * parameter. The Extract and TryGet methods unwrap it, and HasPluginName looks through the
 * wrapper.
 */
namespace Zalbevan.Service
{
    using System;

    public static class ServiceStrings
    {
        public static readonly String HomeModeName = CommonStrings.HomeModeName;
        public static readonly String DefaultModeName = "Default";
        public static readonly String GenericPluginName = CommonStrings.GenericPluginName;
        public static readonly String DefaultPluginNameWin = CommonStrings.SystemPluginNameWin;
        public static readonly String DefaultPluginNameMac = CommonStrings.SystemPluginNameMac;
        public static readonly String GenericPluginFileName = "genericplugin.dll";
        public static readonly String DefaultPluginFileNameWin = "PluginSystemWin.dll";
        public static readonly String DefaultPluginFileNameMac = "PluginSystemMac.dll";
        public static readonly String MessageServerName = "MessageServer";

        #region Generic Plugin Name

        public static bool IsGenericPluginName(String pluginName) => StringExtensions.EqualsNoCase(pluginName, ServiceStrings.GenericPluginName);

        public static bool IsGenericPlugin(this Plugin plugin) => IsGenericPluginName(plugin?.Name);

        public static bool IsGenericPlugin(this ActionString actionString) => IsGenericPluginName(actionString?.PluginName);

        #endregion

        #region Generic Plugin File Name

        public static bool IsGenericPluginFileName(String pluginFileName) => StringExtensions.EqualsNoCase(pluginFileName, ServiceStrings.GenericPluginFileName);

        #endregion

        #region Default Plugin Name

        /// <summary>
        /// The answer depends on the running platform. Name checks built on it therefore reject the
        /// other platform's default plugin name.
        /// </summary>
        public static String GetDefaultPluginName() => Helpers.IsWindows() ? DefaultPluginNameWin : DefaultPluginNameMac;

        public static bool IsDefaultPluginName(String pluginName) => StringExtensions.EqualsNoCase(pluginName, ServiceStrings.GetDefaultPluginName());

        /// <summary>
        /// Unlike IsDefaultPluginName, this accepts both the Windows and the Mac default names on
        /// either platform.
        /// </summary>
        public static bool IsAnyDefaultPluginName(String pluginName) => StringExtensions.EqualsNoCase(pluginName, ServiceStrings.DefaultPluginNameWin) || StringExtensions.EqualsNoCase(pluginName, ServiceStrings.DefaultPluginNameMac);

        public static bool IsDefaultPlugin(this Plugin plugin) => IsDefaultPluginName(plugin?.Name);

        public static bool IsDefaultPlugin(this ActionString actionString) => IsDefaultPluginName(actionString?.PluginName);

        #endregion

        #region Default Plugin File Name

        public static String GetDefaultPluginFileName() => Helpers.IsWindows() ? DefaultPluginFileNameWin : DefaultPluginFileNameMac;

        public static bool IsDefaultPluginFileName(String pluginFileName) => StringExtensions.EqualsNoCase(pluginFileName, ServiceStrings.GetDefaultPluginFileName());

        #endregion

        #region System Plugin

        public static bool IsSystemPlugin(this Plugin plugin) => IsSystemPluginName(plugin?.Name);

        /// <summary>
        /// The default name is limited to the current platform. IsAnySystemPluginName below also
        /// accepts the other platform's default name.
        /// </summary>
        public static bool IsSystemPluginName(String pluginName) => IsGenericPluginName(pluginName) || IsDefaultPluginName(pluginName);

        public static bool IsAnySystemPluginName(String pluginName) => IsGenericPluginName(pluginName) || IsAnyDefaultPluginName(pluginName);

        public static bool IsSystemPluginFileName(String pluginFileName) => IsGenericPluginFileName(pluginFileName) || IsDefaultPluginFileName(pluginFileName);

        #endregion

        #region Internal Application

        /// <summary>
        /// The whole result is lowercased, prefix included. A plugin named "MyPlugin" becomes the
        /// prefix followed by "myplugin".
        /// </summary>
        public static String MakeApplicationName(String pluginName) => $"{CommonStrings.ApplicationPrefix}{pluginName}".ToLowerInvariant();

        /// <summary>
        /// Returns null when the name does not start with the prefix. Because MakeApplicationName
        /// lowercases, a round trip yields the lowercased plugin name, not the original casing.
        /// </summary>
        public static String MakePluginName(String applicationName) => applicationName.StartsWithExactly(CommonStrings.ApplicationPrefix) ? applicationName.Substring(CommonStrings.ApplicationPrefix.Length) : null;

        #endregion

        #region Action String

        /// <summary>
        /// This is true when the action belongs to the plugin directly, or when it is an
        /// adjustment-as-command whose wrapped action belongs to that plugin.
        /// </summary>
        public static bool HasPluginName(this ActionString actionString, String pluginName) => ActionStringExtensions.IsPluginName(actionString, pluginName) || IsAdjustmentAsCommand(actionString, pluginName);

        #endregion

        #region Macro Action

        public static bool IsMacroAction(this ActionString actionString)
        {
            if (ActionStringExtensions.IsValid(actionString))
            {
                // Both the Windows window action name and the Mac application action name count as
                // macro actions, whatever the running platform.
                if (IsGenericPlugin(actionString) && (StringExtensions.EqualsNoCase(actionString.ActionName, CommonStrings.WindowActionWin) || StringExtensions.EqualsNoCase(actionString.ActionName, CommonStrings.ApplicationActionMac)))
                {
                    return actionString.HasParameter;
                }
            }

            return false;
        }

        #endregion

        #region Profile Action

        public static bool IsProfileAction(this ActionString actionString)
        {
            if (ActionStringExtensions.IsValid(actionString))
            {
                if (IsGenericPlugin(actionString) && StringExtensions.EqualsNoCase(actionString.ActionName, CommonStrings.ProfileActionName))
                {
                    return actionString.HasParameter;
                }
            }

            return false;
        }

        #endregion

        #region Adjustment as Command

        public static bool IsAdjustmentAsCommand(this ActionString actionString)
        {
            if (ActionStringExtensions.IsValid(actionString))
            {
                if (IsGenericPlugin(actionString) && StringExtensions.EqualsNoCase(actionString.ActionName, CommonStrings.AdjustmentAsCommandActionName))
                {
                    return actionString.HasParameter;
                }
            }

            return false;
        }

        /// <summary>
        /// The parameter is parsed as a separate ActionString, and that inner action's plugin is
        /// compared, not the wrapper's plugin, which is always the generic one.
        /// </summary>
        public static bool IsAdjustmentAsCommand(this ActionString actionString, String pluginName)
        {
            if (IsAdjustmentAsCommand(actionString))
            {
                return ActionStringExtensions.IsPluginName(new ActionString(actionString.ActionParameter), pluginName);
            }

            return false;
        }

        public static bool IsAdjustmentAsCommandFolder(this ActionString actionString)
        {
            if (ActionStringExtensions.IsValid(actionString))
            {
                if (IsGenericPlugin(actionString) && StringExtensions.EqualsNoCase(actionString.ActionName, CommonStrings.AdjustmentAsCommandFolderName))
                {
                    return actionString.HasParameter;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the unwrapped inner action, or the same instance unchanged when it is not an
        /// adjustment-as-command.
        /// </summary>
        public static ActionString ExtractAdjustmentAsCommand(this ActionString actionString)
        {
            return IsAdjustmentAsCommand(actionString) ? new ActionString(actionString.ActionParameter) : actionString;
        }

        /// <summary>
        /// actionName is overwritten with the inner action's text only when unwrapping happens.
        /// Otherwise it keeps whatever the caller passed in.
        /// </summary>
        public static ActionString ExtractAdjustmentAsCommand(this ActionString actionString, ref String actionName)
        {
            if (IsAdjustmentAsCommand(actionString))
            {
                var extractedActionString = new ActionString(actionString.ActionParameter);

                actionName = extractedActionString.ToString();

                return extractedActionString;
            }

            return actionString;
        }

        /// <summary>
        /// Parses actionName and, on success, replaces it in place with the wrapped action's text.
        /// On failure actionName is left as it was.
        /// </summary>
        public static bool TryExtractAdjustmentAsCommand(ref String actionName)
        {
            var actionString = new ActionString(actionName);

            if (IsAdjustmentAsCommand(actionString))
            {
                actionName = ExtractAdjustmentAsCommand(actionString).ToString();

                return true;
            }

            return false;
        }

        public static bool TryGetAdjustmentAsCommandActionName(String actionName, out String adjustmentName) => TryGetAdjustmentAsCommandActionName(new ActionString(actionName), out adjustmentName);

        /// <summary>
        /// adjustmentName receives the raw parameter text, unparsed. This differs from
        /// ExtractAdjustmentAsCommand, which builds a new ActionString from it.
        /// </summary>
        public static bool TryGetAdjustmentAsCommandActionName(this ActionString actionString, out String adjustmentName)
        {
            if (IsAdjustmentAsCommand(actionString))
            {
                adjustmentName = actionString.ActionParameter;

                return true;
            }

            adjustmentName = null;

            return false;
        }

        #endregion
    }
}
