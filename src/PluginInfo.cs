namespace Zalbevan
{
    using System;

    /// <summary>Facts about plugins that depend on who made them.</summary>
    public static class PluginInfo
    {
        public const String TeamZalbevanAuthor = "Zalbevan";

        /// <summary>True for plugins by the Zalbevan team itself; some capabilities are kept for them.</summary>
        public static Boolean TeamZalbevanOnly(String author) => author?.Trim().EqualsNoCase(TeamZalbevanAuthor) == true;
    }
}
