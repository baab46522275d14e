// Stand-in for the Supabase Realtime client, written for this project: client settings.
namespace Supabase.Realtime;

public class ClientOptions
{
    /// <summary>Query of the socket address: apikey and token.</summary>
    public SocketOptionsParameters Parameters { get; } = new();

    /// <summary>Called for every outgoing frame with the frame object and the function that sends its text.</summary>
    public Action<object, Action<string>>? Encode { get; set; }
}

public class SocketOptionsParameters
{
    public string? Token { get; set; }
    public string? ApiKey { get; set; }
}
