namespace Zalbevan
{
    using System;

    public static class DialHelpers
    {
        public const String DirectoryName = "Dials";
    }
}
