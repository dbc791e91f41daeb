using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Torlania.Sim;

// X-Plane's Web API: an HTTP listener on 8086 alongside its websocket.  Command ids are looked
// up over HTTP, then set active or inactive over the websocket.
// https://developer.x-plane.com/web-api-examples/ (SetCommandIsActive)
public sealed class XPlaneWebApi : IDisposable
{
    private readonly Uri rest, socketUri;
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private readonly Dictionary<string, long> ids = new();
    /// <summary>
    /// One request at a time: the socket, the id cache and requestId are only touched while this is
    /// held.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private ClientWebSocket? socket;
    private int requestId;

    public XPlaneWebApi(string host, int port = 8086)
    {
        rest = new Uri($"http://{host}:{port}/api/v2/");
        socketUri = new Uri($"ws://{host}:{port}/api/v2");
    }

    // False when the API is not there, so the caller can fall back to a CMND packet rather than nothing.
    public async Task<bool> SetActive(string command, bool active)
    {
        await gate.WaitAsync();
        try
        {
            // Lookup failures, including the 3-second HTTP timeout, throw and end in the catch
            // below as false.
            long? id = await IdOf(command);
            if (id is null) return false;
            if (socket is not { State: WebSocketState.Open })
            {
                socket?.Dispose();
                socket = new ClientWebSocket();
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(3));
                await socket.ConnectAsync(socketUri, cts.Token);
            }
            string message = SetActiveMessage(++requestId, id.Value, active);
            // The reply is never read, so true means the message was sent, not that X-Plane acted
            // on it.
            await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None);
            return true;
        }
        catch { socket?.Dispose(); socket = null; return false; }
        finally { gate.Release(); }
    }

    public static string SetActiveMessage(int requestId, long commandId, bool active) =>
        JsonSerializer.Serialize(new
        {
            req_id = requestId,
            type = "command_set_is_active",
            @params = new { commands = new[] { new { id = commandId, is_active = active } } }
        });

    private async Task<long?> IdOf(string command)
    {
        // Only ids that were found are cached; an unknown command is looked up again on every
        // call.
        if (ids.TryGetValue(command, out long known)) return known;
        // Escaped so that slashes and other characters in command paths stay inside the query
        // value.
        string json = await http.GetStringAsync(new Uri(rest, "commands?filter[name]=" + Uri.EscapeDataString(command)));
        long? id = IdIn(json, command);
        if (id is not null) ids[command] = id.Value;
        return id;
    }

    // filter[name] already narrows it; matching again is what makes an empty "data" come out as
    // null rather than as whatever used to be first.
    public static long? IdIn(string json, string command)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array) return null;
        foreach (var c in data.EnumerateArray())
            if (c.TryGetProperty("name", out var name) && name.GetString() == command &&
                c.TryGetProperty("id", out var id)) return id.GetInt64();
        return null;
    }

    public void Dispose() { socket?.Dispose(); http.Dispose(); }
}
