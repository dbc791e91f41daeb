using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Torlania.Sim;

// X-Plane talks a simple UDP dialect.  To read a value you send an RREF packet saying which of
// X-Plane's internal variables you want and how often; X-Plane then sends back RREF packets
// carrying their values.  To change something you send a DREF packet naming the variable and the
// new value.  There is no handshake and nothing to install: X-Plane sends RREF packets to
// whatever address last subscribed, and listens on port 49000 for everything else.
// https://developer.x-plane.com/article/x-plane-upd-protocol/
// https://developer.x-plane.com/datarefs/
// https://developer.x-plane.com/commands/
public sealed class XPlaneSim : ISimSource
{
    // The datarefs the mapping reads, in index order.  The index X-Plane gives a value in an
    // RREF packet is its row in this table.
    private static readonly string[] Paths = XPlaneMapping.Datarefs.Select(d => d.Path).ToArray();
    private readonly IPEndPoint xplane;
    private readonly object gate = new();
    private readonly Dictionary<string, float> raw = new();
    /// <summary>
    /// One byte buffer per name array, sized to that array's Max; RREF replies fill it one element
    /// at a time.
    /// </summary>
    private readonly byte[][] names = XPlaneMapping.Names.Select(n => new byte[n.Max]).ToArray();
    private UdpClient? udp;
    private Thread? reader;
    private Timer? keeper;
    private volatile bool running;
    private SimSnapshot latest = new();
    private DateTime lastData = DateTime.MinValue;
    private DateTime lastAsked = DateTime.MinValue;
    private int retries;
    private readonly HashSet<int> heard = new();  // datarefs answered since the last full subscribe
    private bool connected;
    private string state = "Waiting for X-Plane";
    private XPlaneHelipads? pads;

    public XPlaneSim(string host = "127.0.0.1", int port = 49000)
    {
        // An IP literal is used as given; otherwise the first DNS address is used, and a name with
        // no addresses makes First throw, so construction fails.
        xplane = new IPEndPoint(IPAddress.TryParse(host, out var a)
            ? a : Dns.GetHostAddresses(host).First(), port);
    }

    public string Name => "X-Plane";
    public bool Connected { get { lock (gate) return connected; } }
    public string State { get { lock (gate) return state; } }
    public event Action? StateChanged;
    public event Action<string>? Log;

    public void Start()
    {
        running = true;
        // Bind any local port so replies come back to us; X-Plane sends to the endpoint that
        // asked, not to port 49000.
        udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        reader = new Thread(Read) { IsBackground = true, Name = "X-Plane" };
        reader.Start();
        // Due time 0 runs Keep at once, and lastAsked starting at MinValue makes that first run
        // send the full subscription.
        keeper = new Timer(_ => Keep(), null, 0, 1000);
    }

    // Subscription lifetime is the whole interface: a dataref left subscribed without a
    // refresh stops after a fixed number of packets, which would read as "X-Plane died".
    // Re-subscribing on a timer means the stream itself is the liveness signal.
    private void Keep()
    {
        bool changed = false;
        // While X-Plane answers, only re-ask for datarefs that have not spoken yet, and give up
        // on those after a few tries.
        bool refresh;
        lock (gate)
        {
            // Connected means some RREF pair arrived in the last 3 seconds; packets that parse to
            // nothing never count.
            bool nowConnected = DateTime.UtcNow - lastData < TimeSpan.FromSeconds(3);
            if (nowConnected != connected) { connected = nowConnected; state = nowConnected ? "X-Plane connected" : $"Waiting for X-Plane on {xplane}"; changed = true; }
            // Re-ask at most every 5 seconds.  While disconnected, always re-ask.  While
            // connected, only when datarefs are still unheard and fewer than 5 retries have been
            // spent.
            refresh = DateTime.UtcNow - lastAsked > TimeSpan.FromSeconds(5) && (!nowConnected || (retries < 5 && heard.Count < Paths.Length));
            // Retries go back to 0 while disconnected, so each reconnect gets its own 5 tries for
            // missing datarefs, and what was heard before is forgotten: a restarted X-Plane has
            // only the new full subscribe, of which some may be lost.
            if (refresh) { lastAsked = DateTime.UtcNow; retries = nowConnected ? retries + 1 : 0; if (!nowConnected) heard.Clear(); }
        }
        // Connected reads the value just set above.  When disconnected this is a full subscribe,
        // name arrays included.
        if (refresh) Subscribe(true, Connected); // after the first answer: only those it has not sent yet
        // Raised outside the lock so handlers never run while the reader thread is waiting on
        // gate.
        if (changed) { Log?.Invoke(State); StateChanged?.Invoke(); }
    }

