namespace Zalbevan
{
    /// <summary>A plugin's keyboard shortcut settings as its package metadata holds them (no keys are read yet).</summary>
    public class KeyboardShortcutSettings
    {
    }
}
