/*
 * Derives a per-user server name: the channel name, a hyphen, then the current user name.
 */
namespace Zalbevan.Service
{
    public static class ControlBus
    {
        public const string ChannelName = "controlbus";

        public static string GetServerName()
        {
            return $"{ChannelName}-{System.Environment.UserName}";
        }
    }
}
