using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace Hub.Tests;

/// <summary>A scratch settings home: AppSettings.Folder follows XDG_CONFIG_HOME (then HOME) on Linux.</summary>
public static class TestHome
{
    public static string Fresh()
    {
        var dir = Directory.CreateTempSubdirectory("hubtest").FullName;
        Environment.SetEnvironmentVariable("HOME", dir);
        // GetFolderPath gives "" for a folder that doesn't exist, so it is made here.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(dir, ".config")).FullName);
        if (!Torlania.AppSettings.FilePath.StartsWith(dir)) throw new InvalidOperationException("settings not in " + dir);
        return dir;
    }
}

/// <summary>A phone app on TCP 49275: COBS frames with CRC-16/CCITT-FALSE (low byte first), answers
/// HelloReq with a Hello, and keeps every packet the hub sends.</summary>
public sealed class TestApp : IDisposable
{
    readonly Stream io;
    readonly List<byte[]> got = new();
    readonly Dictionary<int, List<byte[]>> docParts = new();
    public readonly List<(int Doc, int Rev, int Ack, string Json)> Docs = new();
    readonly string serial, profile;

    public TestApp(string serial = "APP1", string profile = "phone", bool hello = true, int port = 49275)
        : this(new TcpClient("127.0.0.1", port).GetStream(), serial, profile, hello) { }

    /// <summary>The same peer over any stream, e.g. a USB board on a pseudo-terminal's master side.</summary>
    public TestApp(Stream io, string serial, string profile, bool hello = true)
    {
        this.io = io; this.serial = serial; this.profile = profile;
        new Thread(() => Read(hello)) { IsBackground = true }.Start();
        // As a real app, speak only once the hub has taken the Hello (its first packet after it).
        if (hello && WaitFor(p => p[0] != 1) is null) throw new TimeoutException("the hub took no Hello");
    }

    /// <summary>Every packet received since the last Clear, in order.</summary>
    public byte[][] Packets { get { lock (got) return got.ToArray(); } }
    public void Clear() { lock (got) { got.Clear(); Docs.Clear(); } }

    public byte[]? WaitFor(Func<byte[], bool> match, int ms = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        do
        {
            if (Packets.FirstOrDefault(match) is { } p) return p;
            Thread.Sleep(20);
        } while (DateTime.UtcNow < until);
        return null;
    }

    /// <summary>The first value of an id (Values or Values16) meeting the test, or null.</summary>
    public float? Value(int id, Func<float, bool>? ok = null, int ms = 10000)
    {
        float? v = null;
        WaitFor(p => Vals(p).TryGetValue(id, out var x) && (ok?.Invoke(x) ?? true) && (v = x) != null, ms);
        return v;
    }

    /// <summary>The first complete shared document meeting the test, or null.</summary>
    public (int Doc, int Rev, int Ack, string Json)? Doc(int doc, Func<(int Doc, int Rev, int Ack, string Json), bool>? ok = null, int ms = 10000)
    {
        (int, int, int, string)? d = null;
        WaitFor(_ => { lock (got) d = Docs.FirstOrDefault(x => x.Doc == doc && (ok?.Invoke(x) ?? true)); return d?.Item4 != null; }, ms);
        return d?.Item4 != null ? d : null;
    }

