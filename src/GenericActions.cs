namespace Zalbevan
{
    using System;
    using System.Collections.Generic;

    /// <summary>Actions the host knows by name, whatever plugin offers them.</summary>
    public static class GenericActions
    {
        private static readonly HashSet<String> ChangePageActionNames = new HashSet<String>(StringComparer.OrdinalIgnoreCase)
        {
            "ChangePage", "NextPage", "PreviousPage", "ChangeCurrentPage",
        };

        /// <summary>True for the actions that move the device to another page of buttons.</summary>
        public static Boolean IsChangePageAction(String actionName) => actionName != null && ChangePageActionNames.Contains(actionName);
    }
}
