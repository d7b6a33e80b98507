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
    }
}
