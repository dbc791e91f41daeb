using System.IO.Ports;
using System.Net.Sockets;
using Torlania.Protocol;

namespace Torlania.Boards;

/// <summary>
/// One COBS link with a board, either a serial port or a TCP client. Reads frames on a worker
/// thread. Events fire on that thread; marshal yourself.
/// </summary>
public sealed class BoardLink : IDisposable
{
    public const int Baud = 230400;

    /// <summary>
    /// Bytes past 600 without a zero delimiter are dropped, so the buffer stays bounded; the
    /// cut-short frame still goes to Decode.
    /// </summary>
    private const int MaxFrameBytes = 600;

    private readonly SerialPort? port;
    private readonly Socket? socket;
    private readonly Stream stream;
    private readonly Thread reader;
    /// <summary>
    /// Volatile because the reader thread, senders and Close all read it without a lock.
    /// </summary>
    private volatile bool closed;
    private int closing;   // 1 once a Close has begun
    private long framesSent, bytesSent;

    public string PortName { get; }
    public bool IsNetwork => socket is not null;
    /// <summary>DateTime.UtcNow when this link was opened.</summary>
    public DateTime ConnectedAt { get; } = DateTime.UtcNow;
    public Hello? Info { get; private set; }
    public Status? LastStatus { get; private set; }
    public DateTime LastHeard { get; private set; }
    public long FramesSent => Interlocked.Read(ref framesSent);
    public long BytesSent => Interlocked.Read(ref bytesSent);

    public event Action<BoardLink, Hello>? HelloReceived;
    public event Action<BoardLink, Status>? StatusReceived;
    public event Action<BoardLink, BoardEvent>? EventReceived;
    /// <summary>A complete flight plan loaded onto the board (multi-packet, already reassembled).</summary>
    public event Action<BoardLink, List<Sim.PlanPoint>>? FlightPlanReceived;
    /// <summary>The board is looking something up (query kind, request id, then the arguments).</summary>
    public event Action<BoardLink, int, int, string[]>? QueryReceived;
    /// <summary>A share frame arrived (document, sequence, JSON).</summary>
    public event Action<BoardLink, int, int, byte[]>? ShareReceived;
    public event Action<BoardLink>? Disconnected;

    public int BadFrames { get; private set; }
    public string? ReadError { get; private set; }

    private readonly object sendLock = new();
    private readonly FlightPlanReader planIn = new();
    private readonly ShareReader shareIn = new();

    /// <summary>A serial board.</summary>
    public BoardLink(string portName)
    {
        PortName = portName;
        port = new SerialPort(portName, Baud)
        {
            DtrEnable = false, RtsEnable = false,
            ReadTimeout = 200, WriteTimeout = 500,
        };
        port.Open();
        stream = port.BaseStream;
        reader = new Thread(ReadLoop) { IsBackground = true, Name = "Torlania " + portName };
        reader.Start();
    }

    /// <summary>An app that dialled in over TCP. PortName carries the address so logs say where it came from.</summary>
    public BoardLink(Socket client)
    {
        socket = client;
        socket.NoDelay = true; // switch toggles matter
        // A timed-out socket read surfaces as an IOException wrapping SocketError.TimedOut, which
        // the read loop treats as idle.
        socket.ReceiveTimeout = 200;
        PortName = "Wi-Fi " + client.RemoteEndPoint;
        // ownsSocket: true, so disposing the stream in Close also closes the socket.
        stream = new NetworkStream(client, ownsSocket: true);
        reader = new Thread(ReadLoop) { IsBackground = true, Name = "Torlania " + PortName };
        reader.Start();
    }

    public bool IsOpen => !closed;

