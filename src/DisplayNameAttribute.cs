namespace Zalbevan
{
    using System;

    /// <summary>The readable name of an enum member (System.ComponentModel's attribute cannot stand on fields).</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class)]
    public sealed class DisplayNameAttribute : Attribute
    {
        public DisplayNameAttribute(String displayName) => this.DisplayName = displayName;

        public String DisplayName { get; }
    }
}
