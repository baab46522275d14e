// Stand-in for the Supabase Realtime client, written for this project: broadcasts of one channel.
namespace Supabase.Realtime;

using Newtonsoft.Json.Linq;
using Supabase.Realtime.Interfaces;
using Supabase.Realtime.Models;

public class RealtimeBroadcast<T> where T : BaseBroadcast, new()
{
    private readonly RealtimeChannel _channel;
    private readonly List<BroadcastEventHandler> _handlers = new();
    // Each broadcast is handled on the receive loop, as in the library: a long handler holds up
    // heartbeats and the broadcasts after it; Current() during a handler gives that broadcast.
    private readonly ThreadLocal<T?> _handling = new();
    private volatile T? _last;

    internal RealtimeBroadcast(RealtimeChannel channel) { _channel = channel; }

    public void AddBroadcastEventHandler(BroadcastEventHandler handler)
    {
        lock (_handlers) _handlers.Add(handler);
    }

    /// <summary>The broadcast being handled on this thread, else the last one received.</summary>
    public T? Current() => _handling.Value ?? _last;

    public Task<bool> Send(string eventName, object payload, int timeoutMs = 10000)
        => _channel.SendBroadcast(eventName, payload, timeoutMs);

    internal void Receive(JObject frame)
    {
        var item = new T { Event = (string?)frame["event"], Payload = (frame["payload"] as JObject)?.ToObject<Dictionary<string, object?>>() };
        _last = item;
        Raise(item);
    }

    private void Raise(T item)
    {
        BroadcastEventHandler[] handlers;
        lock (_handlers) handlers = _handlers.ToArray();
        _handling.Value = item;
        try
        {
            foreach (var h in handlers) h(this, item);
        }
        catch (Exception e) { Console.WriteLine("[realtime] обработчик broadcast: " + e.Message); }
        finally { _handling.Value = null; }
    }
}
