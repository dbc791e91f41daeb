/*
 * Runs a small HTTP server on loopback for the simulator panel. An accept loop hands each
 * connection to Serve, which reads one request by hand, dispatches on method and path, writes one
 * JSON reply and closes. OfferRoute parks the newest plan, GET /route hands it out once, and POST
 * /route-result passes the avionics' verdict to Routes. A plan the panel posts goes to the owner
 * through onPlan, unless it arrives within EchoMs of a route being served, when it is treated as
 * that route's echo. All panel and route state is shared across concurrent connections and guarded
 * by gate. Start must run before anything is served, and Dispose ends the loop.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Torlania.Sim;

namespace Torlania;

/// <summary>The small local server the simulator panel talks to.</summary>
///
/// <see cref="HttpListener"/> is the obvious tool and is a trap: it only opens URL
/// prefixes that <c>netsh http add urlacl</c> earmarked, and the simulator runs
/// with the user's normal rights, so until the installer's helper has run the
/// listener simply refuses. Hand-rolled HTTP over a plain <see cref="TcpListener"/>
/// has no such precondition — it binds loopback, which any local process may do.
public sealed class SimBridge : IDisposable
{
    /// <summary>The loopback port the simulator panel talks to.</summary>
    public const int Port = 49276;

    /// <summary>How long after the avionics took a route a plan posted by the panel
    /// counts as that route's echo rather than a new plan.</summary>
    public static int EchoMs = 20000;

    /// <summary>Lines for the activity log.</summary>
    public event Action<string>? Log;

    /// <summary>A plan is a URL and a few lines of JSON.</summary>
    private const int MaxBody = 4 * 1024 * 1024;

    /// <summary>
    /// Called on every GET /status; whatever it returns goes straight into the JSON reply.
    /// </summary>
    private readonly Func<string> status;
    private readonly Action<IReadOnlyList<PlanPoint>, string> onPlan;
    private readonly Action<List<Airspace>>? onAirspaces;
    /// <summary>
    /// Guards route, routeId, routeTaken, panelSeen, routeTakenAt, routeUnavailable and routeAware,
    /// which concurrent Serve calls and the owner's thread all touch.
    /// </summary>
    private readonly object gate = new();
    private TcpListener? listener;
    /// <summary>
    /// Cancelled by Dispose so that AcceptLoop's pending accept gives up.
    /// </summary>
    private CancellationTokenSource? stop;

    // The avionics' next request is answered with this — the plan the panel was
    // last handed. Taken once: asking again keeps answering "no route".
    private (int Id, IReadOnlyList<PlanPoint> Points)? route;
    /// <summary>
    /// Pre-incremented in OfferRoute, so the first route is 1 and never matches routeTaken's
    /// starting 0; a route is therefore servable from the moment it is offered.
    /// </summary>
    private int routeId;
    private int routeTaken;                 // Id of the most recent route to have been served

    /// <summary>The hub keeps score of the panel's planner: what
    /// the avionics said of each plan. The owner gets told when one is refused.</summary>
    public PlanLoadTracker Routes { get; } = new();

    /// <summary>
    /// With no onAirspaces handler, posted airspaces are still parsed and counted in the reply but
    /// go nowhere.
    /// </summary>
    public SimBridge(
        Func<string> status,
        Action<IReadOnlyList<PlanPoint>, string> onPlan,
        Action<List<Airspace>>? onAirspaces = null)
    {
        this.status = status;
        this.onPlan = onPlan;
        this.onAirspaces = onAirspaces;
    }

    /// <summary>True while the simulator's panel has been around recently — the page
    /// polls, so a seen request a few seconds ago is "still open".</summary>
    public bool PanelOpen
    {
        // A panelSeen of 0 means no request has come yet. Otherwise the panel counts as open for
        // 15 s after its last request: one seen at tick 100000 is open until tick 115000.
        // TickCount64 is monotonic, so changing the wall clock has no effect.
        get { lock (gate) return panelSeen != 0 && Environment.TickCount64 - panelSeen < 15000; }
    }

    /// <summary>True when the open panel runs this version: it asked for the plan the
    /// avionics flies instead of pushing the avionics around.</summary>
    public bool PanelRoutes
    {
        // routeUnavailable is never cleared here, so once any panel reports "unavailable" this
        // stays false for the life of the bridge.
        get { lock (gate) return PanelOpenLocked && routeAware && !routeUnavailable; }
    }

    /// <summary>True when an open panel predates the route path — it is offered the
    /// update rather than left to push what it can no longer reach.</summary>
    public bool PanelOld
    {
        get { lock (gate) return PanelOpenLocked && !routeAware; }
    }

    // The same test as PanelOpen, for callers that already hold the gate.
    private bool PanelOpenLocked => panelSeen != 0 && Environment.TickCount64 - panelSeen < 15000;

    /// <summary>Puts a plan up for the simulator's own avionics to take.
    /// Replaces whatever was there:
    /// only the newest thing the hub was handed is worth giving the avionics.</summary>
    public void OfferRoute(IReadOnlyList<PlanPoint> points)
    {
        // The id bump and the swap happen together under the gate, so a concurrent GET /route sees
        // either the old route or the new one, never a mix. The new id differs from routeTaken, so
        // even identical points are served once more.
        lock (gate) route = (++routeId, points);
        Routes.Received(points.Count);
    }

    /// <summary>
    /// TickCount64 at the last request of any kind; 0 until the first request arrives.
    /// </summary>
    private long panelSeen;
    private long routeTakenAt;        // when the route in it was last handed to the avionics
    private bool routeUnavailable;    // a panel reported the avionics' channel won't take a route
    private bool routeAware;          // a panel asked for the route at least once: it reads the verdict

    /// <summary>Starts listening on the loopback address. False when the port is in
    /// use — the caller says so, because a silent failure is how an install that is
    /// missing its URL reservation looked before.</summary>
    public bool Start()
    {
        // Binding loopback keeps other machines out. A port already in use raises SocketException,
        // which becomes the false return.
        try { listener = new TcpListener(System.Net.IPAddress.Loopback, Port); listener.Start(); }
        catch (SocketException) { listener = null; return false; }
        stop = new CancellationTokenSource();
        // The loop's task is not awaited; it runs until Dispose cancels it or stops the listener.
        _ = AcceptLoop(stop.Token);
        return true;
    }

    private async Task AcceptLoop(CancellationToken ct)
    {
        // Dispose nulls the listener, so this check also ends the loop.
        while (!ct.IsCancellationRequested && listener != null)
        {
            TcpClient client;
            // Both cancellation and a stopped listener throw here, and either one ends the loop.
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch { break; }
            // Each connection gets its own task, so a slow client does not hold up the next
            // accept.
            _ = Serve(client);
        }
    }

    private async Task Serve(TcpClient client)
    {
        // Disposing the client closes the connection after the single reply, which matches the
        // Connection: close header Respond sends.
        using var c = client;
        try
        {
            // A single 5 s budget covers reading the whole request, headers and body together.
            c.ReceiveTimeout = 5000;
            var s = c.GetStream();
            // Asynchronous reads don't heed ReceiveTimeout, so the same time is given as a token.
            using var timeout = new CancellationTokenSource(c.ReceiveTimeout);
            var (method, path, body) = await ReadRequest(s, timeout.Token);
            // A null method means the peer closed early, the headers never ended, the request line
            // had no path, or the body was too large. Nothing is answered and the connection
            // simply closes.
            if (method == null) return;
            lock (gate) panelSeen = Environment.TickCount64;   // whatever it asked, it has come

            switch (method, path)
            {
                case ("GET", "/status"):
                    await Respond(s, 200, JsonSerializer.Serialize(new { app = "Torlania Hub", status = status() }));
                    return;

                case ("POST", "/flightplan"):
                    // A body that is not JSON makes ParsePlan throw. The catch at the end logs the
                    // message, and the connection closes without a reply.
                    var (points, planName) = ParsePlan(body);
                    // This counts only the points left after ParsePlan has dropped bad,
                    // zero-position and repeated ones.
                    if (points.Count < 2)
                    { await Respond(s, 400, "{\"error\":\"a flight plan needs two waypoints\"}"); return; }
                    // The other half of the echo guard: if the route was taken a moment ago,
                    // this is its echo, not a new plan — and letting it through would put it
                    // up for the avionics as fresh.
                    bool justTaken;
                    // A routeTakenAt of 0 means no route has been served, so nothing is an echo.
                    // With EchoMs at 20000, a plan posted 5 s after a serve is dropped silently,
                    // while one posted 25 s after goes to onPlan.
                    lock (gate) justTaken = routeTakenAt != 0 && Environment.TickCount64 - routeTakenAt < EchoMs;
                    if (!justTaken)
                        onPlan(points, planName);
                    // Not an opinion about whether anything flew.
                    await Respond(s, 200, $"{{\"waypoints\":{points.Count}}}");
                    return;

                case ("GET", "/route"):
                    // What the avionics flies next. Answered once per plan: the hub hands
                    // the plan over and then answers "no content" until a new one comes.
                    (int Id, IReadOnlyList<PlanPoint> Points)? next;
                    lock (gate)
                    {
                        // Asked for, so it reads the verdict and will be offered the update.
                        routeAware = true;
                        // A route is served only if its id differs from the last one served.
                        // Serving route 3 sets routeTaken to 3, and every later request gets 204
                        // until OfferRoute makes route 4.
                        next = route is { } r && r.Id != routeTaken ? r : null;
                        // Stamping routeTakenAt here opens the echo window that the /flightplan
                        // case checks.
                        if (next != null) { routeTaken = next.Value.Id; routeTakenAt = Environment.TickCount64; }
                    }
                    if (next is not { } nr) { await Respond(s, 204, ""); return; }
                    // Ids count up from 1, so the unsigned cast keeps the value Routes is told.
                    Routes.Issued((uint)nr.Id);
                    await Respond(s, 200, RouteJson(nr.Id, nr.Points));
                    Log?.Invoke($"Simulator panel: flight plan {nr.Points[0].Ident} to {nr.Points[^1].Ident} taken for the avionics");
                    return;

                case ("POST", "/route-result"):
                    // What the avionics' route request answered with, and on which
                    // plan: a result is about one plan, and anything else may not mark it.
                    var (planId, verdict, detail) = ParseRouteResult(body);
                    // The status words a co-pilot reads, in the avionics' own order.
                    var outcome = verdict switch
                    {
                        "loaded" => PlanLoadStatus.Loaded,
                        "sent" or "unavailable" or "different" => PlanLoadStatus.Unconfirmed,
                        _ => PlanLoadStatus.Rejected,
                    };
                    // This flag is sticky: once set, it keeps PanelRoutes false from then on.
                    if (verdict == "unavailable") lock (gate) routeUnavailable = true;
                    // Any verdict not mapped above, "failed" and an empty one included, counts as
                    // Rejected. The reason passed on is the panel's detail for "failed",
                    // "avionics" for a success, and otherwise the verdict word itself.
                    Routes.Report(
                        (uint)planId,
                        outcome,
                        verdict == "failed" ? detail : verdict is "loaded" or "sent" ? "avionics" : verdict);
                    // The detail was already cut to 120 printable ASCII characters by
                    // ParseRouteResult, so it is shown as is.
                    Log?.Invoke("Simulator panel: the avionics' flight plan: " + verdict + (detail.Length > 0 ? $" ({detail})" : ""));
                    await Respond(s, 200, "{}");
                    return;

                case ("POST", "/airspaces"):
                    // What the page picked out of the simulator's scenery: read
                    // by the running overlay the way the destination is, because the scan
                    // happens where the scenery is and the drawing happens over the window.
                    var airspaces = Airspaces.Parse(body);
                    onAirspaces?.Invoke(airspaces);
                    await Respond(s, 200, $"{{\"airspaces\":{airspaces.Count}}}");
                    return;

                // This is the CORS preflight that fetch() sends before a JSON POST. Respond's
                // headers carry the allow lists, so an empty 204 is all it needs.
                case ("OPTIONS", _):
                    await Respond(s, 204, "");
                    return;

                default:
                    await Respond(s, 404, "{\"error\":\"not found\"}");
                    return;
            }
        }
        catch (Exception ex) { Log?.Invoke("Simulator panel: " + ex.Message); }
    }

    // ── HTTP by hand ───────────────────────────────────────────────────────

    /// <summary>Reads a whole request: the first line, for the method and the path; and
    /// then the body, as far as the headers' length says it runs.</summary>
    ///
    /// Both halves of this are owed to a real client. <c>fetch()</c> sends OPTIONS
    /// before a POST that carries JSON, and the browser will not go on without the
    /// answer — so the method has to be there to be tested. And a flight plan is not
    /// one packet: read once, the start of it, which fits, was handed over with no
    /// error and no waypoints in it.
    private static async Task<(string? Method, string Path, string Body)> ReadRequest(NetworkStream s, CancellationToken ct)
    {
        // Reads go through an 8 KB buffer; data keeps every byte received, so the body can be
        // sliced from the same list as the headers.
        var buf = new byte[8192];
        var data = new List<byte>();
        int at = -1;    // end of the header section; -1 while it has not arrived
        while (at < 0)
        {
            int n = await s.ReadAsync(buf, ct);
            // Zero bytes means the peer closed before the blank line ending the headers arrived.
            if (n <= 0) return (null, "", "");
            data.AddRange(buf.AsSpan(0, n).ToArray());
            // Each pass searches all bytes received so far from the start, so a terminator split
            // across two reads is still found.
            at = IndexOf(data, "\r\n\r\n"u8.ToArray());
            if (data.Count > 32768 && at < 0) return (null, "", "");    // no headers at all: not a request worth keeping
        }

        // The headers are decoded as ASCII; the body is decoded later as UTF-8.
        var head = Encoding.ASCII.GetString(data.GetRange(0, at).ToArray()).Split("\r\n");
        var first = head[0].Split(' ');
        // A request line with no path is dropped like a closed connection.
        if (first.Length < 2) return (null, "", "");

        int length = 0;
        // Without a Content-Length header the body length stays 0. A value that won't parse also
        // leaves 0, since TryParse writes 0 on failure. When the header repeats, the last one
        // wins.
        foreach (var line in head.Skip(1))
            if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                int.TryParse(line[15..].Trim(), out length);
        if (length > MaxBody) return (null, "", "");

        // Adding 4 skips the blank-line terminator; bytes already read past it are the start of
        // the body.
        int start = at + 4;
        while (data.Count - start < length)
        {
            int n = await s.ReadAsync(buf, ct);
            // If the peer closes early, the body is whatever arrived, and the Math.Min below keeps
            // the slice inside the data.
            if (n <= 0) break;
            data.AddRange(buf.AsSpan(0, n).ToArray());
        }
        // Bytes past the declared length are ignored, so an over-long read never leaks into the
        // body.
        var body = Encoding.UTF8.GetString(data.GetRange(start, Math.Min(length, data.Count - start)).ToArray());
        // The method is upper-cased and the query string cut off, so "get /route?x=1" matches the
        // GET /route case.
        return (first[0].ToUpperInvariant(), first[1].Split('?')[0], body);
    }

    private static int IndexOf(List<byte> d, byte[] what)
    {
        // A plain scan from each offset. The header part is capped near 32 KB before it is found,
        // which keeps the repeated search small.
        for (int i = 0; i + what.Length <= d.Count; i++)
        {
            int k = 0;
            while (k < what.Length && d[i + k] == what[k]) k++;
            if (k == what.Length) return i;
        }
        return -1;
    }

    private static async Task Respond(NetworkStream s, int code, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        // Only 200, 204, 400 and 404 are ever sent, so the fallback label fits the one code that
        // reaches it.
        string status = code switch { 200 => "OK", 204 => "No Content", 400 => "Bad Request", _ => "Not Found" };
        // Every reply carries the CORS headers, so the page's fetch can read errors as well as
        // successes.
        string head =
            $"HTTP/1.1 {code} {status}\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\n" +
            "Access-Control-Allow-Origin: *\r\nAccess-Control-Allow-Methods: GET, POST, OPTIONS\r\n" +
            "Access-Control-Allow-Headers: Content-Type\r\nConnection: close\r\n\r\n";
        await s.WriteAsync(Encoding.ASCII.GetBytes(head));
        // A 204 goes out with headers only.
        if (body.Length > 0) await s.WriteAsync(body);
    }

    // ── The plan, both ways ────────────────────────────────────────────────

    /// <summary>The plan as the avionics is taught it: the same
    /// points the panel was handed, in the wire codes the avionics reads.</summary>
    public static string RouteJson(int id, IReadOnlyList<PlanPoint> points)
    {
        // NaN marks a point with no altitude. Such points are left out of the cruise figure and
        // sent as 0. Cruise is the highest known altitude: points at 5000, NaN and 35000 give
        // 35000, and with no known altitude it is 0.
        var alts = points.Select(p => p.AltFt).Where(a => !float.IsNaN(a)).ToList();
        var doc = new
        {
            id,
            cruiseAltitude = alts.Count > 0 ? Math.Round(alts.Max()) : 0,
            points = points.Select(p => new
            {
                ident = p.Ident,
                code = p.Kind switch { PlanPoint.Airport => "A", PlanPoint.Vor => "V", PlanPoint.Ndb => "N", PlanPoint.Waypoint => "W", _ => "U" },
                lat = Math.Round(p.Lat, 6),
                lon = Math.Round(p.Lon, 6),
                alt = float.IsNaN(p.AltFt) ? 0 : Math.Round(p.AltFt),
            }),
        };
        return JsonSerializer.Serialize(doc);
    }

    /// <summary>What the panel said about one plan: which, and what the avionics
    /// said of it. Tolerant of a body that is not one.</summary>
    public static (int Id, string Status, string Detail) ParseRouteResult(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // Str returns an empty string when the property is missing or not a string, so callers
            // never see null.
            string Str(string name) => r.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";
            // -1 marks a body with no numeric id.
            int id = r.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.Number ? i.GetInt32() : -1;
            // What came back is to be shown to the user, so it is kept to what can be
            // read: whatever is not in it simply is not there.
            var detail = new string(Str("detail").Where(c => c >= ' ' && c < 127).Take(120).ToArray());
            return (id, Str("status"), detail);
        }
        catch (JsonException) { return (-1, "", ""); }
    }

    /// <summary>A plan body, as the simulator panel posts it:
    /// {"name": "...", "waypoints": [{"ident","lon","lat","alt","type":"A|N|V|W|U"}]}.
    /// Unknown or malformed points are skipped rather than failing the import.</summary>
    public static (List<PlanPoint> Points, string Name) ParsePlan(string json)
    {
        var points = new List<PlanPoint>();
        // Malformed JSON throws out of here to the caller; only well-formed bodies get the lenient
        // per-point handling below.
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string name = root.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String
            ? n.GetString() ?? ""
            : "";

        // A body without a waypoints array gives no points, which Serve answers with 400.
        if (!root.TryGetProperty("waypoints", out var wps) || wps.ValueKind != JsonValueKind.Array)
            return (points, name);

        foreach (var w in wps.EnumerateArray())
        {
            if (!w.TryGetProperty("lat", out var la) || !w.TryGetProperty("lon", out var lo)) continue;
            if (la.ValueKind != JsonValueKind.Number || lo.ValueKind != JsonValueKind.Number) continue;

            // Idents are trimmed and upper-cased. An empty one becomes "WPT" and a long one is cut
            // to 7 characters, so " abcdefghij " becomes "ABCDEFG".
            string id = w.TryGetProperty("ident", out var i) && i.ValueKind == JsonValueKind.String ? (i.GetString() ?? "").Trim().ToUpperInvariant() : "";
            if (id.Length == 0) id = "WPT";
            if (id.Length > 7) id = id[..7];

            string t = w.TryGetProperty("type", out var ty) && ty.ValueKind == JsonValueKind.String ? (ty.GetString() ?? "") : "";
            // A missing or unknown type letter falls back to the user kind rather than dropping
            // the point.
            byte kind = t switch { "A" => PlanPoint.Airport, "V" => PlanPoint.Vor, "N" => PlanPoint.Ndb, "W" => PlanPoint.Waypoint, _ => PlanPoint.User };

            // The plan's own altitude at this point, for the vertical-profile display.
            // 0 runs no level anyone asked for, and it cannot be one: no flight plan is
            // routed at sea level, and the display reads 0 as exactly that.
            float alt = w.TryGetProperty("alt", out var at) && at.ValueKind == JsonValueKind.Number && at.GetDouble() > 0
                ? (float)at.GetDouble()
                : float.NaN;

            // Coordinates outside ±90 latitude or ±180 longitude are skipped, not clamped.
            double lat = la.GetDouble(), lon = lo.GetDouble();
            if (Math.Abs(lat) > 90 || Math.Abs(lon) > 180) continue;
            // An exporter will happily drop a waypoint it could not place at 0 N 0 W,
            // which in the Gulf of Guinea is not somewhere the aircraft should be sent.
            if (lat == 0 && lon == 0) continue;
            // A leg with nothing to bend round: the panel writes an airway as the fix
            // the airway passes through, followed at once by that fix on its own. That
            // second point is where the airway turns, not a new one — so where two
            // points are the same place under the same name, the repeat says nothing.
            if (points.Count > 0 && points[^1].Ident == id && Math.Abs(points[^1].Lat - lat) < 0.0001
                && Math.Abs(points[^1].Lon - lon) < 0.0001) continue;
            // Each point kept is added in posted order, so the first and last are the departure
            // and destination as the panel sent them.
            points.Add(new PlanPoint(id, kind, lat, lon, alt));
        }
        return (points, name);
    }

    public void Dispose()
    {
        // Cancel first, so the loop's pending accept ends as a cancellation. Connections already
        // being served are not waited for.
        stop?.Cancel();
        listener?.Stop();
        listener = null;
    }
}
