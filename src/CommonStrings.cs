namespace Zalbevan
{
    using System;

    /// <summary>Names shared by the service, its plugins and the programs beside it.</summary>
    public static class CommonStrings
    {
        public const String GenericPluginName = "General";

        public const String MacroCommandName = "Macro";

        public const String AdjustmentAsCommandName = "AdjustmentAsCommand";

        /// <summary>The assembly plugins build against: this program's own, so plugins share its types.</summary>
        public const String PluginApiAssemblyName = "Zalbevan.Service";

        public const String ZalbevanServiceAssemblyName = "Zalbevan.Service";

        public const String BelraNixAssemblyName = "BelraNix";

        /// <summary>The bundle identifier of the back-end program.</summary>
        public const String ZalbevanBundleIdentifier = "com.zalbevan.service";

        /// <summary>The name of the service's process.</summary>
        public const String ZalbevanProcessName = ZalbevanServiceAssemblyName;
    }
}
