// Stand-in for X-Plane, the flight simulator, as the Hub's XPlaneSim and XPlaneWebApi reach it:
// - UDP: RREF subscribes a dataref (sender, index, rate; rate 0 unsubscribes) and gets RREF answers
//   (index, value pairs) at about that rate; DREF sets a value; CMND is recorded.
// - HTTP on 127.0.0.1:8086: /api/v2/commands?filter[name]=X gives X an id; a WebSocket on /api/v2
//   records command_set_is_active messages.
// Values start from a text file of path=value lines (a value that is not a number is a text,
// read byte by byte as path[i]); unknown datarefs read 0. Recorded commands go to a log file.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace XPlaneStub;

public sealed class XPlaneStandIn : IDisposable
{
    private readonly object gate = new();
    private readonly UdpClient udp;
    private readonly HttpListener http = new();
    private readonly string logPath;
    private readonly Dictionary<string, float> values = new();
    private readonly Dictionary<string, byte[]> texts = new();
    private readonly Dictionary<(IPEndPoint To, int Index), (string Path, int Hz, DateTime Due)> subs = new();
    private readonly Dictionary<string, long> ids = new();
    private volatile bool running;

    public XPlaneStandIn(int port, string valuesPath, string logPath, int webPort = 8086)
    {
        this.logPath = logPath;
        if (File.Exists(valuesPath))
            foreach (var line in File.ReadAllLines(valuesPath))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0 || line.StartsWith('#')) continue;
                string path = line[..eq].Trim(), v = line[(eq + 1)..].Trim();
                if (float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) values[path] = f;
                else texts[path] = Encoding.UTF8.GetBytes(v);
            }
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        http.Prefixes.Add($"http://127.0.0.1:{webPort}/");
    }

    public int Port => ((IPEndPoint)udp.Client.LocalEndPoint!).Port;

    public void Start()
    {
        running = true;
        http.Start();
        new Thread(Receive) { IsBackground = true }.Start();
        new Thread(Answer) { IsBackground = true }.Start();
        _ = Task.Run(Serve);
    }

    private void Log(string line)
    {
        lock (gate) File.AppendAllText(logPath, line + "\n");
        Console.WriteLine(line);
    }

    // A dataref's value; "name[i]" of a text is its byte i (0 past the end).
    private float Value(string path)
    {
        if (values.TryGetValue(path, out var v)) return v;
        int open = path.LastIndexOf('[');
        if (open > 0 && path.EndsWith(']') && texts.TryGetValue(path[..open], out var t)
            && int.TryParse(path[(open + 1)..^1], out int i))
            return i < t.Length ? t[i] : 0;
        return 0;
    }

    private static string Text(byte[] p, int at)
    {
        int end = Array.IndexOf(p, (byte)0, at);
        return Encoding.ASCII.GetString(p, at, (end < 0 ? p.Length : end) - at);
    }

    private void Receive()
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (running)
        {
            byte[] p;
            try { p = udp.Receive(ref from); }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { break; }
            if (p.Length < 5) continue;
            // A CMND packet is only written to the log and the console here, whereas X-Plane
            // itself would run the command.
            string kind = Encoding.ASCII.GetString(p, 0, 4);
            if (kind == "RREF" && p.Length >= 13)
            {
                int hz = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(5)), index = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(9));
                lock (gate)
                    if (hz <= 0) subs.Remove((from, index));
                    else subs[(from, index)] = (Text(p, 13), hz, DateTime.UtcNow);
            }
            else if (kind == "DREF" && p.Length >= 9)
            {
                float v = BinaryPrimitives.ReadSingleLittleEndian(p.AsSpan(5));
                string path = Text(p, 9);
                lock (gate) values[path] = v;
                Log("DREF " + path + " " + v.ToString(CultureInfo.InvariantCulture));
            }
            else if (kind == "CMND") Log("CMND " + Text(p, 5));
        }
    }

    // Every 10 ms, each sender gets the subscribed values that are due, as (index, value) pairs.
    private void Answer()
    {
        while (running)
        {
            var due = new Dictionary<IPEndPoint, List<(int, float)>>();
            var now = DateTime.UtcNow;
            lock (gate)
                foreach (var (key, s) in subs.ToList())
                    if (s.Due <= now)
                    {
                        subs[key] = s with { Due = now.AddSeconds(1.0 / s.Hz) };
                        (due.TryGetValue(key.To, out var l) ? l : due[key.To] = new()).Add((key.Index, Value(s.Path)));
                    }
            foreach (var (to, pairs) in due)
                foreach (var chunk in pairs.Chunk(100))
                {
                    var p = new byte[5 + 8 * chunk.Length];
                    Encoding.ASCII.GetBytes("RREF").CopyTo(p, 0);
                    for (int i = 0; i < chunk.Length; i++)
                    {
                        BinaryPrimitives.WriteInt32LittleEndian(p.AsSpan(5 + 8 * i), chunk[i].Item1);
                        BinaryPrimitives.WriteSingleLittleEndian(p.AsSpan(9 + 8 * i), chunk[i].Item2);
                    }
                    try { udp.Send(p, p.Length, to); } catch (Exception) when (!running) { return; } catch (SocketException) { }
                }
            Thread.Sleep(10);
        }
    }

    private async Task Serve()
    {
        while (running)
        {
            HttpListenerContext c;
            try { c = await http.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Handle(c));
        }
    }

    private async Task Handle(HttpListenerContext c)
    {
        var path = c.Request.Url!.AbsolutePath.TrimEnd('/');
        if (c.Request.IsWebSocketRequest && path == "/api/v2")
        {
            var ws = (await c.AcceptWebSocketAsync(null)).WebSocket;
            var buf = new byte[65536];
            try
            {
                while (ws.State == WebSocketState.Open)
                {
                    int n = 0;
                    WebSocketReceiveResult r;
                    do { r = await ws.ReceiveAsync(new ArraySegment<byte>(buf, n, buf.Length - n), default); n += r.Count; }
                    while (!r.EndOfMessage && n < buf.Length);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    using var doc = JsonDocument.Parse(buf.AsMemory(0, n));
                    if (doc.RootElement.GetProperty("type").GetString() != "command_set_is_active") continue;
                    foreach (var cmd in doc.RootElement.GetProperty("params").GetProperty("commands").EnumerateArray())
                    {
                        long id = cmd.GetProperty("id").GetInt64();
                        string command;
                        lock (gate) command = ids.FirstOrDefault(kv => kv.Value == id).Key ?? "#" + id;
                        // A command_set_is_active message is only logged here, whereas X-Plane
                        // would start or end the command.
                        Log("ACTIVE " + command + " " + (cmd.GetProperty("is_active").GetBoolean() ? "true" : "false"));
                    }
                }
            }
            catch (Exception) { }
            ws.Dispose();
            return;
        }
        string body = "";
        if (path == "/api/v2/commands" && c.Request.QueryString["filter[name]"] is { Length: > 0 } name)
        {
            long id;
            lock (gate) if (!ids.TryGetValue(name, out id)) ids[name] = id = ids.Count + 1;
            body = JsonSerializer.Serialize(new { data = new[] { new { id, name } } });
        }
        else c.Response.StatusCode = 404;
        var bytes = Encoding.UTF8.GetBytes(body);
        c.Response.ContentType = "application/json";
        await c.Response.OutputStream.WriteAsync(bytes);
        c.Response.Close();
    }

    public void Dispose()
    {
        running = false;
        udp.Dispose();
        try { http.Close(); } catch (Exception) { }
    }
}
