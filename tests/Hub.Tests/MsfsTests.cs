/*
 * Runs HubService against a native library, loaded from the simconnect folder in the test output,
 * that reads simulator values from a text file and logs the events and data it receives. The
 * constructor writes that file (variables, facility records and @-numbered traffic) and points the
 * library at it and at the event log through the process environment. Each test then checks what
 * an app or the hub sees, or which lines the library logged. The static resolver supplies the
 * library only while lent is true, and NoLibraryFirst runs the no-library test before the others.
 * The taxiway test checks Taxiways.Encode directly, without a hub.
 */
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text;
using Torlania;
using Torlania.Protocol;
using Torlania.Sim;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Hub.Tests;

/// MSFS (MsfsSim) through HubService, against the SimConnect stand-in in stubs/simconnect. The
/// runtime is handed the stand-in (ResolvingUnmanagedDll) only while these tests lend it: a load
/// that failed is tried again, one that worked stays, so the test without it runs first.
[TestCaseOrderer("Hub.Tests.MsfsTests+NoLibraryFirst", "Hub.Tests")]
public sealed class MsfsTests : IDisposable
{
    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);
    /// <summary>
    /// Static because the resolver is static and is consulted on each load attempt.
    /// </summary>
    static bool lent;
    /// <summary>
    /// Returning 0 for any other name, or while not lent, leaves the load to fail as it would
    /// without the handler.
    /// </summary>
    static MsfsTests() => AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) => lent && name == "SimConnect.dll"
        ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "simconnect", "libSimConnect.dll.so")) : 0;

    readonly string home = TestHome.Fresh(), input, log;

    public MsfsTests()
    {
        input = Path.Combine(home, "msfs.txt");
        log = Path.Combine(home, "events.log");
        // Native code reads the process's own environment, not .NET's copy of it.
        setenv("SIMCONNECT_STANDIN_INPUT", input, 1);
        setenv("SIMCONNECT_STANDIN_LOG", log, 1);
        lent = true;
        // Lines prefixed @2 and @3 describe two other objects; the one with CATEGORY=Boat must be
        // kept out of the traffic list.
        File.WriteAllLines(input, [
            "TITLE=Cessna Skylane 182T", "HEADING INDICATOR=273", "INDICATED ALTITUDE=4500",
            "AUTOPILOT HEADING LOCK DIR=270", "PLANE LATITUDE=45.63", "PLANE LONGITUDE=8.72", "PLANE ALTITUDE=1500",
            "AIRPORT|LIMC|LI|LATITUDE=45.63|LONGITUDE=8.723|ALTITUDE=234|NAME=MILANO MALPENSA",
            "-RUNWAY|LATITUDE=45.62|LONGITUDE=8.72|HEADING=349|LENGTH=3920|WIDTH=60|PRIMARY_NUMBER=35|PRIMARY_DESIGNATOR=1|SECONDARY_NUMBER=17|SECONDARY_DESIGNATOR=2",
            "VOR|SRN|LI|LATITUDE=45.64|LONGITUDE=9.02|MAGVAR=2|FREQUENCY=113700000|FLAGS=8",
            "NDB|MMP|LI|LATITUDE=45.6|LONGITUDE=8.8|MAGVAR=2|FREQUENCY=344000",
            "@2 PLANE LATITUDE=45.7", "@2 PLANE LONGITUDE=8.8", "@2 PLANE ALTITUDE=4000", "@2 GROUND VELOCITY=120", "@2 ATC ID=DLH4AB",
            "@3 PLANE LATITUDE=45.62", "@3 PLANE LONGITUDE=8.75", "@3 GROUND VELOCITY=12", "@3 ATC ID=FERRY1", "@3 CATEGORY=Boat"]);
    }

    public void Dispose()
    {
        // Clears lent and empties both variables, so a later hub in another class neither loads
        // the library nor reads this test's files.
        lent = false;
        setenv("SIMCONNECT_STANDIN_INPUT", "", 1);
        setenv("SIMCONNECT_STANDIN_LOG", "", 1);
    }

    /// <summary>
    /// Picks the msfs source with the demo off, so the hub loads the library at start.
    /// </summary>
    static HubService Hub()
    {
        var s = AppSettings.Load();
        s.Simulator = "msfs"; s.UseDemo = false;
        return new HubService(s);
    }

    /// <summary>
    /// Polls every 50 ms for 8 s by default, and returns one last ok(), so a condition that turns
    /// true at the deadline still passes.
    /// </summary>
    static bool Until(Func<bool> ok, int ms = 8000)
    {
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); !ok() && DateTime.UtcNow < end;) Thread.Sleep(50);
        return ok();
    }

    /// <summary>
    /// Waits for an exact line in the library's event log.
    /// </summary>
    bool Sent(string line) => Until(() => File.Exists(log) && File.ReadAllLines(log).Contains(line));
    static string Ascii(byte[] p) => Encoding.ASCII.GetString(p);

    [Fact]
    public void Connects_AndTheFilesValuesReachAnApp()
    {
        using var hub = Hub();
        using var app = new TestApp();
        Assert.Equal(273f, app.Value(Ids.Hdg, v => v == 273));
        Assert.Equal(4500f, app.Value(Ids.Alt, v => v == 4500));
        Assert.True(hub.Sim.Connected);
        Assert.Equal("MSFS connected", hub.Sim.State);
        // The profile is chosen from the aircraft title, which contains "182".
        Assert.NotNull(app.WaitFor(p => TestApp.Text(p, 86) == "c182t"));   // the profile rule "182"
        Assert.Equal("Cessna Skylane 182T", hub.AircraftTitle);
    }

    [Fact]
    public void AppControls_ReachTheSimAsEventsAndSetData()
    {
        using var hub = Hub();
        using var app = new TestApp();
        Assert.Equal(270f, app.Value(Ids.SelHdg));
        app.Event((int)Command.HdgBug, 5);
        // The selected heading starts at 270 from the file; +5 is sent as 275.
        Assert.True(Sent("HEADING_BUG_SET 275"));
        app.Event((int)Command.XpdrCode, 7000);
        // Each decimal digit of the code becomes one hex digit: 7000 is sent as 0x7000, or 28672.
        Assert.True(Sent("XPNDR_SET 28672"));                     // 0x7000
        app.Event((int)Command.PayloadSet0, 170);
        // The library writes set data back into the input file. App station 0 appears there as
        // station 1, and the value comes back in the stream.
        Assert.True(Until(() => File.ReadAllLines(input).Contains("PAYLOAD STATION WEIGHT:1=170")));
        Assert.Equal(170f, app.Value(Ids.WbStation(0), v => v == 170));
    }

    [Fact]
    public void AppFlightPlan_IsWrittenAndLoaded_AndKind11SaysSo()
    {
        using var hub = Hub();
        using var app = new TestApp();
        Assert.Equal(273f, app.Value(Ids.Hdg));                    // connected, and streaming to the app
        PlanPoint[] plan = [new("LIMC", PlanPoint.Airport, 45.63, 8.72), new("SRN", PlanPoint.Vor, 45.64, 9.02, 5000),
            new("LIML", PlanPoint.Airport, 45.45, 9.28)];
        foreach (var p in Packets.FlightPlan(plan, PacketType.FlightPlanLoad)) app.Send(p);
        // The plan is written as a .pln file in the temp folder, and kind 11 reports it loaded on
        // msfs2020.
        Assert.Equal("loaded\nmsfs2020\n", Ascii(app.Ask(11, 7)!));
        var pln = File.ReadAllText(Path.Combine(Path.GetTempPath(), "BririVik", "Torlania GTN.pln"));
        Assert.Contains("SRN", pln);
        Assert.Contains("LIML", pln);
    }

    [Fact]
    public void Msfs2024_PlanWithNoPanelSeen_Kind11SaysNoPanel()
    {
        // VERSION=12 makes the connection report msfs2024. With no panel having called the bridge,
        // kind 11 adds nopanel.
        File.AppendAllLines(input, ["VERSION=12"]);
        using var hub = Hub();
        using var app = new TestApp();
        Assert.Equal(273f, app.Value(Ids.Hdg));
        foreach (var p in Packets.FlightPlan([new("LIMC", PlanPoint.Airport, 45.63, 8.72), new("LIML", PlanPoint.Airport, 45.45, 9.28)],
            PacketType.FlightPlanLoad)) app.Send(p);
        Assert.Equal("loaded\nmsfs2024\nnopanel", Ascii(app.Ask(11, 7)!));
    }

    [Fact]
    public void FacilitiesAndTraffic_ReachTheAppAsLists_AndFindIsAnswered()
    {
        using var hub = Hub();
        using var app = new TestApp();
        Assert.NotNull(app.WaitFor(p => p[0] == (byte)PacketType.Airports && Ascii(p).Contains("LIMC")));
        var navaids = app.WaitFor(p => p[0] == (byte)PacketType.Navaids && Ascii(p).Contains("SRN") && Ascii(p).Contains("MMP"))!;
        // The frequency is a uint32 stored 14 bytes after the start of the ident. Hz in the file
        // become kHz: 113700000 gives 113700 and 344000 gives 344.
        uint Khz(string ident) => BitConverter.ToUInt32(navaids, Ascii(navaids).IndexOf(ident) + 14);
        Assert.Equal((113700u, 344u), (Khz("SRN"), Khz("MMP")));
        var traffic = app.WaitFor(p => p[0] == (byte)PacketType.Traffic && Ascii(p).Contains("DLH4AB"))!;
        Assert.DoesNotContain("FERRY1", Ascii(traffic));          // a boat is no air traffic
        // Runway 35 with designator 1 and 17 with designator 2 are shown as 35L/17R, and the
        // upper-case name is turned into title case.
        Assert.NotNull(app.WaitFor(p => p[0] == (byte)PacketType.AirportInfo && Ascii(p).Contains("35L/17R")
            && Ascii(p).Contains("Milano Malpensa")));
        // Byte 0 is the count, bytes 1 to 8 the ident, byte 9 the kind and offset 10 the latitude
        // as a float.
        var found = app.Ask(1, 9, "SRN")!;
        Assert.Equal(1, found[0]);                                 // one place: the VOR
        Assert.Equal("SRN", Ascii(found[1..9]).TrimEnd('\0'));
        Assert.Equal(PlanPoint.Vor, found[9]);
        Assert.Equal(45.64f, BitConverter.ToSingle(found, 10), 4);
    }

    [Fact]
    public void Taxiways_OverTheBound_AreCutToWholePoints_WithThePathsBetweenThem()
    {
        // One parking and 6000 points chained by 5999 paths, far more than 60000 bytes can hold.
        var taxi = new Taxiways();
        taxi.Parkings[0] = new(1, 0, 1, 90, 10, 0, 0);
        for (var k = 0; k < 6000; k++)
        {
            taxi.Points[k] = new(1, k, 0);
            if (k > 0) taxi.Paths[k] = new(1, 20, 0, 0, k - 1, k, 0);
        }
        var bytes = taxi.Encode(60000);
        // The point count is at offset 16, and 5-byte points start at 18. After them come a 16-bit
        // parking count, a name-count byte, a 16-bit path count and 9-byte paths.
        int points = BitConverter.ToUInt16(bytes, 16), at = 18 + points * 5;
        Assert.Equal((0, 0), (BitConverter.ToUInt16(bytes, at), bytes[at + 2]));   // no parking left, no names
        Assert.Equal(points - 1, BitConverter.ToUInt16(bytes, at + 3));            // each path between kept points
        // The buffer ends exactly after the last kept path.
        Assert.Equal(at + 5 + (points - 1) * 9, bytes.Length);
        Assert.InRange(bytes.Length, 59000, 60000);
    }

    [Fact]
    public void NoLibrary_SaysNotFoundAndStops_StalledValues_SayNoFlightData()
    {
        // Not lent, so the first hub can't load the library.
        lent = false;
        using (var none = Hub())
        {
            Assert.True(Until(() => none.Sim.State.StartsWith("SimConnect.dll not found")));
            lent = true;
            // Lending it now changes nothing: a failed start is not retried.
            Thread.Sleep(2500);                                    // a retry would find it now
            Assert.StartsWith("SimConnect.dll not found", none.Sim.State);
        }
        using var hub = Hub();
        Assert.True(Until(() => hub.Sim.Connected));
        // Without the input file the values stop, and the state reports no flight data while
        // Connected turns false.
        File.Delete(input);                                        // no flight: the values stop
        Assert.True(Until(() => hub.Sim.State == "MSFS connected, no flight data"));
        Assert.False(hub.Sim.Connected);
    }

    /// <summary>
    /// OrderBy on a bool puts false first, so the test whose name matches runs first. The sort is
    /// stable, so the others keep their order.
    /// </summary>
    public sealed class NoLibraryFirst : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : ITestCase =>
            cases.OrderBy(c => c.TestMethod.Method.Name != nameof(NoLibrary_SaysNotFoundAndStops_StalledValues_SayNoFlightData));
    }
}
