namespace Zalbevan
{
    /// <summary>The native services the host offers plugins at load time; no member is used yet.</summary>
    public interface INativeApi
    {
    }
}