    /// <summary>Ids to values of a Values (16) or Values16 (24) packet; empty for any other.</summary>
    public static Dictionary<int, float> Vals(byte[] p)
    {
        var d = new Dictionary<int, float>();
        int w = p[0] == 16 ? 5 : p[0] == 24 ? 6 : 0;
        for (var o = 1; w > 0 && o + w <= p.Length; o += w)
            d[w == 5 ? p[o] : BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(o))] =
                BinaryPrimitives.ReadSingleLittleEndian(p.AsSpan(o + w - 4));
        return d;
    }

    /// <summary>The text of a Text packet (17) for this id, else null.</summary>
    public static string? Text(byte[] p, int id) =>
        p.Length >= 2 && p[0] == 17 && p[1] == id ? Encoding.ASCII.GetString(p, 2, p.Length - 2) : null;

    public void Event(int command, int delta) =>
        Send([32, (byte)command, (byte)delta, (byte)(delta >> 8)]);

    public void Share(int doc, int seq, string json) =>
        Send([37, (byte)doc, (byte)seq, (byte)(seq >> 8), 0, 1, .. Encoding.UTF8.GetBytes(json)]);

    /// <summary>Sends a query and returns the answer's data, joined from its fragments; null if none came.</summary>
    public byte[]? Ask(int kind, int id, params string[] args)
    {
        Send([35, (byte)kind, (byte)id, (byte)(id >> 8), .. Encoding.ASCII.GetBytes(string.Join("\n", args))]);
        bool Mine(byte[] p) => p[0] == 23 && p.Length >= 5 && (p[1] | p[2] << 8) == id;
        if (WaitFor(p => Mine(p) && p[3] == p[4] - 1, 10000) is null) return null;
        return Packets.Where(Mine).SelectMany(p => p[5..]).ToArray();
    }

    public void Send(byte[] payload)
    {
        var body = payload.Concat(BitConverter.GetBytes(Crc(payload))).ToArray();
        var o = new List<byte> { 0, 0 };
        int at = 1;
        foreach (var b in body)
        {
            if (b != 0) o.Add(b);
            if (b == 0 || o.Count - at == 255) { o[at] = (byte)(o.Count - at); at = o.Count; o.Add(0); }
        }
        o[at] = (byte)(o.Count - at);
        o.Add(0);
        lock (io) io.Write(o.ToArray());
    }

    static ushort Crc(byte[] p)
    {
        ushort c = 0xFFFF;
        foreach (var b in p)
            for (int i = 0, x = c ^ b << 8; i < 8; i++, x = c)
                c = (ushort)((x & 0x8000) != 0 ? x << 1 ^ 0x1021 : x << 1);
        return c;
    }

    void Read(bool hello)
    {
        var s = io;
        var frame = new List<byte>();
        var buf = new byte[4096];
        try
        {
            for (int n; (n = s.Read(buf)) > 0;)
                foreach (var b in buf[..n])
                    if (b != 0) frame.Add(b);
                    else if (frame.Count > 0) { Got(Decode(frame), hello); frame.Clear(); }
        }
        catch (Exception) { }
        Closed = true;
    }

    /// <summary>The hub hung up (or the socket failed).</summary>
    public bool Closed { get; private set; }

    static byte[]? Decode(List<byte> f)
    {
        var d = new List<byte>();
        for (int p = 0; p < f.Count;)
        {
            int code = f[p++];
            if (p + code - 1 > f.Count) return null;
            d.AddRange(f.Skip(p).Take(code - 1)); p += code - 1;
            if (code != 255 && p < f.Count) d.Add(0);
        }
        var payload = d.Take(d.Count - 2).ToArray();
        return d.Count >= 3 && Crc(payload) == (d[^2] | d[^1] << 8) ? payload : null;
    }

    void Got(byte[]? p, bool hello)
    {
        if (p is null) return;   // a bad frame: the tests look for what should have come
        if (p[0] == 1 && hello)
        {
            var h = new byte[44];
            h[0] = 2; h[1] = 1;
            Encoding.ASCII.GetBytes(serial).CopyTo(h, 3);
            Encoding.ASCII.GetBytes("app 1.0").CopyTo(h, 16);
            Encoding.ASCII.GetBytes(profile).CopyTo(h, 32);
            Send(h);
        }
        lock (got)
        {
            got.Add(p);
            if (p[0] != 36 || p.Length < 10) return;
            var parts = docParts.TryGetValue(p[1], out var l) && p[8] > 0 ? l : docParts[p[1]] = new();
            parts.Add(p);
            if (p[8] == p[9] - 1)
                Docs.Add((p[1], (int)BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(2)),
                    BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(6)),
                    Encoding.UTF8.GetString(parts.SelectMany(x => x[10..]).ToArray())));
        }
    }

    public void Dispose() => io.Dispose();
}