    // freq of 0 is X-Plane's unsubscribe: the packet form is identical, so the same
    // lines answer for subscribing and tearing down on exit.
    //
    // Sent in small bursts: X-Plane's UDP receive buffer is small, and sending every read
    // at once drowns its own port before it has answered a thing.
    private void Subscribe(bool on, bool onlyMissing = false)
    {
        try
        {
            for (int i = 0; i < Paths.Length; i++)
            {
                if (onlyMissing) { lock (gate) { if (heard.Contains(i)) continue; } }
                SendRaw(Rref(on ? XPlaneMapping.Datarefs[i].Hz : 0, i, Paths[i]));
                // A 2 ms pause after every 20 packets.
                if (i % 20 == 19) Thread.Sleep(2);
            }
            // Name arrays are subscribed only on a full subscribe, never on a missing-only
            // refresh.
            if (onlyMissing) return;
            for (int n = 0, sent = 0; n < XPlaneMapping.Names.Length; n++)
                for (int j = 0; j < XPlaneMapping.Names[n].Max; j++)
                {
                    // Index NameBase + n * 1000 + j, far above any dataref's, so the two never collide.
                    SendRaw(Rref(on ? 1 : 0, NameBase + n * 1000 + j, XPlaneMapping.Names[n].Path + "[" + j + "]"));
                    // The same pause after every 20 of them.
                    if (++sent % 20 == 0) Thread.Sleep(2);
                }
        }
        catch (Exception ex) { Log?.Invoke("X-Plane: " + ex.Message); }
    }

    // 1000 slots per array so an index decomposes with one division.
    private const int NameBase = 10_000;

    // Held commands go to X-Plane's Web API, not here.
    private XPlaneWebApi? web;
    private System.Threading.Timer? letGo;

    private void Read()
    {
        var who = new IPEndPoint(IPAddress.Any, 0);
        while (running)
        {
            byte[] packet;
            // Dispose clears running before closing the socket, so a SocketException from the
            // close ends the loop at the next check.
            try { packet = udp!.Receive(ref who); }
            catch (SocketException) { continue; }   // e.g. nothing listening yet
            catch (ObjectDisposedException) { break; }

            var values = ParseRref(packet);
            if (values.Count == 0) continue;

            lock (gate)
            {
                foreach (var (index, value) in values)
                {
                    // Negative indices, and indices between Paths.Length and NameBase, are
                    // dropped.
                    if (index >= 0 && index < Paths.Length) { raw[Paths[index]] = value; heard.Add(index); }
                    else if (index >= NameBase)
                    {
                        // Float from X-Plane, so clamp before narrowing.
                        int set = (index - NameBase) / 1000, at = (index - NameBase) % 1000;
                        // Example: 300.0 is stored as 255, and -1.0 as 0.
                        if (set < names.Length && at < names[set].Length) names[set][at] = (byte)Math.Clamp((int)value, 0, 255);
                    }
                }
                lastData = DateTime.UtcNow;

                // Build the instrument-facing snapshot.  Done on every packet, not on
                // request, so Latest() is cheap and the simulator thread is not waiting
                // on the instruments to poll it.
                var snap = new SimSnapshot();
                XPlaneMapping.ToInstrument(raw, snap);
                XPlaneMapping.Identify(snap, names.Select(AircraftName).ToArray());
                pads ??= new XPlaneHelipads(m => Log?.Invoke(m));
                snap.Helipads = pads.Around(snap.Get(Ids.Lat), snap.Get(Ids.Lon));
                // The snapshot is replaced, never changed in place, and Latest hands out clones,
                // so callers cannot alter it.
                latest = snap;
            }
        }
    }

    public SimSnapshot Latest() { lock (gate) return latest.Clone(); }

    public void Send(SimAction action)
    {
        List<XPlaneMapping.XpOut> sentences;
        // Translate while the instruments' last known lever positions are still unchanged.
        lock (gate) sentences = XPlaneMapping.Translate(action, raw);
        foreach (var s in sentences)
        {
            if (s.Hold is { } down) { Hold(s.Command!, down); continue; }
            SendRaw(s.Command is not null ? Cmnd(s.Command) : Dref(s.Dataref!, s.Value));
            if (s.Dataref is not null)
                lock (gate) raw[s.Dataref] = s.Value;  // remember the value we just set
        }
    }

