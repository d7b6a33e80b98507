namespace Zalbevan
{
    using System;

    /// <summary>Names shared by the service, its plugins and the programs beside it.</summary>
    public static class CommonStrings
    {
        public const String GenericPluginName = "General";

        public const String MacroCommandName = "Macro";

        public const String AdjustmentAsCommandName = "AdjustmentAsCommand";

        /// <summary>The bundle identifier of the back-end program.</summary>
        public const String ZalbevanBundleIdentifier = "com.zalbevan.service";
    }
}
