// Stand-in for the Supabase Realtime client, written for this project (the real package is not
// available here). Only what TunnelClient calls: one socket per client, channels "realtime:<name>"
// over the Phoenix channel protocol, broadcast with server acknowledgement. It does not reconnect
// by itself: a dropped socket reports SocketState.Reconnect and TunnelClient's watchdog rebuilds it.
namespace Supabase.Realtime;

using System.Net.WebSockets;
using Newtonsoft.Json;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.Socket;
using static Supabase.Realtime.Constants;

public class Client
{
    private readonly string _url;
    private readonly List<StateChangedHandler> _stateHandlers = new();
    private readonly Dictionary<string, RealtimeChannel> _channels = new();

    /// <param name="realtimeUrl">…/realtime/v1; http(s):// is taken as ws(s)://, the socket is at …/websocket.</param>
    public Client(string realtimeUrl, ClientOptions? options = null)
    {
        _url = realtimeUrl.TrimEnd('/');
        Options = options ?? new ClientOptions();
    }

    public ClientOptions Options { get; }

    public JsonSerializerSettings SerializerSettings { get; } = new() { DateParseHandling = DateParseHandling.None };

    /// <summary>Set by ConnectAsync before it completes.</summary>
    public RealtimeSocket? Socket { get; private set; }

    /// <summary>Token for the channels (access_token of phx_join).</summary>
    internal string? AccessToken { get; private set; }

    public void AddStateChangedHandler(StateChangedHandler handler)
    {
        lock (_stateHandlers) _stateHandlers.Add(handler);
    }

    public async Task<Client> ConnectAsync()
    {
        string url = _url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? "ws" + _url.Substring(4) : _url;
        var p = Options.Parameters;
        url += "/websocket?apikey=" + Uri.EscapeDataString(p.ApiKey ?? "")
            + (string.IsNullOrEmpty(p.Token) ? "" : "&token=" + Uri.EscapeDataString(p.Token))
            + "&vsn=1.0.0";
        var socket = new RealtimeSocket(new Uri(url), Options, SerializerSettings);
        socket.Message += OnMessage;
        socket.Dropped += () => { ForgetJoins(); Raise(SocketState.Reconnect); };
        Socket = socket;
        await socket.ConnectAsync().ConfigureAwait(false);
        Raise(SocketState.Open);
        return this;
    }

    public void Disconnect(WebSocketCloseStatus code = WebSocketCloseStatus.NormalClosure, string reason = "Programmatic Disconnect")
    {
        var socket = Socket;
        if (socket == null) return;
        socket.Close(code, reason);
        ForgetJoins();
        Raise(SocketState.Close);
    }

    /// <summary>Keeps the token for later joins and passes it to the joined channels.</summary>
    public void SetAuth(string jwt)
    {
        AccessToken = jwt;
        foreach (var ch in Snapshot().Where(c => c.IsJoined))
            _ = ch.PushQuietly("access_token", new { access_token = jwt });
    }

    /// <summary>The channel of topic "realtime:" + name; the same instance until Remove.</summary>
    public RealtimeChannel Channel(string name)
    {
        string topic = "realtime:" + name;
        lock (_channels)
        {
            if (!_channels.TryGetValue(topic, out var ch))
                _channels[topic] = ch = new RealtimeChannel(this, topic);
            return ch;
        }
    }

    /// <summary>Leaves the channel if joined and forgets it.</summary>
    public void Remove(RealtimeChannel channel)
    {
        lock (_channels)
        {
            if (_channels.TryGetValue(channel.Topic, out var ch) && ch == channel)
                _channels.Remove(channel.Topic);
        }
        if (channel.IsJoined) channel.Unsubscribe();
    }

    private RealtimeChannel[] Snapshot()
    {
        lock (_channels) return _channels.Values.ToArray();
    }

    private void ForgetJoins()
    {
        foreach (var ch in Snapshot()) ch.IsJoined = false;
    }

    private void OnMessage(SocketResponse msg)
    {
        RealtimeChannel? ch;
        lock (_channels) _channels.TryGetValue(msg.Topic ?? "", out ch);
        ch?.Handle(msg);
    }

    private void Raise(SocketState state)
    {
        StateChangedHandler[] handlers;
        lock (_stateHandlers) handlers = _stateHandlers.ToArray();
        foreach (var h in handlers) h(this, state);
    }
}
