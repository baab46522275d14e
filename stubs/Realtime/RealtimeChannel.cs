// Stand-in for the Supabase Realtime client, written for this project: one Phoenix channel
// (phx_join / phx_leave, broadcast in and out).
namespace Supabase.Realtime;

using System.Net.WebSockets;
using Newtonsoft.Json.Linq;
using Supabase.Realtime.Models;
using Supabase.Realtime.Socket;

public class RealtimeChannel
{
    private readonly Client _client;
    private Action<JObject>? _onBroadcast;
    private bool _self, _ack;
    private string? _joinRef;

    internal RealtimeChannel(Client client, string topic)
    {
        _client = client;
        Topic = topic;
    }

    public string Topic { get; }

    public bool IsJoined { get; internal set; }

    /// <summary>Broadcasts of this channel; the flags go into the join config.</summary>
    public RealtimeBroadcast<T> Register<T>(bool broadcastSelf = false, bool broadcastAck = false) where T : BaseBroadcast, new()
    {
        _self = broadcastSelf;
        _ack = broadcastAck;
        var broadcast = new RealtimeBroadcast<T>(this);
        _onBroadcast = broadcast.Receive;
        return broadcast;
    }

    /// <summary>phx_join: completes on the "ok" reply, throws on "error" or when no reply comes in timeoutMs.</summary>
    public async Task<RealtimeChannel> Subscribe(int timeoutMs = 10000)
    {
        var socket = _client.Socket ?? throw new WebSocketException("сокет Realtime не подключён");
        _joinRef = socket.NextRef();
        var payload = new Dictionary<string, object>
        {
            ["config"] = new { broadcast = new { self = _self, ack = _ack }, presence = new { key = "" } },
        };
        if (_client.AccessToken != null) payload["access_token"] = _client.AccessToken;
        var reply = await socket.Push(new SocketRequest { Topic = Topic, Event = "phx_join", Payload = payload, Ref = _joinRef, JoinRef = _joinRef }, timeoutMs).ConfigureAwait(false)
            ?? throw new TimeoutException($"{Topic}: нет ответа на phx_join за {timeoutMs} мс");
        if (reply.Status != "ok")
            throw new InvalidOperationException($"{Topic}: подписка отклонена — {reply.Payload?["response"]?.ToString(Newtonsoft.Json.Formatting.None)}");
        IsJoined = true;
        return this;
    }

    /// <summary>phx_leave, without waiting for the reply.</summary>
    public RealtimeChannel Unsubscribe()
    {
        IsJoined = false;
        if (_client.Socket?.IsConnected == true) _ = PushQuietly("phx_leave", new { });
        return this;
    }

    /// <summary>Broadcast event; with ack on, true once the server's reply to this push says "ok".</summary>
    internal async Task<bool> SendBroadcast(string eventName, object payload, int timeoutMs)
    {
        var socket = _client.Socket ?? throw new WebSocketException("сокет Realtime не подключён");
        var req = new SocketRequest { Topic = Topic, Event = "broadcast", Payload = new { type = "broadcast", @event = eventName, payload }, JoinRef = _joinRef };
        if (!_ack) { await socket.Push(req).ConfigureAwait(false); return true; }
        var reply = await socket.Push(req, timeoutMs).ConfigureAwait(false);
        return reply?.Status == "ok";
    }

    internal async Task PushQuietly(string eventName, object payload)
    {
        try { await _client.Socket!.Push(new SocketRequest { Topic = Topic, Event = eventName, Payload = payload, JoinRef = _joinRef }).ConfigureAwait(false); }
        catch { } // сокет уже закрыт — уходить некуда
    }

    internal void Handle(SocketResponse msg)
    {
        switch (msg.Event)
        {
            case "broadcast" when msg.Payload != null:
                _onBroadcast?.Invoke(msg.Payload);
                break;
            case "phx_close" or "phx_error" when msg.JoinRef == null || msg.JoinRef == _joinRef:
                IsJoined = false;
                break;
        }
    }
}
