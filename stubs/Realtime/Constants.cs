// Stand-in for the Supabase Realtime client, written for this project: the socket states
// TunnelClient tells apart.
namespace Supabase.Realtime;

public static class Constants
{
    public enum SocketState
    {
        Open,
        /// <summary>Socket dropped without Disconnect; the caller's watchdog reconnects.</summary>
        Reconnect,
        Close,
    }
}
