/*
 * Drives the hub's local HTTP bridge with a shared HttpClient that plays the simulator's panel,
 * adding a TestApp where the app side is needed. An app's flight plan is offered once on /route,
 * and the status posted to /route-result is what the app's kind 11 question then reads. Airspaces
 * posted to /airspaces are what kind 5 questions answer. Each test builds its hub from freshly
 * loaded settings with the default simulator, which /status reports. A second class installs and
 * removes the panel package in the community folder found from the config files.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;
using System.Text.Json;
using Torlania;
using Torlania.Protocol;
using Torlania.Sim;
using Xunit;

namespace Hub.Tests;

/// <summary>The simulator panel's bridge on 127.0.0.1:49276, through HubService as App
/// builds it (MSFS, the default); the test's HTTP client plays the panel.</summary>
public sealed class BridgeTests : IDisposable
{
    readonly List<string> log = new();
    readonly HubService hub;
    /// <summary>
    /// One client for all tests, so its base address is the bridge's fixed port and every call
    /// passes a relative path.
    /// </summary>
    static readonly HttpClient http = new() { BaseAddress = new Uri("http://127.0.0.1:49276") };

    public BridgeTests()
    {
        TestHome.Fresh();
        hub = new HubService(AppSettings.Load());
        hub.Log += m => { lock (log) log.Add(m); };
        // Relies on the hub handing recent log lines to a new watcher, since construction has
        // already finished here.
        lock (log) Assert.DoesNotContain(log, m => m.Contains("is in use"));   // not another hub's ports
    }

    public void Dispose() => hub.Dispose();

    /// <summary>
    /// Returns the status and body. When the bridge closes without answering, SendAsync throws
    /// HttpRequestException, which the malformed-body test expects.
    /// </summary>
    static async Task<(HttpStatusCode Code, string Body)> Call(string method, string path, string? json = null)
    {
        var rq = new HttpRequestMessage(new HttpMethod(method), path);
        if (json != null) rq.Content = new StringContent(json, Encoding.UTF8, "application/json");
        var r = await http.SendAsync(rq);
        return (r.StatusCode, await r.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Each waypoint steps by 1 degree, so three idents give latitudes 45.4, 46.4 and 47.4.
    /// </summary>
    static string Plan(params string[] idents) => JsonSerializer.Serialize(new
    {
        name = "test",
        waypoints = idents.Select((id, i) => new { ident = id, lat = 45.4 + i, lon = 9.2 + i, alt = 3000, type = "W" }),
    });

    /// <summary>
    /// Waits up to 250 × 20 ms, or 5 s, for the board to register, and doesn't fail if it never
    /// does.
    /// </summary>
    TestApp App(string serial)
    {
        var app = new TestApp(serial);
        for (var i = 0; i < 250 && !hub.Boards.Any(b => b.Serial == serial); i++) Thread.Sleep(20);
        return app;
    }

    [Fact]
    public async Task Status_AnswersAppAndSimulator_UnknownPathIs404()
    {
        Assert.Equal((HttpStatusCode.NotFound, "{\"error\":\"not found\"}"), await Call("GET", "/nothing"));
        Assert.Equal((HttpStatusCode.OK, "{\"app\":\"Torlania Hub\",\"status\":\"MSFS\"}"), await Call("GET", "/status"));
        Assert.Equal(HttpStatusCode.NoContent, (await Call("OPTIONS", "/flightplan")).Code);
    }

    [Fact]
    public async Task FlightPlan_OfferedToTheSim_ShortIs400_MalformedUnanswered()
    {
        // The bridge answers with the waypoint count and passes the plan to the simulator in the
        // same order.
        Assert.Equal((HttpStatusCode.OK, "{\"waypoints\":3}"), await Call("POST", "/flightplan", Plan("LIML", "SRN", "LIMC")));
        Assert.Equal(["LIML", "SRN", "LIMC"], hub.Sim.Latest().FlightPlan.Select(p => p.Ident));
        lock (log) Assert.Contains("Flight plan from the simulator's panel (test): LIML to LIMC, 3 waypoints", log);

        // A single waypoint is rejected with 400 rather than treated as clearing the plan.
        Assert.Equal(HttpStatusCode.BadRequest, (await Call("POST", "/flightplan", Plan("LIML"))).Code);
        // Malformed JSON gets no HTTP answer at all, and the next call shows the bridge still
        // serves.
        await Assert.ThrowsAsync<HttpRequestException>(() => Call("POST", "/flightplan", "{not json"));
        Assert.Equal(HttpStatusCode.OK, (await Call("GET", "/status")).Code);
    }

    [Fact]
    public async Task Route_AppPlanOfferedOnce_RouteResultSetsWhatKind11Answers()
    {
        using var app = App("R1");
        // With no plan from an app yet, the panel's poll gets 204.
        Assert.Equal(HttpStatusCode.NoContent, (await Call("GET", "/route")).Code);   // the panel asks for routes

        // Sends a two-point plan from the app, then polls /route up to 100 times, 30 ms apart. On
        // a 200 it checks the idents, shows that a second poll gets 204, and returns the route id.
        // It returns -1 if nothing was offered.
        async Task<int> Offer(string from, string to)
        {
            foreach (var p in Packets.FlightPlan([new(from, 0, 45.4, 9.2), new(to, 0, 45.6, 8.7)], PacketType.FlightPlanLoad))
                app.Send(p);
            for (var i = 0; i < 100; i++)
                if (await Call("GET", "/route") is not { Code: HttpStatusCode.OK } r) await Task.Delay(30);
                else
                {
                    var doc = JsonDocument.Parse(r.Body).RootElement;
                    Assert.Equal([from, to], doc.GetProperty("points").EnumerateArray().Select(x => x.GetProperty("ident").GetString()));
                    Assert.Equal(HttpStatusCode.NoContent, (await Call("GET", "/route")).Code);   // once
                    return doc.GetProperty("id").GetInt32();
                }
            return -1;
        }
        // Posts the panel's outcome for the id, then asks kind 11 with that same id. Field 0 of
        // the answer is the state and field 2 the detail.
        async Task<string[]> Result(int id, string status, string detail = "")
        {
            Assert.Equal(HttpStatusCode.OK, (await Call("POST", "/route-result", JsonSerializer.Serialize(new { id, status, detail }))).Code);
            return Encoding.ASCII.GetString(app.Ask(11, id)!).Split('\n');
        }

        var a = await Result(await Offer("LIML", "LIMC"), "loaded");
        // The panel's "loaded" reaches the app as loaded, with avionics as its detail.
        Assert.Equal(("loaded", "avionics"), (a[0], a[2]));
        var b = await Result(await Offer("LIMC", "LIME"), "failed", "no such fix");
        // "failed" reaches the app as rejected, carrying the panel's detail text.
        Assert.Equal(("rejected", "no such fix"), (b[0], b[2]));
        var c = await Result(await Offer("LIME", "LIPZ"), "unavailable");
        // "unavailable" leaves the simulator's own answer in place.
        Assert.NotEqual("unavailable", c[2]);                      // the simulator's own answer stands
        // After "unavailable", the bridge stops offering routes, so Offer polls to its end and
        // returns -1.
        Assert.Equal(-1, await Offer("LIPZ", "LIML"));             // and the panel is offered no more routes
    }

    [Fact]
    public async Task Airspaces_PostedSetWhatKind5AnswersAroundAPoint()
    {
        var body = JsonSerializer.Serialize(new
        {
            airspaces = new object[]
            {
                new { id = 1, name = "MILANO CTR", type = 4, min = 0, max = 4500, points = new[] { new[] { 45.3, 9.1 }, new[] { 45.6, 9.1 }, new[] { 45.6, 9.5 } } },
                new { id = 2, name = "LINE", type = 1, min = 0, max = 1000, points = new[] { new[] { 45.4, 9.2 }, new[] { 45.5, 9.3 } } },
            },
        });
        Assert.Equal((HttpStatusCode.OK, "{\"airspaces\":2}"), await Call("POST", "/airspaces", body));

        using var app = App("S1");
        var d = app.Ask(5, 7, "45.45", "9.25", "60")!;
        // Only areas count, so of the two posted airspaces only the three-point one is returned.
        Assert.Equal(1, BinaryPrimitives.ReadUInt16LittleEndian(d));   // the two-point one is not an area
        // Entry layout as read here: type at byte 2, ceiling as a float at 9, name length at 13,
        // name from 14, then a 16-bit point count (3).
        Assert.Equal((4, 4500f, "MILANO CTR", 3), (d[2], BinaryPrimitives.ReadSingleLittleEndian(d.AsSpan(9)),
            Encoding.ASCII.GetString(d, 14, d[13]), (int)BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(14 + d[13]))));
        // A point without a longitude gets an empty answer.
        Assert.Empty(app.Ask(5, 8, "45.45")!);                          // no longitude, no answer
    }
}

/// <summary>The MSFS panel package, as MainVM's Install panel / Remove panel call it.</summary>
public sealed class CommunityPackageTests
{
    [Fact]
    public void Package_FoundFromUserCfg_InstalledWithLayoutAndManifest_Removed()
    {
        var home = TestHome.Fresh();
        var local = Path.Combine(home, ".local", "share");
        // The folder lookup reads the data home from XDG_DATA_HOME, which points here into the
        // test's home.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
        var root = Path.Combine(home, "MSFS Packages");
        var community = Directory.CreateDirectory(Path.Combine(root, "Community")).FullName;
        void Cfg(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, text); }
        // The one config with an InstalledPackagesPath line, whose Community folder is the only
        // one expected.
        Cfg(Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt"),
            "Version 1\r\nInstalledPackagesPath \"" + root + "\"\r\n");
        var roam = Path.Combine(home, ".config");
        // A config without that line yields no folder.
        Cfg(Path.Combine(roam, "Microsoft Flight Simulator", "UserCfg.opt"), "Version 1\n");   // no line
        Directory.CreateDirectory(Path.Combine(roam, "Microsoft Flight Simulator 2024"));
        // An unreadable config must be skipped without failing the search.
        File.CreateSymbolicLink(Path.Combine(roam, "Microsoft Flight Simulator 2024", "UserCfg.opt"), "/proc/self/mem");  // unreadable

        Assert.Equal([("MSFS 2024", community)], CommunityPackage.FindCommunityFolders());
        var folder = CommunityPackage.Install(community);
        Assert.True(CommunityPackage.IsInstalled(community));

        var layout = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "layout.json"))).RootElement.GetProperty("content")
            .EnumerateArray().ToDictionary(e => e.GetProperty("path").GetString()!, e => e.GetProperty("size").GetInt64());
        const string page = "html_UI/InGamePanels/TorlaniaLink/TorlaniaLink.html";
        Assert.Equal(["InGamePanels/torlania-link-panel.spb", page], layout.Keys);
        // Each size in layout.json must equal the size of the file actually written.
        Assert.All(layout, f => Assert.Equal(new FileInfo(Path.Combine(folder, f.Key)).Length, f.Value));
        var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json"))).RootElement;
        // The manifest's total is the sum of the layout sizes, zero-padded to 20 digits.
        Assert.Equal(layout.Values.Sum().ToString("D20"), manifest.GetProperty("total_package_size").GetString());

        // Uninstall also removes a folder under the package's old name.
        var old = Directory.CreateDirectory(Path.Combine(community, CommunityPackage.OldName)).FullName;
        CommunityPackage.Uninstall(community);
        Assert.False(CommunityPackage.IsInstalled(community));
        Assert.False(Directory.Exists(folder) || Directory.Exists(old));
    }
}
