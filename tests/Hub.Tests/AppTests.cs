/*
 * Exercises the hub through its Wi-Fi app link with the demo simulator as the source. Each test
 * builds a HubService from freshly loaded settings, opens one or more TestApp links, and then
 * waits for the expected effect: stream packets, shared documents, log lines or the saved settings
 * file. The constructor copies every log line into a locked list, so that Until and Logged can
 * poll it from the test thread while the hub raises events on its own threads. Waits poll with a
 * timeout, and fixed sleeps appear only where a test must show that something did not arrive or
 * arrived just once.
 */
using System.Text;
using System.Text.Json.Nodes;
using Torlania.Protocol;
using Torlania.Sim;
using Torlania;
using Xunit;

namespace Hub.Tests;

/// <summary>Apps over Wi-Fi with the demo simulator, through HubService as App builds it.</summary>
public sealed class AppTests : IDisposable
{
    /// <summary>
    /// Filled from the hub's threads and read from the test thread, so every access takes its lock.
    /// </summary>
    readonly List<string> log = new();
    readonly HubService hub;

    public AppTests()
    {
        // Runs before AppSettings.Load, so the load and every later save (several tests read
        // AppSettings.FilePath) use the home this test starts from.
        TestHome.Fresh();
        var settings = AppSettings.Load();
        // Set before the hub is built, so it starts on the demo, and the expected values below
        // (heading 50, LIML, the demo title) come from the demo.
        settings.UseDemo = true;
        hub = new HubService(settings);
        // The handler is attached only after construction. A port clash logged during construction
        // is still caught on the next line because a new watcher is handed the recent lines, as
        // ActivityLog_ALateWatcherGetsTheLast100Lines shows.
        hub.Log += m => { lock (log) log.Add(m); };
        // Another run holding the fixed ports would answer these tests in this hub's place.
        if (Logged("is in use", 0) is { } busy) { hub.Dispose(); throw new InvalidOperationException(busy); }
    }

    public void Dispose() => hub.Dispose();

    /// <summary>
    /// Polls every 20 ms and returns false once the deadline has passed. The deadline is checked
    /// only after a failed call, so even with ms 0 the condition is tried at least once.
    /// </summary>
    static bool Until(Func<bool> ok, int ms = 5000)
    {
        for (var until = DateTime.UtcNow.AddMilliseconds(ms); !ok(); Thread.Sleep(20))
            if (DateTime.UtcNow > until) return false;
        return true;
    }

    /// <summary>
    /// Returns the newest matching line (LastOrDefault), or null on timeout. m is assigned inside
    /// the lambda under the lock, so the returned line is the one that made the wait succeed.
    /// </summary>
    string? Logged(string part, int ms = 5000)
    {
        string? m = null;
        Until(() => { lock (log) return (m = log.LastOrDefault(x => x.Contains(part))) != null; }, ms);
        return m;
    }

    /// <summary>
    /// A packet matches on its first byte, and if text is given, also when its ASCII decoding
    /// contains text anywhere.
    /// </summary>
    static bool Has(TestApp app, byte type, string? text = null) =>
        app.WaitFor(p => p[0] == type && (text is null || Encoding.ASCII.GetString(p).Contains(text))) != null;

    [Fact]
    public void Connect_HelloMakesABoardThatGetsTheWholeStream()
    {
        var changed = 0;
        hub.BoardsChanged += () => changed++;
        // Every log line now costs 40 ms on the logging thread, and the whole stream below must
        // still arrive within the usual waits.
        hub.Log += _ => Thread.Sleep(40);              // a watcher as slow as a log file
        using var a = new TestApp("A1");
        using var b = new TestApp("B2");
        foreach (var app in new[] { a, b })
        {
            // The first packet whose type byte is not 1 must already carry value 80.
            var first = app.WaitFor(p => p[0] != 1)!;
            Assert.Equal(0f, TestApp.Vals(first)[80]);                    // the start page, PFD
            Assert.Equal(255f, app.Value(81));                             // brightness
            Assert.NotNull(app.WaitFor(p => TestApp.Text(p, 86) == "c172sp"));   // from "Demo Cessna 172SP"
            Assert.NotNull(app.WaitFor(p => TestApp.Text(p, 200) == ""));       // no Pro here
            // Documents 1 through 9 must each reach every app, not only the first app to connect.
            Assert.All(Enumerable.Range(1, 9), d => Assert.NotNull(app.Doc(d)));
            Assert.NotNull(app.WaitFor(p => p[0] == 16 && TestApp.Vals(p).ContainsKey(9)));     // heading
            Assert.NotNull(app.WaitFor(p => p[0] == 24 && TestApp.Vals(p).ContainsKey(258)));   // a wide id
            Assert.NotNull(app.WaitFor(p => TestApp.Text(p, 120) == "LIML"));
            Assert.NotNull(app.Value(87, v => v >= 2));                    // the heartbeat moves on
            Assert.True(Has(app, 18, "LIME") && Has(app, 19, "AZA123") && Has(app, 38, "I-BLUE")
                && Has(app, 20, "SRN") && Has(app, 21, "Milan Linate"));
        }
        // Compared after sorting, because the boards come up in no fixed order.
        Assert.Equal(["A1", "B2"], hub.Boards.Select(v => v.Serial).Order());
        Assert.All(hub.Boards, v => Assert.Equal("127.0.0.1", v.Address));   // not "[" from "[::ffff:127.0.0.1]:port"
        Assert.True(changed > 0);
        // The second app to connect is numbered #2.
        Assert.NotNull(Logged("GI 275 #2 connected on Wi-Fi"));
    }

