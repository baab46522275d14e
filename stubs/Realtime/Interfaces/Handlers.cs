// Stand-in for the Supabase Realtime client, written for this project: handler signatures.
namespace Supabase.Realtime.Interfaces;

using Supabase.Realtime.Models;
using Supabase.Realtime.Socket;
using static Supabase.Realtime.Constants;

public delegate void StateChangedHandler(Client sender, SocketState state);

/// <summary>Raised on the server's reply to our own heartbeat.</summary>
public delegate void HeartbeatHandler(RealtimeSocket sender, SocketResponse response);

public delegate void BroadcastEventHandler(object sender, BaseBroadcast? broadcast);
