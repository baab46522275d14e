namespace Tunnel;

using Supabase.Realtime.Models;

/// <summary>
/// Broadcast message type for the tunnel channel; it adds no members to BaseBroadcast.
/// </summary>
internal sealed class TunnelCommand : BaseBroadcast
{
    public TunnelCommand() { }
}
