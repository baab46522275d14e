// Stand-in for the cabinet's realtime server (part of stubs/Cabinet): Phoenix channel frames
// {topic,event,payload,ref,join_ref} over a WebSocket — join, heartbeat, broadcast fan-out with ack,
// access_token, leave — and the call that sends a report command to a base's channel and waits
// for the agent's result.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;

/// <summary>
/// Always skips the sender when fanning out a broadcast, whatever `config.broadcast.self` says.
/// Supabase Realtime sends a broadcast back to its sender when `self` is true.
/// </summary>
sealed class Hub
{
    // One open socket: the topics it joined (topic → broadcast.ack) and a gate for sends.
    private sealed class Peer(WebSocket ws, string token)
    {
        public readonly WebSocket Ws = ws;
        public readonly string Token = token;
        public readonly ConcurrentDictionary<string, bool> Topics = new();
        public readonly SemaphoreSlim Gate = new(1, 1);
    }

    private static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly ConcurrentDictionary<Peer, byte> _peers = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonNode?>> _waiting = new(); // requestId → result

    public async Task ServeAsync(WebSocket ws, string token)
    {
        var me = new Peer(ws, token);
        _peers[me] = 0;
        var buf = new byte[64 * 1024];
        var msg = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buf, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var frame = JsonNode.Parse(msg.ToArray()) as JsonObject;
                msg.SetLength(0);
                if (frame != null) await HandleAsync(me, frame);
            }
            if (ws.State == WebSocketState.CloseReceived)
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or JsonException or InvalidOperationException)
        {
            Console.WriteLine("Realtime: сокет закрыт — " + ex.Message);
        }
        finally { _peers.TryRemove(me, out _); }
    }

    private async Task HandleAsync(Peer me, JsonObject f)
    {
        string topic = Str(f["topic"]), ev = Str(f["event"]);
        JsonNode? refN = f["ref"], joinRef = f["join_ref"], payload = f["payload"];
        if (topic == "phoenix")
        {
            if (ev == "heartbeat") await ReplyAsync(me, topic, refN, null, "ok");
            return;
        }
        if (ev == "phx_join")
        {
            // The channel key comes in the join (private channel) or else in the socket's token.
            string key = Str(payload?["access_token"]);
            if (Exp(key.Length > 0 ? key : me.Token) <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                Console.WriteLine($"Realtime: {topic} — вход отклонён (нет ключа или он истёк)");
                await ReplyAsync(me, topic, refN, joinRef, "error", new JsonObject { ["reason"] = "Unauthorized: channel key is missing or expired" });
                return;
            }
            bool wantAck = payload?["config"]?["broadcast"]?["ack"] is JsonValue a && a.TryGetValue(out bool b) && b;
            me.Topics[topic] = wantAck;
            Console.WriteLine($"Realtime: {topic} — подписка");
            await ReplyAsync(me, topic, refN, joinRef, "ok");
            return;
        }
        if (!me.Topics.TryGetValue(topic, out var ack))
        {
            await ReplyAsync(me, topic, refN, joinRef, "error", new JsonObject { ["reason"] = "unmatched topic" });
            return;
        }
        switch (ev)
        {
            case "phx_leave":
                me.Topics.TryRemove(topic, out _);
                await ReplyAsync(me, topic, refN, joinRef, "ok");
                break;
            // The new key in the payload is not read or checked, and the reply is always ok.
            case "access_token":
                await ReplyAsync(me, topic, refN, joinRef, "ok");
                break;
            case "broadcast":
                // An agent's result completes the command call waiting for its requestId.
                if (Str(payload?["event"]) == "result" && _waiting.TryGetValue(Str(payload?["payload"]?["requestId"]), out var w))
                    w.TrySetResult(payload?["payload"]?.DeepClone());
                await FanOutAsync(topic, payload, me);
                if (ack) await ReplyAsync(me, topic, refN, joinRef, "ok");
                break;
        }
    }

    /// <summary>POST /stub/command/{code}: the command goes to the base's topic; the reply is the agent's result payload.</summary>
    public async Task<IResult> CommandAsync(string code, JsonElement body)
    {
        if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("recipe", out _))
            return Results.BadRequest(new { error = "Нужен recipe." });
        string topic = "realtime:dallavik-tunnel-" + code.ToUpperInvariant();
        string requestId = Guid.NewGuid().ToString("N");
        var cmd = new JsonObject { ["requestId"] = requestId };
        foreach (var name in new[] { "recipe", "from", "to", "args", "zip" })
            if (body.TryGetProperty(name, out var v)) cmd[name] = JsonNode.Parse(v.GetRawText());
        var result = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _waiting[requestId] = result;
        try
        {
            int sent = await FanOutAsync(topic, new JsonObject { ["type"] = "broadcast", ["event"] = "command", ["payload"] = cmd }, null);
            if (sent == 0) return Results.NotFound(new { error = $"В канале {topic} нет подключённого агента." });
            Console.WriteLine($"Команда {Str(cmd["recipe"])} [{requestId[..8]}] → {topic}");
            if (await Task.WhenAny(result.Task, Task.Delay(TimeSpan.FromSeconds(60))) != result.Task)
                return Results.Json(new { error = "Агент не ответил за 60 с.", requestId }, statusCode: 504);
            return Results.Text(result.Task.Result?.ToJsonString(Plain) ?? "null", "application/json; charset=utf-8");
        }
        finally { _waiting.TryRemove(requestId, out _); }
    }

    // Sends the broadcast to every socket joined to the topic except the sender; returns how many got it.
    private async Task<int> FanOutAsync(string topic, JsonNode? payload, Peer? from)
    {
        int n = 0;
        foreach (var p in _peers.Keys)
        {
            if (p == from || !p.Topics.ContainsKey(topic)) continue;
            await SendAsync(p, new JsonObject
            {
                ["topic"] = topic, ["event"] = "broadcast", ["payload"] = payload?.DeepClone(), ["ref"] = null, ["join_ref"] = null,
            });
            n++;
        }
        return n;
    }

    private static Task ReplyAsync(Peer p, string topic, JsonNode? refN, JsonNode? joinRef, string status, JsonObject? response = null) =>
        SendAsync(p, new JsonObject
        {
            ["topic"] = topic, ["event"] = "phx_reply",
            ["payload"] = new JsonObject { ["status"] = status, ["response"] = response ?? new JsonObject() },
            ["ref"] = refN?.DeepClone(), ["join_ref"] = joinRef?.DeepClone(),
        });

    private static async Task SendAsync(Peer p, JsonObject frame)
    {
        var bytes = Encoding.UTF8.GetBytes(frame.ToJsonString(Plain));
        await p.Gate.WaitAsync();
        try
        {
            if (p.Ws.State == WebSocketState.Open)
                await p.Ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException) { } // the socket's own loop notices and drops it
        finally { p.Gate.Release(); }
    }

    private static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    // exp of a JWT-shaped token, 0 when unreadable; the signature is not checked, any unexpired key opens a channel.
    private static long Exp(string jwt)
    {
        try
        {
            string[] parts = jwt.Split('.');
            if (parts.Length != 3) return 0;
            string b64 = parts[1].Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(b64));
            return doc.RootElement.TryGetProperty("exp", out var exp) && exp.TryGetInt64(out var v) ? v : 0;
        }
        catch (Exception ex) when (ex is FormatException or JsonException) { return 0; }
    }
}
