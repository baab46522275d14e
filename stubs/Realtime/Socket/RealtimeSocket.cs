// Stand-in for the Supabase Realtime client, written for this project: one WebSocket speaking the
// Phoenix channel protocol — frames out through ClientOptions.Encode, replies matched by ref,
// heartbeat every 25 s.
namespace Supabase.Realtime.Socket;

using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using Newtonsoft.Json;
using Supabase.Realtime.Interfaces;

public class RealtimeSocket
{
    /// <summary>
    /// A fixed interval: the client's ClientOptions.HeartbeatInterval is ignored here.
    /// </summary>
    private const int HeartbeatMs = 25000;

    private readonly Uri _uri;
    private readonly ClientOptions _options;
    private readonly JsonSerializerSettings _settings;
    private readonly ClientWebSocket _ws = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1); // ClientWebSocket: одна отправка за раз
    private readonly ConcurrentDictionary<string, TaskCompletionSource<SocketResponse>> _replies = new();
    private readonly List<HeartbeatHandler> _heartbeatHandlers = new();
    private Timer? _heartbeat;
    private int _ref;
    private volatile bool _open;
    private volatile bool _closing;

    /// <summary>Every incoming frame that is not a reply someone waits for.</summary>
    internal event Action<SocketResponse>? Message;

    /// <summary>The socket ended without Close().</summary>
    internal event Action? Dropped;

    internal RealtimeSocket(Uri uri, ClientOptions options, JsonSerializerSettings settings)
    {
        _uri = uri; _options = options; _settings = settings;
    }

    public bool IsConnected => _open && _ws.State == WebSocketState.Open;

    public void AddHeartbeatHandler(HeartbeatHandler handler)
    {
        lock (_heartbeatHandlers) _heartbeatHandlers.Add(handler);
    }

    internal async Task ConnectAsync()
    {
        await _ws.ConnectAsync(_uri, CancellationToken.None).ConfigureAwait(false);
        _open = true;
        _ = Task.Run(ReceiveLoopAsync);
        _heartbeat = new Timer(_ => _ = BeatAsync(), null, HeartbeatMs, HeartbeatMs);
    }

    internal string NextRef() => Interlocked.Increment(ref _ref).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Sends a frame. With timeoutMs > 0 waits for the phx_reply carrying its ref: the reply, or null
    /// when none came in time. Throws when the socket is closed.
    /// </summary>
    internal async Task<SocketResponse?> Push(SocketRequest req, int timeoutMs = 0)
    {
        if (!IsConnected) throw new WebSocketException("сокет Realtime не подключён");
        string r = req.Ref ??= NextRef();
        var reply = timeoutMs > 0 ? new TaskCompletionSource<SocketResponse>(TaskCreationOptions.RunContinuationsAsynchronously) : null;
        if (reply != null) _replies[r] = reply;
        try
        {
            Task sent = Task.CompletedTask;
            if (_options.Encode != null) _options.Encode(req, text => sent = SendTextAsync(text));
            else sent = SendTextAsync(JsonConvert.SerializeObject(req, _settings));
            await sent.ConfigureAwait(false);
            if (reply == null) return null;
            return await Task.WhenAny(reply.Task, Task.Delay(timeoutMs)).ConfigureAwait(false) == reply.Task
                ? await reply.Task.ConfigureAwait(false) : null;
        }
        finally { if (reply != null) _replies.TryRemove(r, out _); }
    }

    internal void Close(WebSocketCloseStatus status, string reason)
    {
        _closing = true;
        _open = false;
        _heartbeat?.Dispose();
        try
        {
            if (_ws.State != WebSocketState.Open) { _ws.Abort(); return; }
            _ = _ws.CloseOutputAsync(status, reason, CancellationToken.None);
            // Сервер не ответил закрытием за 2 с — обрываем.
            _ = Task.Delay(2000).ContinueWith(_ => _ws.Abort());
        }
        catch { }
    }

    private async Task SendTextAsync(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        await _sendGate.WaitAsync().ConfigureAwait(false);
        try { await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
        finally { _sendGate.Release(); }
    }

    private async Task BeatAsync()
    {
        try
        {
            var reply = await Push(new SocketRequest { Topic = "phoenix", Event = "heartbeat", Payload = new { } }, HeartbeatMs).ConfigureAwait(false);
            if (reply == null) return;
            HeartbeatHandler[] handlers;
            lock (_heartbeatHandlers) handlers = _heartbeatHandlers.ToArray();
            foreach (var h in handlers) h(this, reply);
        }
        catch { } // сокет закрыт — следующий удар не дойдёт тоже, это видит владелец
    }

    private async Task ReceiveLoopAsync()
    {
        var buf = new byte[16384];
        var text = new MemoryStream();
        try
        {
            while (_ws.State == WebSocketState.Open)
            {
                var got = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).ConfigureAwait(false);
                if (got.MessageType == WebSocketMessageType.Close) break;
                text.Write(buf, 0, got.Count);
                if (!got.EndOfMessage) continue;
                SocketResponse msg;
                try { msg = SocketResponse.Parse(Encoding.UTF8.GetString(text.GetBuffer(), 0, (int)text.Length)); }
                catch { continue; } // не JSON — пропускаем
                finally { text.SetLength(0); }
                if (msg.Event == "phx_reply" && msg.Ref != null && _replies.TryRemove(msg.Ref, out var waiter))
                    waiter.TrySetResult(msg);
                else
                    Message?.Invoke(msg);
            }
        }
        catch { } // обрыв соединения
        _open = false;
        _heartbeat?.Dispose();
        foreach (var w in _replies.Values) w.TrySetException(new WebSocketException("сокет Realtime закрыт"));
        // This stub never reconnects and leaves that to the Dropped handler. The Supabase client
        // reconnects on its own after ReconnectAfterInterval.
        if (!_closing) Dropped?.Invoke();
    }
}
