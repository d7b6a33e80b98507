namespace Zalbevan
{
    using System;

    public static class AnalogDialHelpers
    {
        public const String DirectoryName = "AnalogDials";
    }
}
