/*
 * Summarises a plug-in's condition for display. The constructor derives a PluginCondition from
 * whether the plug-in is enabled, then maps it once to a coarser status. The text is built on each
 * read by mapping the same condition to a resource key and running that key through the optional
 * localizer. The safety and update flags are fixed values, so the constructor only ever produces
 * Normal or DisabledCrashed.
 */
namespace Zalbevan.Service
{
    using System;

    public class PluginConditionInfo
    {
        /// <summary>
        /// Optional; when it is null, keys are returned as they are.
        /// </summary>
        private readonly Func<String, String> _localizer;

        public PluginCondition PluginCondition { get; }

        public PluginConditionStatus PluginConditionStatus { get; }

        /// <summary>
        /// Recomputed on every read, so a localizer whose output changes is reflected.
        /// </summary>
        public String PluginConditionText => this.GetPluginConditionText();

        public Boolean IsPluginLoaded { get; }

        public Boolean IsPluginSafe { get; }

        public Boolean IsCriticalUpdateAvailable { get; }

        public Boolean IsSecurityUpdateAvailable { get; }

        public Boolean IsUnsafePluginAllowed { get; }

        public PluginConditionInfo(Plugin plugin, Func<String, String> localizer = null)
        {
            this._localizer = localizer;

            this.IsPluginLoaded = plugin.IsEnabled;
            this.IsPluginSafe = true;
            this.IsCriticalUpdateAvailable = false;
            this.IsSecurityUpdateAvailable = false;
            this.IsUnsafePluginAllowed = false;

            // Example: a plug-in whose IsEnabled is false becomes DisabledCrashed, which gives
            // status IsDisabled and the localized PluginLoadingCrashedWarning key as text.
            this.PluginCondition = this.IsPluginLoaded ? PluginCondition.Normal : PluginCondition.DisabledCrashed;

            this.PluginConditionStatus = this.GetPluginConditionStatus();
        }

        private PluginConditionStatus GetPluginConditionStatus()
        {
            // Groups conditions into three statuses; unknown values fall back to Normal, the same
            // as None.
            switch (this.PluginCondition)
            {
                case PluginCondition.None:
                case PluginCondition.Normal:
                    return PluginConditionStatus.Normal;

                case PluginCondition.CriticalUpdateAvailable:
                case PluginCondition.AcceptedUnsafe:
                case PluginCondition.AcceptedSecurityUpdateAvailable:
                    return PluginConditionStatus.NormalWithWarning;

                case PluginCondition.DisabledUnsafe:
                case PluginCondition.DisabledSecurityUpdateAvailable:
                case PluginCondition.DisabledCrashed:
                    return PluginConditionStatus.IsDisabled;

                default:
                    return PluginConditionStatus.Normal;
            }
        }

        /// <summary>
        /// Falls back to the key itself when there is no localizer or the localizer returns null.
        /// </summary>
        private String Localize(String value) => this._localizer?.Invoke(value) ?? value;

        private String GetPluginConditionText()
        {
            // None, Normal and unknown values give an empty string; every other condition maps to
            // its own key.
            switch (this.PluginCondition)
            {
                case PluginCondition.None:
                case PluginCondition.Normal:
                    return String.Empty;

                case PluginCondition.CriticalUpdateAvailable:
                    return this.Localize("@MethodName@NormalWithWarning@CriticalPluginUpdateIsAvailableMessage");

                case PluginCondition.AcceptedUnsafe:
                    return this.Localize("@MethodName@NormalWithWarning@ManuallyAcceptedUnsafePluginMessage");

                case PluginCondition.AcceptedSecurityUpdateAvailable:
                    return this.Localize("@MethodName@NormalWithWarning@ManuallyAcceptedSecurityPluginUpdateIsAvailableMessage");

                case PluginCondition.DisabledUnsafe:
                    return this.Localize("@MethodName@Disabled@UnsafePluginIsDetectedMessage");

                case PluginCondition.DisabledSecurityUpdateAvailable:
                    return this.Localize("@MethodName@Disabled@SecurityPluginUpdateIsAvailableMessage");

                case PluginCondition.DisabledCrashed:
                    return this.Localize("@MethodName@Disabled@PluginLoadingCrashedWarning");

                default:
                    return String.Empty;
            }
        }
    }
}
