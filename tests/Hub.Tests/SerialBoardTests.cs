using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using Torlania;
using Xunit;

namespace Hub.Tests;

/// <summary>USB serial boards, found by BoardManager's scan and streamed to by HubService
/// as App builds it, with the demo simulator.</summary>
public sealed class SerialBoardTests : IDisposable
{
    /// <summary>A USB board's port: a pseudo-terminal whose slave is reached as /dev/ttyUSB9x, so
    /// BoardManager's /dev scan finds it. The test plays the board on the master side.</summary>
    sealed class Pty : IDisposable
    {
        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int poll(ref long fd, uint n, int ms);   // struct pollfd: int fd, short events, revents

        static int next = 90;
        readonly int fd;
        public readonly string Path;
        public readonly FileStream Master;

        public Pty()
        {
            fd = posix_openpt(0x102);                                          // O_RDWR | O_NOCTTY
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0) throw new IOException("no pty");
            var slave = Marshal.PtrToStringAnsi(ptsname(fd))!;
            Master = new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 0);
            // A name is never used twice: a hub disposed mid-scan may still open what it listed.
            for (; ; next++)
                try { File.CreateSymbolicLink(Path = "/dev/ttyUSB" + next++, slave); break; }
                catch (IOException) when (next < 199) { }
        }

        /// <summary>The port's opener has closed it (POLLHUP on the master once the slave was open).</summary>
        public bool Hung { get { long p = (uint)fd | 0x10L << 32; poll(ref p, 1, 0); return (p >> 48 & 0x10) != 0; } }

        public void Dispose() { File.Delete(Path); Master.Dispose(); }
    }

    readonly List<string> log = new();
    HubService hub;
    readonly List<IDisposable> ends = new();

    public SerialBoardTests()
    {
        TestHome.Fresh();
        var settings = AppSettings.Load();
        settings.UseDemo = true;
        hub = new HubService(settings);
        hub.Log += m => { lock (log) log.Add(m); };
    }

    public void Dispose() { hub.Dispose(); ends.ForEach(e => e.Dispose()); }

    (Pty, TestApp) Board(string serial, bool hello = true)
    {
        var pty = new Pty();
        var board = new TestApp(pty.Master, serial, "", hello);
        ends.Add(pty); ends.Add(board);
        return (pty, board);
    }

    bool Logged(Func<string, bool> ok) { lock (log) return log.Any(ok); }

    static bool Until(Func<bool> ok, int ms = 10000)
    {
        for (var until = DateTime.UtcNow.AddMilliseconds(ms); !ok(); Thread.Sleep(50))
            if (DateTime.UtcNow > until) return false;
        return true;
    }

    [Fact]
    public void Board_IsFoundGreetedAndStreamedIdsUpTo255_AndItsEventsReachTheSimulator()
    {
        var (pty, board) = Board("USB1");
        Assert.NotNull(board.WaitFor(p => p[0] == 1, 10000));                  // HelloReq from the scan
        Assert.True(Until(() => hub.Boards.Count == 1));
        var view = hub.Boards[0];
        Assert.Equal(("USB1", false, "Board", pty.Path), (view.Serial, view.IsRemote, view.Kind, view.Port));

        Assert.Equal(0f, board.Value(80));                                         // the start page, PFD
        Assert.Equal(255f, board.Value(81));                                       // brightness
        Assert.NotNull(board.WaitFor(p => TestApp.Text(p, 86) == "c172sp"));      // profile, from the demo aircraft
        Assert.Equal(50f, board.Value(11));                                        // the demo's heading bug
        var beat = board.Value(87)!.Value;
        Assert.NotNull(board.Value(87, v => v >= beat + 4));                       // the heartbeat moves on, over a full round

        board.Event(2, 10);                                                        // HdgBug +10
        Assert.NotNull(board.Value(11, v => v == 60f));                            // DemoSim took HEADING_BUG_SET
        // A serial board gets no wide values, lists, flight plan, shared documents or Pro key.
        Assert.DoesNotContain(board.Packets, p => p[0] is 18 or 19 or 20 or 21 or 22 or 24 or 36 or 38 or 39
            || TestApp.Text(p, 200) != null);
    }

    /// <summary>A host's token store that takes a second to answer, as a keychain may, while the
    /// hub starts.</summary>
    sealed class SlowTokens : ITokenStore
    {
        public string Load() { Thread.Sleep(1000); return null!; }
        public void Save(string token) { }
        public void Clear() { }
    }

    [Fact]
    public void BoardPluggedInBeforeTheStart_AnsweringAtOnce_IsConnected()
    {
        hub.Dispose();
        var pty = new Pty();
        ends.Add(pty);
        var plugged = Task.Run(() => new TestApp(pty.Master, "USB4", ""));       // answers HelloReq at once
        var settings = AppSettings.Load();
        settings.UseDemo = true;
        hub = new HubService(settings, new SlowTokens());
        var board = plugged.Result;                                                // the hub took its Hello
        ends.Add(board);
        Assert.True(Until(() => hub.Boards.Count == 1));
        Assert.Equal(0f, board.Value(80));                                         // the start page
        Assert.Equal(50f, board.Value(11));                                        // and the stream
    }

    [Fact]
    public void SilentPort_IsClosedAndLeftAlone_BoardThatGoesAway_IsDisconnected()
    {
        var (quiet, silent) = Board("-", hello: false);
        var (_, board) = Board("USB2");
        Assert.True(Until(() => hub.Boards.Count == 1));
        Assert.Equal("USB2", hub.Boards[0].Serial);
        board.Dispose();                                                           // the cable is pulled
        Assert.True(Until(() => hub.Boards.Count == 0, 5000));
        Assert.True(Until(() => Logged(m => m.EndsWith(" disconnected")), 3000));

        Assert.NotNull(silent.WaitFor(p => p[0] == 1, 10000));                 // asked HELLO...
        Assert.True(Until(() => quiet.Hung, 15000));                           // ...then closed after ~5 s
        Assert.InRange(silent.Packets.Length, 3, 7);                               // about once a second
        Assert.False(Until(() => !quiet.Hung, 5000));                              // not opened again by later scans
    }

    [Fact]
    public void BadCrcFrame_IsDroppedAndCounted_TheNextFrameIsRead()
    {
        var (pty, board) = Board("USB3");
        Assert.True(Until(() => hub.Boards.Count == 1));
        Assert.Equal(50f, board.Value(11));
        // An Event HdgBug +50 whose CRC bytes (12 34) do not match, then a good HdgBug +5.
        lock (pty.Master) pty.Master.Write([0, 4, 32, 2, 50, 3, 0x12, 0x34, 0]);
        board.Event(2, 5);
        Assert.NotNull(board.Value(11, v => v == 55f));                            // not 100 or 105
        Assert.Equal(1, hub.Boards[0].Link.BadFrames);
    }
}