    [Fact]
    public void Controls_GoToTheDemoOrToTheSharedLighting()
    {
        using var a = new TestApp("A1");
        using var b = new TestApp("B2");
        // The demo's heading bug starts at 50, and HdgBug 5 moves it by 5, so the stream must come
        // back with 55 and the log must name 55.
        Assert.Equal(50f, a.Value(11));
        a.Event((int)Command.HdgBug, 5);
        Assert.NotNull(a.Value(11, v => v == 55));                         // the demo's heading bug, back in the stream
        Assert.NotNull(Logged("heading bug 055°  [HEADING_BUG_SET 55]"));

        // A lighting command from app a changes shared document 1. App b sees it at revision 1,
        // and 40 becomes the fraction 0.4 both in the document and in stream value 89.
        a.Event((int)Command.LightFlood, 40);
        Assert.NotNull(b.Doc(1, d => d.Rev == 1 && d.Json.Contains("\"flood\":0.4")));
        Assert.Equal(0.4f, b.Value(89));
        Assert.Equal(0.35f, a.Value(109));                                 // the other lamps at their defaults
        Assert.NotNull(Logged("panel lighting flood 40 %, for every app"));

        // A command the demo has no value for is only logged.
        a.Event((int)Command.DgTurn, 0);
        Assert.NotNull(Logged("DgTurn 0 (no simulator value to change)"));
    }

    [Fact]
    public void SharedDocuments_PatchAckRelaySave_AndTheHubsOwn()
    {
        using var a = new TestApp("A1");
        using var b = new TestApp("B2");
        // Waits for b to hold document 3, so that the next revision it sees comes from a's patch.
        Assert.NotNull(b.Doc(3));
        a.Share(3, 7, "{\"dist\":\"km\"}");
        // The sender gets its own request number back as Ack, and the other app sees Ack 0 for the
        // same revision.
        Assert.NotNull(a.Doc(3, d => d is { Rev: 1, Ack: 7 } && d.Json == "{\"dist\":\"km\"}"));
        Assert.NotNull(b.Doc(3, d => d is { Rev: 1, Ack: 0 } && d.Json.Contains("km")));
        Assert.True(Until(() => File.ReadAllText(AppSettings.FilePath).Contains("\"km\"")));

        // Cleared so the next wait can't match the earlier revision 1 packet.
        a.Clear();
        // A patch with an out-of-domain value is still acknowledged, but the revision stays 1 and
        // the hub's copy stays unchanged.
        a.Share(3, 8, "{\"dist\":\"miles\",\"speed\":\"kt\"}");           // out of domain, unknown field
        Assert.NotNull(a.Doc(3, d => d is { Rev: 1, Ack: 8 }));
        Assert.Equal("{\"dist\":\"km\"}", Encoding.UTF8.GetString(hub.Shared.Get(3).Json));

        // A patch of several parts is joined before it is applied.
        var ticks = "{" + string.Join(",", Enumerable.Range(0, 12).Select(i => $"\"c172/before start/item {i:00}\":true")) + "}";
        // SharedDocs.Share splits the twelve-entry patch into several packets, and b must see the
        // whole result as one revision.
        foreach (var p in SharedDocs.Share(7, 9, Encoding.UTF8.GetBytes(ticks))) a.Send(p);
        Assert.NotNull(b.Doc(7, d => d.Rev == 1 && d.Json.Contains("item 11")));

        // A change made by the hub itself raises the revision to 2 for every app and is logged
        // with the hub as its source.
        hub.Share(3, new JsonObject { ["alt"] = "m" });
        Assert.NotNull(b.Doc(3, d => d.Rev == 2 && d.Json.Contains("\"alt\":\"m\"")));
        Assert.NotNull(Logged("Hub: units alt m, for every app"));
    }

