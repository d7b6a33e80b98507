namespace Zalbevan.Service;

/// <summary>
/// Lifecycle phases with fixed values: Initializing 0, Running 1, ShuttingDown 2.
/// </summary>
public enum LpsLifecycle
{
    Initializing = 0,
    Running = 1,
    ShuttingDown = 2
}
