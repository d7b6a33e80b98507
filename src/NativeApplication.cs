namespace Zalbevan
{
    using System;

    /// <summary>A running application as the operating system describes it.</summary>
    public class NativeApplication
    {
        public String ProcessName { get; set; }

        public String BundleName { get; set; }

        public String ExecutablePath { get; set; }

        public String DisplayName { get; set; }
    }
}