    public void Send(byte[] payload)
    {
        // Sending on a closed link does nothing.
        if (closed) return;
        var framed = Frames.Encode(payload);
        // A write failure on an open link closes it; once closed, the exception reaches the
        // caller.
        try
        {
            // Senders on different threads must not interleave the bytes of two frames. The
            // counters move only after a write succeeds.
            lock (sendLock) stream.Write(framed, 0, framed.Length);
            Interlocked.Increment(ref framesSent);
            Interlocked.Add(ref bytesSent, framed.Length);
        }
        catch when (!closed) { Close(); }
    }

    private void ReadLoop()
    {
        var buf = new byte[4096];
        var frame = new List<byte>(512);
        while (!closed)
        {
            int n;
            try
            {
                n = stream.Read(buf, 0, buf.Length);
                // A zero read ends the loop only for a socket; on serial it just means no data
                // yet.
                if (n == 0 && socket is not null) break; // peer hung up
            }
            catch (TimeoutException) { continue; }      // ReadTimeout, the stream version
            catch (IOException ex) when (ex.InnerException is SocketException s && s.SocketErrorCode == SocketError.TimedOut)
            { continue; }                                // ReceiveTimeout, the socket version. Loop and check closed
            catch (Exception ex) { ReadError = ex.GetType().Name + ": " + ex.Message; break; }

            for (int i = 0; i < n; i++)
            {
                byte b = buf[i];
                // Zero is the COBS delimiter; back-to-back zeros give an empty frame, which is
                // skipped.
                if (b != 0)
                {
                    if (frame.Count < MaxFrameBytes) frame.Add(b);
                    continue;
                }
                if (frame.Count > 0)
                {
                    // A null or empty decode counts as a bad frame and is not dispatched.
                    byte[]? payload = Frames.Decode(frame.ToArray());
                    if (payload is { Length: > 0 })
                    {
                        // A throwing handler is recorded in ReadError but doesn't stop the reader.
                        try { Dispatch(payload); }
                        catch (Exception ex) { ReadError = "handler: " + ex.Message; }
                    }
                    else BadFrames++;
                }
                // Cleared after every delimiter, whatever the outcome, so one bad frame doesn't
                // spill into the next.
                frame.Clear();
            }
        }
        // Reached on hang-up or read error; if Close already ran, this returns at once.
        Close();
    }

    private void Dispatch(byte[] p)
    {
        // Updated for any non-empty frame, even one of an unknown type or one that fails to parse.
        LastHeard = DateTime.UtcNow;
        // Types not listed here are ignored.
        switch ((PacketType)p[0])
        {
            case PacketType.Hello:
                if (Packets.ParseHello(p) is { } h) { Info = h; HelloReceived?.Invoke(this, h); }
                break;
            case PacketType.Status:
                if (Packets.ParseStatus(p) is { } s) { LastStatus = s; StatusReceived?.Invoke(this, s); }
                break;
            case PacketType.Event:
                if (Packets.ParseEvent(p) is { } e) EventReceived?.Invoke(this, e);
                break;
            case PacketType.FlightPlanLoad:
                if (planIn.Add(p) is { } plan) FlightPlanReceived?.Invoke(this, plan);
                break;
            case PacketType.Query:
                if (NavQuery.Parse(p) is var (kind, id, args)) QueryReceived?.Invoke(this, kind, id, args);
                break;
            case PacketType.Share:
                if (shareIn.Add(p) is var (doc, seq, json)) ShareReceived?.Invoke(this, doc, seq, json);
                break;
        }
    }

    public void Close()
    {
        // Only the first of the reader, a sender and the manager closing at once goes on.
        if (Interlocked.Exchange(ref closing, 1) == 1) return;
        // Set before disposing, so the reader's resulting read error ends in a Close that returns
        // early.
        closed = true;
        // Fires on whichever thread called Close: the reader, a sender or the manager. It fires
        // first, because closing a serial port whose device went away mid-write can wait for ever.
        Disconnected?.Invoke(this);
        try { port?.Close(); } catch { }
        try { stream.Dispose(); } catch { }
    }

    public void Dispose() => Close();
}
