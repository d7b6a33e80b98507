namespace Zalbevan
{
    using System;

    public static class KeyboardPackage
    {
        public const String FileExtension = ".lpk";
    }
}
