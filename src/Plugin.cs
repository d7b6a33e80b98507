namespace Zalbevan
{
    using System;

    /// <summary>The base class of every plugin.</summary>
    public abstract class Plugin
    {
        public String Name { get; internal set; }
    }
}
