namespace Zalbevan
{
    /// <summary>A plugin's own log file; plugins that keep none leave Plugin.Log null.</summary>
    public class PluginLogFile
    {
    }
}