    // Through X-Plane's Web API on port 8086, which can hold a command active and release it.
    private void Hold(string command, bool down)
    {
        web ??= new XPlaneWebApi(xplane.Address.ToString());
        // Only the latest call keeps an automatic release, so pressing another command drops the
        // earlier command's timer.
        letGo?.Dispose();
        // A held command is released on its own after 30 seconds if no release arrives.
        if (down) letGo = new Timer(_ => Hold(command, false), null, 30000, Timeout.Infinite);
        // Run off the caller's thread so Send never waits on HTTP or the websocket.
        Task.Run(async () =>
        {
            bool ok = await web.SetActive(command, down);
            // Port 8086 not answering: a single CMND press is the best available.
            if (!ok && down)
            {
                Log?.Invoke("X-Plane's Web API (port 8086) not there: " + command + " fired once");
                SendRaw(Cmnd(command));
            }
        });
    }

    private void SendRaw(byte[] packet)
    {
        try { udp?.Send(packet, packet.Length, xplane); }
        catch { /* one lost packet on loopback is not worth stopping for */ }
    }

    public void Dispose()
    {
        running = false;
        keeper?.Dispose();
        // The unsubscribe (frequency 0) needs the socket, so it goes after the timer stops
        // re-subscribing and before the socket is disposed.
        if (udp is not null) Subscribe(false);
        letGo?.Dispose();
        web?.Dispose();
        udp?.Dispose();
    }

    // --- protocol ------------------------------------------------------------

    // RREF subscribe packet layout: "RREF\0", a 32-bit frequency, a 32-bit index the reply
    // echoes so replies can be matched to datarefs, then the path NUL-padded to the full
    // 400 bytes X-Plane expects.
    public static byte[] Rref(int hz, int index, string path)
    {
        // 5-byte header (byte 4 stays NUL) + 4 frequency + 4 index + 400 path = 413.
        var p = new byte[413];
        Encoding.ASCII.GetBytes("RREF").CopyTo(p, 0);
        BinaryPrimitives.WriteInt32LittleEndian(p.AsSpan(5), hz);
        BinaryPrimitives.WriteInt32LittleEndian(p.AsSpan(9), index);
        // At most 399 characters, so the path is always NUL-terminated.  Non-ASCII characters
        // become '?'.
        Encoding.ASCII.GetBytes(path, 0, Math.Min(path.Length, 399), p, 13);
        return p;   // remaining bytes are the NUL terminator and the padding the protocol asks for
    }

    // DREF packet: a 32-bit float value, then the path NUL-padded to 500 bytes.
    public static byte[] Dref(string path, float value)
    {
        // 5-byte header + 4 value + 500 path = 509.
        var p = new byte[509];
        Encoding.ASCII.GetBytes("DREF").CopyTo(p, 0);
        BinaryPrimitives.WriteSingleLittleEndian(p.AsSpan(5), value);
        Encoding.ASCII.GetBytes(path, 0, Math.Min(path.Length, 499), p, 9);
        return p;
    }

    // CMND packet: the command path, NUL-terminated.
    public static byte[] Cmnd(string path)
    {
        // ASCII is one byte per character, so the path's length is its byte count.
        var p = new byte[5 + path.Length + 1];   // the NUL comes free, zeroed
        Encoding.ASCII.GetBytes("CMND").CopyTo(p, 0);
        Encoding.ASCII.GetBytes(path).CopyTo(p, 5);
        return p;
    }

    // A name array comes back as bytes; the ends are padding.
    public static string AircraftName(byte[] bytes)
    {
        // Text stops at the first NUL; with no NUL the whole buffer is read.
        int z = Array.IndexOf(bytes, (byte)0);
        return Encoding.UTF8.GetString(bytes, 0, z < 0 ? bytes.Length : z).Trim();
    }

    // RREF reply: a 5-byte header then repeated 8-byte (index, value) pairs.
    public static List<(int Index, float Value)> ParseRref(byte[] p)
    {
        var list = new List<(int, float)>();
        if (p.Length < 5 || p[0] != 'R' || p[1] != 'R' || p[2] != 'E' || p[3] != 'F') return list;
        // Any trailing bytes short of a full 8-byte pair are ignored.
        for (int o = 5; o + 8 <= p.Length; o += 8)
            list.Add((BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(o)),
                      BinaryPrimitives.ReadSingleLittleEndian(p.AsSpan(o + 4))));
        return list;
    }
}
