/*
 * Drives HubService with X-Plane chosen as the simulator against a local X-Plane server on a free
 * port, which reads dataref values from values.txt and appends each command it receives to
 * commands.log. TestApp reads what the hub streams on, and Logged polls commands.log for a given
 * line. The last test swaps the server for a bare UDP socket to check that a dataref subscribe
 * that never gets an answer is sent again.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Torlania;
using Torlania.Protocol;
using Torlania.Sim;
using XPlaneStub;
using Xunit;

namespace Hub.Tests;

/// X-Plane (XPlaneSim, XPlaneWebApi) through HubService, against the X-Plane stand-in in stubs/xplane.
public sealed class XPlaneTests : IDisposable
{
    /// <summary>
    /// Runs before the constructor body, which writes values.txt into this home.
    /// </summary>
    readonly string home = TestHome.Fresh();
    readonly XPlaneStandIn xp;
    readonly int port;

    public XPlaneTests()
    {
        // The hub converts units: 50 m/s becomes 97.19 kt and 74570 W becomes 100 hp; 109.35 lies
        // in 108.10–111.95 with an odd tenths digit, so it counts as a localizer.
        File.WriteAllLines(Path.Combine(home, "values.txt"), [
            "sim/cockpit2/gauges/indicators/airspeed_kts_pilot=95",
            "sim/flightmodel/position/groundspeed=50",            // m/s
            "sim/flightmodel/engine/ENGN_power[0]=74570",          // W
            "sim/cockpit2/radios/actuators/nav1_frequency_hz=10935",   // 109.35, a localizer
            "sim/aircraft/view/acf_ui_name=Cessna Skyhawk", "sim/aircraft/view/acf_ICAO=c172",
            "sim/aircraft/view/acf_tailnum=N172SP"]);
        // Port 0 lets the server pick a free port, read back after Start.
        xp = new XPlaneStandIn(0, Path.Combine(home, "values.txt"), Path.Combine(home, "commands.log"));
        xp.Start();
        port = xp.Port;
    }

    public void Dispose() => xp.Dispose();

    HubService Hub(string host = "127.0.0.1")
    {
        var s = AppSettings.Load();
        s.Simulator = "xplane"; s.XPlaneHost = host; s.XPlanePort = port;
        return new HubService(s);
    }

    static bool Until(Func<bool> ok, int ms = 8000)
    {
        // ok is tried once more after the deadline, so a condition met at the last moment still
        // counts.
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); !ok() && DateTime.UtcNow < end;) Thread.Sleep(50);
        return ok();
    }

    /// <summary>
    /// A command line must match in full.
    /// </summary>
    bool Logged(string line) => Until(() => File.Exists(Path.Combine(home, "commands.log"))
        && File.ReadAllLines(Path.Combine(home, "commands.log")).Contains(line));

    [Fact]
    public void Subscribes_Connects_AndStreamsMappedValuesAndNames()
    {
        using var hub = Hub();
        using var app = new TestApp();
        Assert.Equal(95f, app.Value(3, v => v == 95));
        Assert.Equal(97.19, app.Value(5)!.Value, 2);             // groundspeed, kt
        Assert.Equal(100, app.Value(258)!.Value, 2);             // wide id: horsepower
        Assert.Equal(1f, app.Value(Ids.NavIsLoc));
        Assert.True(hub.Sim.Connected);
        Assert.Equal("X-Plane connected", hub.Sim.State);
        Assert.NotNull(app.WaitFor(p => TestApp.Text(p, 202) == "Cessna Skyhawk"));
        Assert.NotNull(app.WaitFor(p => TestApp.Text(p, 209) == "C172"));
        Assert.NotNull(app.WaitFor(p => TestApp.Text(p, 201) == "N172SP"));
        // The title joins the UI name with the ICAO code as given, while text 209 carries the code
        // upper-cased.
        Assert.Equal("Cessna Skyhawk c172", hub.AircraftTitle);
    }

    [Fact]
    public void AppControls_BecomeDrefCmndAndHeldCommands()
    {
        using var hub = Hub();
        using var app = new TestApp();
        Assert.Equal(0f, app.Value(196));                        // battery off
        // The delta packs the switch number times two, plus one for on, matching the DREF that
        // sets 1.
        app.Event((int)Command.Switch, (int)SwitchBit.Battery * 2 + 1);
        Assert.True(Logged("DREF sim/cockpit2/electrical/battery_on[0] 1"));
        // Clearing drops the earlier battery-off values, so only packets after the switch are
        // searched.
        app.Clear();
        Assert.Equal(1f, app.Value(196, v => v == 1));
        app.Event((int)Command.GearToggle, 1);
        Assert.True(Logged("CMND sim/flight_controls/landing_gear_toggle"));
        // The starter is held: 1 starts the command and 0 releases it.
        app.Event((int)Command.Starter, 1);
        Assert.True(Logged("ACTIVE sim/starters/engage_starter_1 true"));
        app.Event((int)Command.Starter, 0);
        Assert.True(Logged("ACTIVE sim/starters/engage_starter_1 false"));
    }

    [Fact]
    public void SilentXPlane_FallsBackToWaiting_AndUnknownHost_ToMsfs()
    {
        using (var hub = Hub())
        {
            Assert.True(Until(() => hub.Sim.Connected));
            xp.Dispose();
            Assert.True(Until(() => !hub.Sim.Connected));
            Assert.Equal($"Waiting for X-Plane on 127.0.0.1:{port}", hub.Sim.State);
        }
        // A .invalid host never resolves, so the hub gives up on X-Plane.
        using var other = Hub("xplane.invalid");
        var lines = new List<string>();
        other.Log += lines.Add;                                  // replays the lines said so far
        Assert.Equal("MSFS", other.Sim.Name);
        Assert.Contains(lines, l => l.StartsWith("X-Plane at xplane.invalid: ") && l.EndsWith("; MSFS instead"));
    }

    [Fact]
    public void RestartedXPlane_ThatLostADatarefsSubscribe_IsAskedForItAgain()
    {
        // A bare socket plays X-Plane, so the test chooses which subscribes get answers.
        using var fake = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var asked = new ConcurrentQueue<(DateTime At, int Index)>();
        IPEndPoint? hubAt = null;
        new Thread(() =>
        {
            try
            {
                for (var from = new IPEndPoint(IPAddress.Any, 0); ;)
                {
                    var p = fake.Receive(ref from);
                    hubAt = from;
                    // An RREF request holds its frequency at offset 5 and its dataref index at 9;
                    // only a nonzero frequency counts as a subscribe.
                    if (p.Length >= 13 && BitConverter.ToInt32(p, 5) > 0) asked.Enqueue((DateTime.UtcNow, BitConverter.ToInt32(p, 9)));
                }
            }
            catch (Exception) { }                                // disposed
        }) { IsBackground = true }.Start();
        // X-Plane's answer: every dataref but the one skipped, at 1.
        void Answer(int skip)
        {
            // Each answer is the RREF header, then index and float pairs, at most 100 pairs per
            // packet, sent to where the hub last sent from.
            foreach (var chunk in Enumerable.Range(0, XPlaneMapping.Datarefs.Length).Where(i => i != skip).Chunk(100))
            {
                var p = new byte[5 + 8 * chunk.Length];
                "RREF"u8.CopyTo(p);
                for (var i = 0; i < chunk.Length; i++) { BitConverter.TryWriteBytes(p.AsSpan(5 + 8 * i), chunk[i]); BitConverter.TryWriteBytes(p.AsSpan(9 + 8 * i), 1f); }
                fake.Send(p, p.Length, hubAt);
            }
        }
        var s = AppSettings.Load();
        s.Simulator = "xplane"; s.XPlaneHost = "127.0.0.1"; s.XPlanePort = ((IPEndPoint)fake.Client.LocalEndPoint!).Port;
        using var hub = new HubService(s);
        // Waiting for one subscribe per dataref also ensures hubAt is set before any answer.
        Assert.True(Until(() => asked.Count >= XPlaneMapping.Datarefs.Length));
        Answer(-1);                                              // every dataref heard
        Assert.True(Until(() => hub.Sim.Connected));
        // Answers stop after that one round, so the hub sees X-Plane go silent.
        Assert.True(Until(() => !hub.Sim.Connected));            // X-Plane quits
        var restart = DateTime.UtcNow;
        Assert.True(Until(() => asked.Any(a => a.At > restart && a.Index == 0)));   // and, restarted, is subscribed again
        // From a second later on, every poll answers all but dataref 0, keeping the link up while
        // 0 stays silent; within 12 seconds the hub must subscribe 0 again.
        var back = DateTime.UtcNow.AddSeconds(1);
        // The subscribe of dataref 0 was lost: it never answers, all the rest do.
        Assert.True(Until(() => { Answer(0); return asked.Any(a => a.At > back && a.Index == 0); }, 12000));
    }
}
