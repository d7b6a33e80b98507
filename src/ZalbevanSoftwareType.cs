namespace Zalbevan
{
    /// <summary>The kind of installation that ZalbevanServiceType stores.</summary>
    public enum ZalbevanSoftwareType
    {
        None,
        Desktop,
        Site,
    }
}
