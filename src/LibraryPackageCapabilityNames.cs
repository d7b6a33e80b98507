/*
 * Bit flags naming the platforms a package is limited to; both bits can be set together.
 */
namespace Zalbevan
{
    using System;

    [Flags]
    public enum LibraryPackageCapabilityNames
    {
        None = 0,           // To make labeling packages easier when debugging.
        WindowsOnly = 1,    // Only exposed in windows
        MacOnly = 2         // Only exposed in mac
    }
}
