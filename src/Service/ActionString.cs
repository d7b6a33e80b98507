/*
 * An action string names one action of one plugin, with an optional parameter:
 * "PluginName___ActionName___Parameter". Parsing splits at the first two separators only, so a
 * parameter may itself hold a whole action string.
 */
namespace Zalbevan.Service
{
    using System;

    /// <summary>The wrappers that turn an adjustment into a command; each renders as its display name.</summary>
    public enum ActionModifier
    {
        [DisplayName(CommonStrings.AdjustmentAsCommandName)]
        AdjustmentAsCommand,

        [DisplayName("AdjustmentAsCommandFolder")]
        FolderAdjustmentAsCommand,
    }

    /// <summary>The sections of a plugin's localizable strings.</summary>
    public enum SectionName
    {
        General,
        Modes,
        ModeNames,
        Groups,
        Resources,
    }

    public class ActionString
    {
        public const String Separator = "___";

        /// <summary>The sections of a plugin's localizable strings (SectionName) as the middle part of their action strings.</summary>
        public const String PluginStringsEntity = nameof(SectionName.General);

        public const String ModeEntity = nameof(SectionName.Modes);

        public const String ModeDescriptionKey = nameof(SectionName.ModeNames);

        public const String ActionGroupEntity = nameof(SectionName.Groups);

        public const String ResourceEntity = nameof(SectionName.Resources);

        public ActionString(String actionString)
        {
            var parts = (actionString ?? String.Empty).Split(Separator, 3);
            this.PluginName = parts[0];
            this.ActionName = parts.Length > 1 ? parts[1] : String.Empty;
            this.ActionParameter = parts.Length > 2 ? parts[2] : String.Empty;
        }

        public String PluginName { get; }

        public String ActionName { get; }

        public String ActionParameter { get; }

        public Boolean HasParameter => !String.IsNullOrEmpty(this.ActionParameter);

        public Boolean IsValid() => !String.IsNullOrEmpty(this.PluginName) && !String.IsNullOrEmpty(this.ActionName);

        public Boolean IsPluginName(String pluginName) => this.PluginName.EqualsNoCase(pluginName);

        public override String ToString() => ToString(this.PluginName, this.ActionName, this.ActionParameter);

        public static String ToString(String pluginName, String actionName, String actionParameter) =>
            String.IsNullOrEmpty(actionParameter) ? pluginName + Separator + actionName : pluginName + Separator + actionName + Separator + actionParameter;

        public static String ToString(String pluginName, ActionModifier modifier, String actionParameter) =>
            ToString(pluginName, modifier.GetDisplayName(modifier.ToString()), actionParameter);

        public static String ToString(String pluginName, SectionName section, String actionParameter) =>
            ToString(pluginName, section.ToString(), actionParameter);
    }
}
