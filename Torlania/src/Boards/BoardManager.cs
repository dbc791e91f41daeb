using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Torlania.Protocol;

namespace Torlania.Boards;

/// <summary>
/// Finds Torlania boards and speaks the protocol with them, over serial or network.
///
/// On Windows the serial ports come from GetPortNames; elsewhere /dev is scanned for USB serial
/// devices. Apps can also dial in over TCP. A port that doesn't answer HELLO is closed and not
/// probed again for a while.
/// </summary>
public sealed class BoardManager : IDisposable
{
    public event Action<BoardLink>? BoardConnected;
    public event Action<BoardLink>? BoardDisconnected;
    public event Action<BoardLink, Status>? StatusReceived;
    public event Action<BoardLink, BoardEvent>? EventReceived;
    public event Action<BoardLink, List<Sim.PlanPoint>>? FlightPlanReceived; // already reassembled
    public event Action<BoardLink, int, int, string[]>? QueryReceived;        // kind, id, args
    public event Action<BoardLink, int, int, byte[]>? ShareReceived;          // doc, seq, json
    public event Action<string>? Debug;

    public const int NetworkPort = 49275;
    private TcpListener? listener;
    readonly object gate = new();
    readonly Dictionary<string, BoardLink> links = new();
    readonly Dictionary<string, DateTime> notBoard = new();     // port → don't retry before
    readonly Timer timer;
    /// <summary>
    /// 1 while a scan is running; stops overlapping timer callbacks from scanning at once.
    /// </summary>
    int scanning;
    bool disposed;   // set by Dispose, under gate

    static readonly TimeSpan HelloTimeout = TimeSpan.FromSeconds(5);
    static readonly TimeSpan RetryNotBoard = TimeSpan.FromSeconds(30);

    public BoardManager()
    {
        // Nothing is scanned until Start, so a board that answers at once is announced to
        // handlers that are already attached.
        timer = new Timer(_ => Scan());
    }

    /// <summary>First scan runs immediately, then every 2 s; a tick that lands during a longer
    /// scan returns at once.</summary>
    public void Start() => timer.Change(TimeSpan.Zero, TimeSpan.FromSeconds(2));

    public IReadOnlyList<BoardLink> Boards
    {
        // Only links that answered HELLO and are still open count as boards.
        get { lock (gate) return links.Values.Where(l => l.Info is not null && l.IsOpen).ToList(); }
    }

