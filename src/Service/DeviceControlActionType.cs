namespace Zalbevan.Service
{
    /// <summary>What is done to a device control; requests name it by member name, in any case.</summary>
    public enum DeviceControlActionType
    {
        None = 0,
        Press,
        Release,
    }
}
