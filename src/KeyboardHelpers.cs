namespace Zalbevan
{
    using System;

    public static class KeyboardHelpers
    {
        public const String KeyboardDirectoryName = "Keyboards";
    }
}
