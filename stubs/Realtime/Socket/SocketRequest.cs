// Stand-in for the Supabase Realtime client, written for this project: Phoenix frames.
namespace Supabase.Realtime.Socket;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>Outgoing frame; serialised as {topic, event, payload, ref, join_ref}.</summary>
public class SocketRequest
{
    [JsonProperty("topic")] public string? Topic { get; set; }
    [JsonProperty("event")] public string? Event { get; set; }
    [JsonProperty("payload")] public object? Payload { get; set; }
    [JsonProperty("ref")] public string? Ref { get; set; }
    [JsonProperty("join_ref")] public string? JoinRef { get; set; }
}

/// <summary>Incoming frame.</summary>
public class SocketResponse
{
    public string? Topic { get; set; }
    public string? Event { get; set; }
    public JObject? Payload { get; set; }
    public string? Ref { get; set; }
    public string? JoinRef { get; set; }

    /// <summary>"ok" or "error" on a phx_reply.</summary>
    public string? Status => (string?)Payload?["status"];

    internal static SocketResponse Parse(string text)
    {
        // Dates stay text: the tunnel parses "from"/"to" itself.
        var j = JsonConvert.DeserializeObject<JObject>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })!;
        return new SocketResponse
        {
            Topic = (string?)j["topic"],
            Event = (string?)j["event"],
            Payload = j["payload"] as JObject,
            Ref = (string?)j["ref"],
            JoinRef = (string?)j["join_ref"],
        };
    }
}
