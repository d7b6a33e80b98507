namespace Zalbevan
{
    using System;

    public static class AnalogDialPackage
    {
        public const String FileExtension = ".lpad";
    }
}
