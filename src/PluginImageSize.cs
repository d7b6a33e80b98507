namespace Zalbevan
{
    /// <summary>The sizes of plugin images; each value is the width in pixels.</summary>
    public enum PluginImageSize
    {
        Width60 = 60,
        Width90 = 90,
        Width115 = 115,
    }
}