    private static IEnumerable<string> CandidatePorts()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return SerialPort.GetPortNames();
        var dev = new DirectoryInfo("/dev");
        // Off Windows the keys are full /dev paths, and the name filter keeps USB serial devices
        // only.
        return dev.EnumerateFiles("cu.*").Concat(dev.EnumerateFiles("ttyUSB*")).Concat(dev.EnumerateFiles("ttyACM*"))
            .Select(f => f.FullName)
            .Where(n => n.Contains("usbserial") || n.Contains("usbmodem") || n.Contains("wchusbserial")
                     || n.Contains("SLAB") || n.Contains("ttyUSB") || n.Contains("ttyACM"));
    }

    private void Scan()
    {
        if (Interlocked.Exchange(ref scanning, 1) == 1) return;
        try { ScanOnce(); }
        catch (Exception ex) { Debug?.Invoke("scan error: " + ex.Message); }
        finally { Volatile.Write(ref scanning, 0); }
    }

    private void ScanOnce()
    {
        string[] ports;
        // If enumeration fails, serial scanning is skipped for this tick.
        try { ports = CandidatePorts().ToArray(); }
        catch { return; }   // no devices dir; network boards can still dial in

        foreach (var name in ports)
        {
            lock (gate)
            {
                if (links.ContainsKey(name)) continue;
                if (notBoard.TryGetValue(name, out var until) && DateTime.UtcNow < until) continue;
            }
            // Called outside the lock, so opening a port doesn't hold up Boards or Disconnected
            // handlers.
            Probe(name);
        }
    }

    private void Probe(string name)
    {
        BoardLink link;
        try { link = new BoardLink(name); }
        catch (Exception ex)
        {
            Debug?.Invoke($"{name}: can't open ({ex.Message})");
            // A port that won't open is skipped for 30 s.
            lock (gate) notBoard[name] = DateTime.UtcNow + RetryNotBoard;
            return;
        }
        Debug?.Invoke($"{name}: opened, asking HELLO");
        Attach(link, name);
    }

    private void Attach(BoardLink link, string name)
    {
        // Registered before the handlers are attached; a HELLO arriving in between sets Info
        // without raising the event, which the check below catches. After Dispose a link that a
        // scan or the network still opened is closed at once.
        lock (gate) { if (disposed) { link.Close(); return; } links[name] = link; }

        int announced = 0;
        // BoardConnected fires at most once per link, even if the event and the check below both
        // get here.
        void Announce(BoardLink l) { if (Interlocked.Exchange(ref announced, 1) == 0) BoardConnected?.Invoke(l); }
        link.HelloReceived += (l, _) => Announce(l);
        link.StatusReceived += (l, s) => StatusReceived?.Invoke(l, s);
        link.EventReceived += (l, e) => EventReceived?.Invoke(l, e);
        link.FlightPlanReceived += (l, p) => FlightPlanReceived?.Invoke(l, p);
        link.QueryReceived += (l, p, i, t) => QueryReceived?.Invoke(l, p, i, t);
        link.ShareReceived += (l, s, st, d) => ShareReceived?.Invoke(l, s, st, d);
        link.Disconnected += l =>
        {
            // Serial and network links are both keyed by their PortName, so this removes the right
            // entry.
            lock (gate) links.Remove(l.PortName);
            // Ports dropped for not answering HELLO never raise BoardDisconnected.
            if (Volatile.Read(ref announced) == 1) BoardDisconnected?.Invoke(l);
        };
        if (link.Info is not null) Announce(link);
        // Likewise a link that closed before its Disconnected handler was attached.
        if (!link.IsOpen) lock (gate) links.Remove(name);

        _ = Task.Run(async () =>
        {
            // HELLO is requested once a second for up to 5 s, so about five attempts.
            var until = DateTime.UtcNow + HelloTimeout;
            while (link.Info is null && link.IsOpen && DateTime.UtcNow < until)
            {
                link.Send(Packets.HelloRequest());
                await Task.Delay(1000);
            }
            if (link.Info is null)
            {
                Debug?.Invoke($"{name}: no HELLO, not a GI 275 board (native firmware)");
                // Network peers aren't put on the skip list; their name carries the remote
                // endpoint and changes per connection.
                if (!link.IsNetwork) lock (gate) notBoard[name] = DateTime.UtcNow + RetryNotBoard;
                link.Close();
            }
        });
    }

    /// <summary>
    /// Listen for applications that dial in. Preferably v6 dual-stack, so a client reaching us as
    /// ::1 works the same as one using 127.0.0.1. Falls back to v4 where v6 won't hand over a
    /// dual-stack socket.
    /// </summary>
    public bool StartNetwork(int port = NetworkPort)
    {
        try
        {
            try
            {
                listener = new TcpListener(IPAddress.IPv6Any, port);
                // Must be set before Start; where dual-stack v6 isn't available, a SocketException
                // leads to the v4 path.
                listener.Server.DualMode = true;
                listener.Start();
            }
            catch (SocketException)
            {
                // No dual-stack v6 here; fall back to v4.
                listener?.Stop();
                listener = new TcpListener(IPAddress.Any, port);
                listener.Start();
            }
        }
        catch (Exception ex)
        {
            Debug?.Invoke($"network: can't listen on {port} ({ex.Message})");
            listener = null;  // a later listener.Stop() must not crash the host
            return false;
        }

        new Thread(() =>
        {
            // Ends when Dispose nulls listener; Stop then makes AcceptSocket throw, and the filter
            // below exits.
            while (listener is not null)
            {
                try
                {
                    var link = new BoardLink(listener.AcceptSocket());
                    Debug?.Invoke($"{link.PortName}: app connected, asking HELLO");
                    Attach(link, link.PortName);
                }
                catch (Exception) when (listener is null) { break; }
                catch (Exception ex) { Debug?.Invoke("network: " + ex.Message); }
            }
        })
        { IsBackground = true, Name = "Torlania network" }.Start();
        return true;
    }

    public void Dispose()
    {
        var l = listener;
        // Cleared before Stop so the accept thread sees null when AcceptSocket throws and exits
        // quietly.
        listener = null;
        try { l?.Stop(); } catch { }
        timer.Dispose();
        List<BoardLink> all;
        // Snapshot under the lock, closed outside it: each Close raises Disconnected, whose
        // handler takes gate to remove the link.
        lock (gate) { disposed = true; all = links.Values.ToList(); }
        foreach (var l2 in all) l2.Close();
    }
}
