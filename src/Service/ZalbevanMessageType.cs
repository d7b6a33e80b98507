/*
 * Message kinds numbered 0 to 3, matching DuplexWebSocketMessageType member for member.
 */
namespace Zalbevan.Service;

public enum ZalbevanMessageType
{
    None, Request, Event, Response,
}
