namespace Zalbevan.Service;

/// <summary>
/// Same order as ZalbevanMessageType, so the integer values match one-to-one.
/// </summary>
public enum DuplexWebSocketMessageType
{
    None, Request, Event, Response,
}