    [Fact]
    public void FlightPlan_FromAnAppIsLogged_ShortClears_Kind11SaysUnsupported()
    {
        using var a = new TestApp("A1");
        PlanPoint[] plan = [new("LIML", 0, 45.4451, 9.2767, 353), new("LIN", 1, 45.4333, 9.2833), new("LIME", 0, 45.6689, 9.7003, 782)];
        foreach (var p in Packets.FlightPlan(plan, PacketType.FlightPlanLoad)) a.Send(p);
        Assert.EndsWith(": LIML to LIME, 3 waypoints", Logged("Flight plan from Wi-Fi "));
        // A plan of one point counts as clearing the plan rather than loading it.
        foreach (var p in Packets.FlightPlan(plan[..1], PacketType.FlightPlanLoad)) a.Send(p);
        Assert.NotNull(Logged(": cleared"));
        // Question kind 11 reports how the last plan went: the state and the source, separated by
        // newlines.
        Assert.Equal("unsupported\ndemo\n", Encoding.ASCII.GetString(a.Ask(11, 1)!));
        Assert.NotNull(Logged("Flight plan to demo: Unsupported"));
    }

    [Fact]
    public void NavigationQuestions_AllAnswered_OnceEvenWhenEmpty()
    {
        using var a = new TestApp("A1");
        // Reads a list answer: byte 0 is the count and each entry takes 21 bytes from offset 1,
        // with a NUL-padded 8-byte ident at its start. With a count of 3, the idents are read at
        // offsets 1, 22 and 43.
        string Idents(byte[] w) => string.Join(",", Enumerable.Range(0, w[0]).Select(i => Encoding.ASCII.GetString(w, 1 + i * 21, 8).TrimEnd('\0')));
        Assert.Equal("LIME", Idents(a.Ask(1, 1, "lime")!));
        Assert.Equal("D|0|ORIO1A\nA|0|ORIO2B\nP|0|ILS 28\nP|1|RNAV 10", Encoding.ASCII.GetString(a.Ask(2, 2, "LIME")!));
        Assert.Equal("ORA01,ORA02,ARB02", Idents(a.Ask(3, 3, "LIME", "D", "0", "RW28", "ARB02")!));
        Assert.Equal("LIML,LIN,LIME", Idents(a.Ask(4, 4)!));
        Assert.Equal("ORA01,BG280", Idents(a.Ask(9, 5, "45.70", "9.80", "5")!));
        Assert.Equal("E|ARB02\nR|RW10\nR|RW28", Encoding.ASCII.GetString(a.Ask(10, 6, "LIME", "D", "0")!));

        hub.Airspaces.Set([new Airspace(1, "MILANO CTR", 4, 0, 2500, 0, 0, [(45.3, 9.1), (45.6, 9.1), (45.6, 9.4), (45.3, 9.4)])]);
        var around = a.Ask(5, 7, "45.45", "9.27")!;
        // The airspace answer begins with a little-endian 16-bit count.
        Assert.Equal(1, around[0] | around[1] << 8);
        Assert.Contains("MILANO CTR", Encoding.ASCII.GetString(around));

        // Unknown kinds and bad arguments: exactly one empty answer each.
        foreach (var (kind, id, args) in new[] { (99, 8, new[] { "x" }), (5, 9, new[] { "north" }), (3, 10, new[] { "LIME", "D", "7" }) })
        {
            Assert.Empty(a.Ask(kind, id, args)!);
            // Leaves time for a duplicate answer to arrive before checking that exactly one type
            // 23 packet carries this question's id in byte 1.
            Thread.Sleep(200);
            Assert.Single(a.Packets, p => p[0] == 23 && p[1] == id);
        }
    }

    [Fact]
    public void BoardSettings_ApplySendsTheChange_IdentifySendsTheName()
    {
        using var a = new TestApp("A1");
        Assert.NotNull(a.WaitFor(p => TestApp.Text(p, 86) == "c172sp"));
        var board = hub.Boards.Single();
        board.Settings.Brightness = 100;
        board.Settings.Profile = "sr22";
        board.Settings.StartPage = Page.HSI;
        // With true, the change is also saved, as the settings file check below shows.
        hub.Apply(board, true);
        Assert.Equal(1f, a.Value(80, v => v == 1));
        Assert.Equal(100f, a.Value(81, v => v == 100));
        Assert.NotNull(a.WaitFor(p => TestApp.Text(p, 86) == "sr22"));
        Assert.Equal("sr22", board.ActiveProfile);
        Assert.Contains("\"sr22\"", File.ReadAllText(AppSettings.FilePath));
        a.Clear();
        // With false, the current settings are still resent to the app.
        hub.Apply(board, false);                            // no change: sent again all the same
        Assert.Equal(100f, a.Value(81));
        Assert.NotNull(a.WaitFor(p => TestApp.Text(p, 86) == "sr22"));

        hub.Identify(board);
        // Identify sends a type 3 packet with subtype 5 followed by the board's name.
        Assert.NotNull(a.WaitFor(p => p[0] == 3 && p[1] == 5 && Encoding.ASCII.GetString(p, 2, p.Length - 2) == "GI 275 #1"));
    }

