namespace Zalbevan
{
    using System;

    public static class DialPackage
    {
        public const String FileExtension = ".lpi";
    }
}
