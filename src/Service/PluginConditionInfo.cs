/*
 * Builds a snapshot of an extension's condition from a Plugin and maps that condition to a status
 * level and a warning text. The flags and the condition are fixed in the constructor; only the
 * text is computed on each read, passing through the optional localizer. As constructed here, the
 * condition is Normal for an enabled plugin and None otherwise, so the status is Normal and the
 * text is empty.
 */
#nullable enable

namespace Zalbevan.Service
{
    using System;

    public class PluginConditionInfo
    {
        /// <summary>
        /// Optional; when it is absent or returns null, the English text is used as is.
        /// </summary>
        private readonly Func<String,String>? localizer;

        public PluginCondition PluginCondition { get; }

        public PluginConditionStatus PluginConditionStatus { get; }

        /// <summary>
        /// Recomputed on every read, so the localizer runs on each access.
        /// </summary>
        public String PluginConditionText { get { return this.GetPluginConditionText(); } }

        public Boolean IsPluginLoaded { get; }

        public Boolean IsPluginSafe { get; }

        public Boolean IsCriticalUpdateAvailable { get; }

        public Boolean IsSecurityUpdateAvailable { get; }
        
        public Boolean IsUnsafePluginAllowed { get; }
        
        public PluginConditionInfo(Plugin plugin, Func<String, String>? localizer = null)
        {
            this.IsPluginLoaded = plugin.IsEnabled;
            this.IsPluginSafe = true;
            this.IsCriticalUpdateAvailable = false;
            this.IsSecurityUpdateAvailable = false;
            this.IsUnsafePluginAllowed = false;

            // PluginCondition must be set before the status is derived from it on the next lines.
            this.PluginCondition = (this.IsPluginLoaded ? PluginCondition.Normal : PluginCondition.None);
            this.localizer = localizer;
            this.PluginConditionStatus = this.GetPluginConditionStatus();
        }

        /// <summary>
        /// The condition of a plugin that is not loaded, such as one kept out after a crash.
        /// </summary>
        public PluginConditionInfo(PluginCondition pluginCondition, Func<String, String>? localizer = null)
        {
            this.IsPluginSafe = true;
            this.PluginCondition = pluginCondition;
            this.localizer = localizer;
            this.PluginConditionStatus = this.GetPluginConditionStatus();
        }

        private PluginConditionStatus GetPluginConditionStatus()
        {
            // Groups conditions into three levels: available updates and accepted risks are
            // warnings, and disabled states are errors; unknown values fall back to Normal.
            switch (this.PluginCondition)
            {
                case PluginCondition.None: 
                case PluginCondition.Normal: 
                    return PluginConditionStatus.Normal;

                case PluginCondition.CriticalUpdateAvailable: 
                case PluginCondition.AcceptedUnsafe: 
                case PluginCondition.AcceptedSecurityUpdateAvailable:
                    return PluginConditionStatus.Warning;

                case PluginCondition.DisabledUnsafe: 
                case PluginCondition.DisabledSecurityUpdateAvailable: 
                case PluginCondition.DisabledCrashed:
                    return PluginConditionStatus.Error;

                default: 
                    return PluginConditionStatus.Normal;
            }
        }

        private String Localize(String text)
        {
            return this.localizer?.Invoke(text) ?? text;
        }

        private String GetPluginConditionText()
        {
            // The returned text keeps its %{0} placeholder, which this class never formats; None
            // and Normal have no text.
            switch (this.PluginCondition)
            {
                case PluginCondition.None: return "";
                case PluginCondition.Normal: return "";

                case PluginCondition.CriticalUpdateAvailable: return this.Localize("%{0} is outdated and it needs to be updated.");
                case PluginCondition.AcceptedUnsafe: return this.Localize("%{0} is accepted, but the author is unverified.");

                case PluginCondition.AcceptedSecurityUpdateAvailable: return this.Localize("%{0} is accepted, but it needs to be updated.");

                case PluginCondition.DisabledUnsafe: return this.Localize("%{0} is disabled because the plugin author is unverified.");

                case PluginCondition.DisabledSecurityUpdateAvailable: return this.Localize("%{0} is disabled because it is outdated.");

                case PluginCondition.DisabledCrashed: return this.Localize("%{0} is disabled because it was unstable.");

                default: return "";
            }
        }
    }
}
