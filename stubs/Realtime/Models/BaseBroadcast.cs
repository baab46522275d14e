// Stand-in for the Supabase Realtime client, written for this project: one received broadcast.
namespace Supabase.Realtime.Models;

public class BaseBroadcast
{
    /// <summary>Event name the sender gave the broadcast.</summary>
    public string? Event { get; set; }

    /// <summary>The sender's payload: strings, numbers, booleans; objects stay JSON (ToString gives the text).</summary>
    public Dictionary<string, object?>? Payload { get; set; }
}
