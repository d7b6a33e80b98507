/*
 * Kinds of library package with the label shown for each; Plugin4, Plugin5 and Plugin share the
 * label Plugin, and Unsupported is the only negative value.
 */
namespace Zalbevan
{
    public enum LibraryPackageType
    {
        None = 0,

        [DisplayName("Icon library")]
        IconLibrary = 1,

        [DisplayName("Sound library")]
        SoundLibrary = 2,

        [DisplayName("Plugin")]
        Plugin4 = 0x04,

        [DisplayName("Plugin")]
        Plugin5 = 0x05,

        [DisplayName("Profile")]
        Profile5 = 0x0F,

        [DisplayName("Plugin")]
        Plugin = 0x10,

        [DisplayName("Dial")]
        Dial = 0x20,

        [DisplayName("Keyboard")]
        Keyboard = 0x21,

        [DisplayName("Analog dial")]
        AnalogDial = 0x22,

        Unsupported = -1,
    }
}