    [Fact]
    public void SwitchingSimulators_SwapsTheSource_AndTheStreamCarriesOn()
    {
        using var a = new TestApp("A1");
        var changed = 0;
        hub.SimChanged += () => changed++;
        // While the demo runs, choosing a simulator only records the choice and raises no
        // SimChanged.
        hub.UseSimulator("xplane");                         // while the demo runs: only saved
        Assert.Equal(("Demo", 0), (hub.Sim.Name, changed));
        hub.UseDemo(false);
        Assert.True(hub.Sim.Name == "X-Plane" && changed > 0);
        // Lets the last demo packets drain before the Clear, so a stale heartbeat can't satisfy
        // the null check.
        Thread.Sleep(1000);
        a.Clear();
        Assert.Null(a.Value(87, ms: 1500));                 // X-Plane isn't there: no heartbeat
        hub.UseDemo(true);
        Assert.Equal("Demo", hub.Sim.Name);
        Assert.NotNull(a.Value(9));
        // "Demo: Demo flight" appears once at startup and once more when the demo is switched back
        // on.
        Assert.Equal(2, log.Count(m => m == "Demo: Demo flight"));
        Assert.Contains("\"xplane\"", File.ReadAllText(AppSettings.FilePath));
    }

    [Fact]
    public void ActivityLog_ALateWatcherGetsTheLast100Lines()
    {
        // Waits out the licence line, which would otherwise arrive after the late watcher attaches
        // and spoil the comparison.
        Assert.NotNull(Logged("Torlania Pro:", 20000));    // the licence check says its line on its own time
        using var a = new TestApp("A1");
        // 105 lines, more than the 100 a late watcher is given, so the oldest five must be
        // dropped.
        for (var i = 0; i < 105; i++) a.Event((int)Command.DgTurn, 0);
        Assert.True(Until(() => { lock (log) return log.Count(m => m.Contains(": DgTurn 0")) == 105; }));
        var late = new List<string>();
        // The replay happens during the subscription itself, because the assertion follows with no
        // wait.
        hub.Log += late.Add;
        // Holding the lock keeps any new line out of log while the two lists are compared.
        lock (log) Assert.Equal(log.TakeLast(100), late);
    }

    [Fact]
    public void Links_SilentAppDropped_RepeatsEveryTwoSeconds_ReconnectKeepsSettings()
    {
        // An app that never says hello only gets type 1 packets, and the hub drops it.
        using (var silent = new TestApp("S", hello: false))
        {
            Assert.NotNull(silent.WaitFor(p => p[0] == 1));
            Assert.True(Until(() => silent.Closed, 20000));          // asked for about 5 s, then let go
            Assert.DoesNotContain(hub.Boards, v => v.Serial == "S");
        }
        var changed = 0;
        using (var a = new TestApp("A1"))
        {
            // Set directly, without Apply, yet it still reaches the app, because the hub keeps
            // resending the board's settings.
            hub.Boards.Single().Settings.Brightness = 90;
            Assert.Equal(90f, a.Value(81, v => v == 90));
            a.Clear();
            Assert.Equal(72f, a.Value(56));                          // unchanged, yet sent again
            // Subscribed inside the block, so changed counts the disconnect when a is disposed.
            hub.BoardsChanged += () => changed++;
        }
        Assert.True(Until(() => hub.Boards.Count == 0 && changed > 0));
        Assert.NotNull(Logged("GI 275 #1 disconnected"));
        using var again = new TestApp("A1");
        // A reconnect with the same serial gets back the brightness set before it left.
        Assert.Equal(90f, again.Value(81));
        Assert.Equal(2, log.Count(m => m.StartsWith("GI 275 #1 connected")));
    }

    [Fact]
    public void Bonjour_AdvertisesTheHubOn49275()
    {
        using var mdns = new Makaretu.Dns.MulticastService();
        var port = 0;
        mdns.AnswerReceived += (_, e) =>
        {
            foreach (var srv in e.Message.Answers.Concat(e.Message.AdditionalRecords).OfType<Makaretu.Dns.SRVRecord>())
                if (srv.Name.ToString().EndsWith("_gi275._tcp.local")) port = srv.Port;
        };
        mdns.Start();
        // The query is sent again on each poll, so a lost query or answer only delays the result.
        // The port comes from any SRV record for the service type, whether it arrives among the
        // answers or the additional records.
        Assert.True(Until(() => { mdns.SendQuery("_gi275._tcp.local", type: Makaretu.Dns.DnsType.ANY); return port != 0; }, 10000));
        Assert.Equal(49275, port);
    }
}
