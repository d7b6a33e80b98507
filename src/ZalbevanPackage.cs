namespace Zalbevan
{
    using System;

    public static class ZalbevanPackage
    {
        public const String FileExtension = ".lplug4";
    }
}
