namespace Zalbevan
{
    using System;

    public static class Constants
    {
        /// <summary>The default action icon (ActionIcon JSON) in a plugin's metadata folder.</summary>
        public const String DefaultActionIconFileName = "DefaultActionIcon.ict";
    }
}
