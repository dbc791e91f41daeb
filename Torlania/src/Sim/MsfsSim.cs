/*
 * Connects to the simulator through SimConnect on one background worker thread, and turns what the
 * sim sends into snapshots, traffic lists, airport and navaid data, and answers to navigation
 * questions. Run keeps the connection going: it opens SimConnect and registers every data and
 * facility definition, drains the message queue, asks for airports, traffic and navaids on their
 * own timers, sends queued actions, loads a queued flight plan and runs queued navigation jobs.
 * Other threads hand work over through the outbox, the plan slot and the navigation job queue, and
 * read results through snapshot clones, all under _gate. A static constructor installs an import
 * resolver that finds and checks SimConnect.dll before the first native call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Torlania.Protocol;

namespace Torlania.Sim;

/// <summary>
/// Microsoft Flight Simulator 2020/2024 via SimConnect. SimConnect.dll has no
/// fixed place, so an import resolver tries a list of known places and skips
/// copies that aren't the 64-bit native library. What it skipped, and why, is
/// what gets said when none is usable.
/// </summary>
public sealed class MsfsSim : ISimSource, IDisposable
{
    /// <summary>
    /// Object id 0 names the user's own aircraft in every per-aircraft request, data write and
    /// event below.
    /// </summary>
    const uint SIMCONNECT_OBJECT_ID_USER = 0;
    /// <summary>
    /// Values of SimConnect's data-type, period and receive-id enumerations; they are passed to and
    /// compared with the native library unchanged, so they must match its numbering.
    /// </summary>
    const uint DATATYPE_FLOAT64 = 4;
    const uint DATATYPE_STRING8 = 5;
    const uint DATATYPE_STRING256 = 9;
    const uint PERIOD_SECOND = 4;
    const uint PERIOD_SIM_FRAME = 3;
    const uint RECV_ID_EXCEPTION = 1;
    const uint RECV_ID_OPEN = 2;
    const uint RECV_ID_QUIT = 3;
    const uint RECV_ID_SIMOBJECT_DATA = 8;
    const uint RECV_ID_AIRPORT_LIST = 18;
    const uint RECV_ID_SIMOBJECT_DATA_BYTYPE = 9;
    /// <summary>
    /// The traffic definition and request share id 3. Their replies come as by-type data (receive
    /// id 9), so OnTraffic reads them, not OnData.
    /// </summary>
    const uint DEF_TRAFFIC = 3;
    const uint REQ_TRAFFIC = 3;
    const uint SIMOBJECT_TYPE_AIRCRAFT = 2;       // SIMCONNECT_SIMOBJECT_TYPE_AIRCRAFT
    const uint TrafficRadius = 55_560;            // metres: 30 NM
    /// <summary>
    /// At most this many aircraft go into the snapshot, the nearest ones by Traffic.Nearest.
    /// </summary>
    const int TrafficMax = 30;
    // FacilityListType
    const uint FACILITY_LIST_AIRPORT = 0;
    const uint REQ_AIRPORTS = 30;
    /// <summary>
    /// Of the airport list, only this many of the nearest to the aircraft are kept in the snapshot.
    /// </summary>
    const int NearestAirports = 32;
    /// <summary>
    /// Events are sent in the highest-priority group; the flag tells SimConnect the group id field
    /// holds a priority.
    /// </summary>
    const uint GROUP_PRIORITY_HIGHEST = 1;
    const uint EVENT_FLAG_GROUPID_IS_PRIORITY = 16;
    const uint UNUSED = 0xFFFFFFFF;
    /// <summary>
    /// Each block of per-variable ids runs from its base to base plus its variable count, and
    /// OnData tells replies apart only by these ranges. A block that grows past the next base would
    /// have its replies read by the earlier-tested block: KindVars' 7 entries take 20 to 26, and
    /// the turbine block starts right after, at 27.
    /// </summary>
    const uint DEF_VALUES = 1, DEF_TEXT = 2, REQ_VALUES = 1, REQ_TEXT = 2;
    /// <summary>
    /// Station i's id variable is definition and request 10 + 2i, its type variable 11 + 2i:
    /// station 2 uses 14 and 15. Stations share the space below 20 with nothing else.
    /// </summary>
    const uint DEF_STATION = 10, REQ_STATION = 10;          // stations, in pairs: id, type
    const uint DEF_KIND = 20, REQ_KIND = 20;                // what the aircraft is
    const uint DEF_TURB = 27, REQ_TURB = 27;                // what each turbine is doing, once a frame
    const uint DEF_AV_CIRCUITS = 120, REQ_AV_CIRCUITS = 120;// the avionics circuits, each read alone
    const uint DEF_FUEL_SYS = 122, REQ_FUEL_SYS = 122;      // where the tank selector is, whether the fuel valve is open
    const uint DEF_ENG_CTL = 124, REQ_ENG_CTL = 124;        // the prop lever and the cowl flaps, as held
    const uint DEF_BUS_VOLTS = 126, REQ_BUS_VOLTS = 126;   // each bus's voltage, once a second
    const uint DEF_SYSTEMS = 132, REQ_SYSTEMS = 132;    // the rest of the cautions' rows
    const uint DEF_DIMMERS = 150, REQ_DIMMERS = 150;   // what each light is dimmed down to, once a second
    const uint DEF_HELI = 184, REQ_HELI = 184;         // what a helicopter's throttle, rotor and flight data say
    // Each asked under its own definition. No units: a string (the category, and the ATC model).
    static readonly (string Name, string? Units, int Key)[] KindVars =
    [
        ("ENGINE TYPE", "enum", Ids.EngineType),
        ("DESIGN SPEED VS0", "knots", Ids.DesignVs0),
        ("DESIGN SPEED VS1", "knots", Ids.DesignVs1),
        ("DESIGN SPEED VC", "knots", Ids.DesignVc),
        ("DESIGN TAKEOFF SPEED", "knots", Ids.DesignVr),
        ("CATEGORY", null, Ids.Helicopter),
        ("ATC MODEL", null, Ids.AircraftModel),
    ];
    /// <summary>
    /// Entry i is asked as definition and request 27 + i; OnData turns a reply back into its Key
    /// through that index.
    /// </summary>
    static readonly (string Name, string Units, int Key)[] TurbVars =
    [
        ("TURB ENG N1:1", "percent", Ids.N1),
        ("TURB ENG N2:1", "percent", Ids.N2),
        ("TURB ENG ITT:1", "celsius", Ids.Itt),
        ("TURB ENG MAX TORQUE PERCENT:1", "percent", Ids.Torque),
        ("PROP RPM:1", "rpm", Ids.PropRpm),
        ("ROTOR RPM PCT:1", "percent", Ids.RotorRpm),
        ("TURB ENG N1:2", "percent", Ids.N1_2),
        ("TURB ENG N2:2", "percent", Ids.N2_2),
        ("TURB ENG ITT:2", "celsius", Ids.Itt2),
        ("TURB ENG MAX TORQUE PERCENT:2", "percent", Ids.Torque2),
        ("PROP RPM:2", "rpm", Ids.PropRpm2),
    ];
    /// <summary>
    /// Index 0 is the autopilot circuit, index 1 the marker beacon circuit, the same order as
    /// _avionicsCircuits and AvionicsCircuitsOn's arguments.
    /// </summary>
    static readonly string[] AvionicsCircuitVars = ["CIRCUIT AUTOPILOT ON", "CIRCUIT MARKER BEACON ON"];
    // The tank selector and the engine's fuel valve.
    static readonly (string Name, string Units)[] FuelSysVars =
    [
        ("FUEL TANK SELECTOR:1", "enum"),
        ("GENERAL ENG FUEL VALVE:1", "bool"),
    ];
    /// <summary>
    /// Index 0 (the prop lever) lands in PropLever, index 1 in CowlFlaps; both are asked in percent
    /// and scaled to 0..1 in OnData.
    /// </summary>
    static readonly string[] EngCtlVars = ["GENERAL ENG PROPELLER LEVER POSITION:1", "RECIP ENG COWL FLAP POSITION:1"];
    const uint DATATYPE_STRING32 = 6;
    /// <summary>
    /// A variable set through SendQueued gets definition 200 plus the number of variables already
    /// set on this connection.
    /// </summary>
    const uint DEF_SET_FIRST = 200;   // variables we set, one definition each

    /// <summary>
    /// The duplicate count last logged by OnTraffic; a log line is written only when it changes.
    /// </summary>
    int trafficDupes;

    Thread? thread;
    /// <summary>
    /// Written by Dispose on another thread and read by the worker's loop, hence volatile.
    /// </summary>
    volatile bool running;
    /// <summary>
    /// The SimConnect handle; 0 means no connection, and Run then tries to open one.
    /// </summary>
    nint h;
    bool connected;
    /// <summary>
    /// When the last per-frame values arrived; three seconds without them turn the state to "no
    /// flight data".
    /// </summary>
    DateTime lastData;

    /// <summary>
    /// The file our own plans are written to. ReadPlan compares full paths against it, ignoring
    /// case, to tell our own plan from one the sim loaded by other means.
    /// </summary>
    static string OurPlan => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BririVik", "Torlania GTN.pln");

    /// <summary>
    /// Every import here goes through the name in Dll, which the static constructor's resolver maps
    /// to the file it settled on.
    /// </summary>
    [DllImport(Dll, CharSet = CharSet.Ansi)]
    static extern int SimConnect_FlightPlanLoad(nint h, string fileName);
    [DllImport(Dll, CharSet = CharSet.Ansi)]
    static extern int SimConnect_RequestSystemState(nint h, uint requestId, string state);
    [DllImport(Dll, CharSet = CharSet.Ansi)]
    static extern int SimConnect_SubscribeToSystemEvent(nint h, uint eventId, string eventName);
    [DllImport(Dll, CharSet = CharSet.Ansi)]
    static extern int SimConnect_AddToFacilityDefinition(nint h, uint defineId, string fieldName);
    [DllImport(Dll, CharSet = CharSet.Ansi)]
    static extern int SimConnect_RequestFacilityData(nint h, uint defineId, uint requestId,
        string icao, string region);

    /// <summary>
    /// The major version from the open message picks the label: 12 or more gives "msfs2024", 11
    /// "msfs2020"; anything else, including 0 before the open message arrives, gives "msfs".
    /// </summary>
    string Simulator => _appMajor switch { >= 12 => "msfs2024", 11 => "msfs2020", _ => "msfs" };

    /// <summary>
    /// Reads the application name at offset 12 (256 bytes) and four version integers at 268, 272,
    /// 276 and 280; 284 is where the last of them ends, so a shorter message is ignored.
    /// </summary>
    void OnOpen(nint p, uint size)
    {
        if (size < 284) return;   // the open text's layout: version at 268, then the build
        _appMajor = (uint)Marshal.ReadInt32(p, 268);
        Log?.Invoke($"MSFS: {ReadString(p + 12, 256)} {_appMajor}.{Marshal.ReadInt32(p, 272)}." +
            $"{Marshal.ReadInt32(p, 276)}.{Marshal.ReadInt32(p, 280)}");
    }

    /// <summary>
    /// Waits up to five seconds for the plan tracker's verdict on the last loaded plan, and adds
    /// which simulator gave it.
    /// </summary>
    public async System.Threading.Tasks.Task<(PlanLoadStatus status, string simulator, string detail)>
        PlanLoadedAsync()
    {
        var (state, reason) = await _planLoads.OutcomeAsync(System.TimeSpan.FromSeconds(5));
        return (state, Simulator, reason);
    }

    /// <summary>
    /// An offered plan answers at once. Otherwise the worker asks the sim for its current plan and
    /// the reply from OnFlightPlanMessage completes the wait, which gives up after three seconds.
    /// </summary>
    async System.Threading.Tasks.Task<byte[]> SimPlanAsync()
    {
        IReadOnlyList<PlanPoint>? offered;
        lock (_gate) offered = _offeredPlan;
        if (offered != null) return NavQuery.Waypoints(offered);
        // Continuations run asynchronously so that completing this from the worker's message pump
        // doesn't run the waiting caller's code on the worker thread.
        var ask = new System.Threading.Tasks.TaskCompletionSource<IReadOnlyList<PlanPoint>?>(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate)
        {
            // A later call replaces this slot, so the sim's reply completes only the latest
            // caller; an earlier one ends on its own timeout.
            _planAsked = ask;
            _navJobs.Enqueue(() =>
            {
                // Runs on the worker; without a connection it answers "no plan" at once instead of
                // letting the caller wait out the timeout.
                if (h == 0) { ask.TrySetResult(null); return; }
                SimConnect_RequestSystemState(h, REQ_FLIGHT_PLAN, "FlightPlan");
            });
        }
        await System.Threading.Tasks.Task.WhenAny(ask.Task,
            System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(3)));
        // Cleared only if still our own, so a newer caller's pending ask isn't wiped.
        lock (_gate) if (_planAsked == ask) _planAsked = null;
        // After WhenAny the task is complete only if the reply came in time; a timeout counts as
        // no plan.
        var plan = ask.Task.IsCompleted ? ask.Task.Result : null;
        Log?.Invoke(plan is { Count: > 0 }
            ? $"Flight plan sent to the app: {plan[0].Ident} to {plan[^1].Ident}, {plan.Count} waypoints"
            : "An app asked for the MSFS flight plan: MSFS has none loaded");
        // No plan gives an empty byte array; a plan, even an empty one, goes through the waypoint
        // encoding.
        return plan == null ? [] : NavQuery.Waypoints(plan);
    }

    // The plan the sim has active. Subscribing is how a change announces
    // itself; asking is for the plan that was already there.
    void SetupFlightPlan(Action<string> note)
    {
        // The subscription makes the sim report each newly activated plan's file under event id
        // 900; the state request gets the plan that was active before we connected, under request
        // id 900.
        SimConnect_SubscribeToSystemEvent(h, EVT_FLIGHT_PLAN, "FlightPlanActivated");
        note("system event FlightPlanActivated");
        SimConnect_RequestSystemState(h, REQ_FLIGHT_PLAN, "FlightPlan");
        note("system state FlightPlan");
    }

    // Into the sim. SimConnect takes a FILE, not waypoints: the plan is
    // written to OurPlan and loaded from there.
    public void LoadFlightPlan(IReadOnlyList<PlanPoint> points)
    {
        // Queued for the worker thread, which holds the connection.
        lock (_gate) _planToLoad = points;
        // The tracker learns of the plan at once, before the worker writes and loads it. A second
        // call before the worker runs replaces the pending plan, so only the last is loaded.
        _planLoads.Received(points.Count);
    }

    // A plan from elsewhere, offered to the apps that ask for the sim's plan.
    // It is not loaded into the sim.
    public void OfferFlightPlan(IReadOnlyList<PlanPoint> points)
    {
        // Bumping the version under the lock lets snapshot readers see that the plan changed.
        lock (_gate)
        {
            _offeredPlan = points;
            _latest.FlightPlan = points;
            _latest.FlightPlanVersion = ++_planVersion;
        }
    }

    /// <summary>
    /// Runs on the worker each pass. Writes the queued plan to OurPlan and asks the sim to load it,
    /// then records the request's packet id so a rejection can be matched to it.
    /// </summary>
    void LoadQueuedPlan()
    {
        IReadOnlyList<PlanPoint>? points;
        // Taken and cleared together under the lock, so a plan queued meanwhile isn't lost between
        // the read and the clear.
        lock (_gate) { points = _planToLoad; _planToLoad = null; }
        // With no connection the plan just taken is not put back.
        if (points == null || h == 0) return;
        if (points.Count < 2)
        {
            Log?.Invoke("Flight plan not loaded into MSFS: it needs at least two waypoints");
            return;
        }
        var altitudes = points.Select(p => p.AltFt).Where(a => !float.IsNaN(a)).ToList();
        // The highest known waypoint altitude is the cruise altitude: altitudes NaN, 3000 and 6500
        // give 6500; with none known, 5500.
        double cruiseAlt = altitudes.Count > 0 ? altitudes.Max() : 5500f;
        var path = OurPlan;
        // Creates the temp subfolder if it isn't there; doing so when it exists is harmless.
        System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, FlightPlanFile.Write(points, cruiseAlt));
        // The file is named without its .pln extension: ".../Torlania GTN.pln" is passed as
        // ".../Torlania GTN".
        if (SimConnect_FlightPlanLoad(h, Path.ChangeExtension(path, null)!) != 0)
        {
            _planLoads.Failed("call");
            Log?.Invoke("Flight plan not sent to MSFS: SimConnect refused the call");
            return;
        }
        // The packet id lets the exception log name this request, and lets the tracker match a
        // later rejection to it.
        uint? packet = null;
        if (SimConnect_GetLastSentPacketID(h, out uint pid) == 0)
        {
            sent[pid] = "flight plan load " + path;
            packet = pid;
        }
        // A null packet means the tracker can't match a rejection to this load.
        _planLoads.Issued(packet);
        Log?.Invoke($"Flight plan asked of MSFS: {points[0].Ident} to {points[^1].Ident}, " +
            $"{points.Count} waypoints ({path})");
    }

    /// <summary>
    /// Handles the replies to the flight plan state request and the plan-activated events, reading
    /// the file name they carry. Returns true for every file-name and system-state message, ours or
    /// not, so Pump doesn't log them as unhandled.
    /// </summary>
    bool OnFlightPlanMessage(uint id, nint p, uint size)
    {
        // An 8-byte receive header, 16 more bytes up to the name at 24, and at least one byte of
        // name.
        if (size < 8 + 16 + 1) return false;
        // && binds tighter than ||. A system-state reply carries its request id at 12, while the
        // filename event carries its event id at 16.
        if (id == RECV_ID_SYSTEM_STATE && Marshal.ReadInt32(p, 12) == REQ_FLIGHT_PLAN
            || id == RECV_ID_EVENT_FILENAME && Marshal.ReadInt32(p, 16) == EVT_FLIGHT_PLAN)
        {
            System.Threading.Tasks.TaskCompletionSource<IReadOnlyList<PlanPoint>?>? ask = null;
            // Only the state request answers a waiting SimPlanAsync; an activation event is read
            // into the snapshot but answers nobody.
            if (id == RECV_ID_SYSTEM_STATE)
                lock (_gate) { ask = _planAsked; _planAsked = null; }
            // The name starts at offset 24 and is read for at most 260 bytes or what's left of the
            // message.
            var plan = ReadPlan(ReadString(p + 24, (int)Math.Min(260, size - 24)), ask != null);
            ask?.TrySetResult(plan);
            return true;
        }
        return id is RECV_ID_EVENT_FILENAME or RECV_ID_SYSTEM_STATE;
    }

    /// <summary>
    /// Finds and parses the plan file the sim named. A foreign plan replaces the snapshot's plan;
    /// ours only tells the tracker it became active, and is returned only when an app asked for it.
    /// </summary>
    IReadOnlyList<PlanPoint>? ReadPlan(string path, bool asked = false)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // The sim may name the file without its extension, as LoadQueuedPlan passes ours, so the
        // bare name and both cases of ".pln" are tried.
        var actual = new[] { path, path + ".pln", path + ".PLN" }.FirstOrDefault(File.Exists);
        if (actual == null) { Log?.Invoke("MSFS flight plan not found: " + path); return null; }
        bool ours = string.Equals(Path.GetFullPath(actual), Path.GetFullPath(OurPlan),
            StringComparison.OrdinalIgnoreCase);
        if (ours) _planLoads.Activated();
        // Ours is what we just loaded: it isn't one to take up unless an app asked for it.
        if (ours && !asked) return null;
        try
        {
            var points = FlightPlanFile.Parse(File.ReadAllText(actual));
            // An empty parse, or our own plan, is returned without touching the snapshot or the
            // offered plan.
            if (points.Count == 0 || ours) return points;
            lock (_gate)
            {
                _offeredPlan = null;   // the sim's own plan replaces an offered one
                _latest.FlightPlan = points;
                _latest.FlightPlanVersion = ++_planVersion;
            }
            Log?.Invoke($"MSFS flight plan: {points[0].Ident} to {points[^1].Ident}, {points.Count} waypoints");
            return points;
        }
        catch (Exception e)
        {
            // Any parse or read failure is logged and counts as no plan.
            Log?.Invoke($"MSFS flight plan {actual} unreadable: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// The fixes from the last complete waypoint list; the field is swapped whole, never changed in
    /// place.
    /// </summary>
    List<PlanPoint> FixesAround() => _fixes;

    // Helipads stop being asked for after three requests in a row went unanswered.
    bool PadsOff => _padsUnanswered >= 3;

    /// <summary>
    /// Registers the airport-record and helipad facility definitions for a new connection and
    /// resets what the last connection left pending. Airport record: lat, lon and alt at 0, 8 and
    /// 16, the two counts at 24 and 28, the name at 32. Runway: lat 0, lon 8, heading 16, length
    /// 20, width 24, the two ends' number and designator at 28 to 40, surface 44, 48 bytes.
    /// Frequency: type 0, frequency 4. Helipad: lat, lon, alt, then heading 24, length 28, width
    /// 32, surface 36, type 40, 44 bytes.
    /// </summary>
    void SetupNavData(Action<string> note)
    {
        void Add(string field)
        { SimConnect_AddToFacilityDefinition(h, DEF_AIRPORT_INFO, field); note("facility field " + field); }
        void Pad(string field)
        { SimConnect_AddToFacilityDefinition(h, DEF_HELIPADS, field); note("facility field (helipads) " + field); }
        // Requests from a closed connection will never be answered, so their pending entries go.
        _vorsIn.Clear(); _ndbsIn.Clear(); _infosIn.Clear();
        _navaidsAsked = DateTime.MinValue;   // ask again, the list may have changed
        // SimConnect fills the fields in the order they were added: OnFacilityData
        // reads them by offset, so order matters.
        Add("OPEN AIRPORT");
        foreach (var f in new[] { "LATITUDE", "LONGITUDE", "ALTITUDE", "N_RUNWAYS",
            "N_FREQUENCIES", "NAME" })
            Add(f);
        Add("OPEN RUNWAY");
        foreach (var f in new[] { "LATITUDE", "LONGITUDE", "HEADING", "LENGTH", "WIDTH",
            "PRIMARY_NUMBER", "PRIMARY_DESIGNATOR", "SECONDARY_NUMBER", "SECONDARY_DESIGNATOR", "SURFACE" })
            Add(f);
        Add("CLOSE RUNWAY");
        Add("OPEN FREQUENCY");
        foreach (var f in new[] { "TYPE", "FREQUENCY" }) Add(f);
        Add("CLOSE FREQUENCY");
        Add("CLOSE AIRPORT");
        // Helipads: a separate definition, answered by a second request per site.
        _padsIn.Clear();
        // A new connection gets three more tries before helipads are given up.
        _padsUnanswered = 0;
        Pad("OPEN AIRPORT");
        Pad("OPEN HELIPAD");
        foreach (var f in new[] { "LATITUDE", "LONGITUDE", "ALTITUDE", "HEADING",
            "LENGTH", "WIDTH", "SURFACE", "TYPE" }) Pad(f);
        Pad("CLOSE HELIPAD");
        Pad("CLOSE AIRPORT");
    }

    /// <summary>
    /// One request per site, with ids from 900,000 up; the timestamp lets AskAirportInfos give up
    /// on it after 15 seconds.
    /// </summary>
    void AskHelipads(string ident, string region)
    {
        if (h == 0 || PadsOff) return;
        uint id = _nextPadsRequest++;
        _padsIn[id] = (ident, [], DateTime.UtcNow);
        SimConnect_RequestFacilityData(h, DEF_HELIPADS, id, ident, region);
    }

    void AskNavaids()
    {
        // At most every 30 seconds; each list comes back in batches to OnNavaidList or
        // OnWaypointList.
        if (h == 0 || (DateTime.UtcNow - _navaidsAsked).TotalSeconds < 30) return;
        _navaidsAsked = DateTime.UtcNow;
        SimConnect_RequestFacilitiesList(h, FACILITY_LIST_VOR, REQ_VORS);
        SimConnect_RequestFacilitiesList(h, FACILITY_LIST_NDB, REQ_NDBS);
        SimConnect_RequestFacilitiesList(h, FACILITY_LIST_WAYPOINT, REQ_WAYPOINTS);
    }

    /// <summary>
    /// Keeps at most three airport-record requests in flight for the snapshot's nearest airports,
    /// skipping sites already known, given up, or pending. It is called each worker pass, after
    /// each airport list and after each finished record, so the list is worked through three at a
    /// time.
    /// </summary>
    void AskAirportInfos()
    {
        if (h == 0) return;
        IReadOnlyList<Airport> airports;
        lock (_gate) airports = _latest.Airports;
        // A site whose record hasn't arrived in 15 s is given up and not asked again,
        // so it doesn't hold a slot forever.
        foreach (var (id, pending) in _infosIn.Where(kv => (DateTime.UtcNow - kv.Value.At).TotalSeconds > 15)
            .ToList())
        {
            _infosIn.Remove(id);
            _infosFailed.Add(pending.Ident);
        }
        // Helipads the same way.
        foreach (var (id, _) in _padsIn.Where(kv => (DateTime.UtcNow - kv.Value.At).TotalSeconds > 15)
            .ToList())
        {
            _padsIn.Remove(id);
            // The log line is written only when the count reaches exactly three; from then on
            // PadsOff stops AskHelipads.
            if (++_padsUnanswered == 3)
                Log?.Invoke(
                    "Helipads: MSFS doesn't answer for them; not asked any more");
        }
        foreach (var a in airports)
        {
            // Three in flight: the rest wait for a slot, freed in OnFacilityDataEnd or by the
            // timeout above.
            if (_infosIn.Count >= InfosInFlight) return;
            if (infos.ContainsKey(a.Ident) || _infosFailed.Contains(a.Ident)
                    || _infosIn.Values.Any(x => x.Ident == a.Ident)) continue;
            uint id = _nextInfoRequest++;
            _infosIn[id] = (a.Ident, [], [], DateTime.UtcNow);
            // Kept for the helipad request made after this record is complete.
            _regions[a.Ident] = a.Region;
            SimConnect_RequestFacilityData(h, DEF_AIRPORT_INFO, id, a.Ident, a.Region);
        }
    }

    /// <summary>
    /// Routes the navigation messages. Facility data for navigation questions and for airport
    /// records share one receive id; the question handlers go first and the request id decides,
    /// with the airport-record handlers taking what they don't claim.
    /// </summary>
    bool OnNavData(uint id, nint p, uint size)
    {
        switch (id)
        {
            case RECV_ID_VOR_LIST or RECV_ID_NDB_LIST:
                OnNavaidList(id == RECV_ID_VOR_LIST, p, size); return true;
            case RECV_ID_WAYPOINT_LIST: OnWaypointList(p, size); return true;
            case RECV_ID_FACILITY_DATA:
                if (!OnQueryData(p, size)) OnFacilityData(p, size); return true;
            case RECV_ID_FACILITY_DATA_END:
                if (!OnQueryEnd(p)) OnFacilityDataEnd(p); return true;
        }
        return false;
    }

    /// <summary>
    /// Reads one batch of a VOR or NDB list. Header: records in this batch at 16, batch index at
    /// 20, batch count at 24, records from 28.
    /// </summary>
    void OnNavaidList(bool vor, nint p, uint size)
    {
        int batch = Marshal.ReadInt32(p, 16), index = Marshal.ReadInt32(p, 20), total = Marshal.ReadInt32(p, 24);
        var into = vor ? _vorsIn : _ndbsIn;
        if (index == 0) into.Clear();
        if (batch > 0)
        {
            // The record size tells the layout apart, and so where the latitude starts
            int record = ((int)size - 28) / batch, latAt = record % 4 == 1 ? 9 : 12;
            for (int i = 0; i < batch; i++)
            {
                nint rec = p + 28 + i * record;
                string name = ReadString(rec, 6).Trim();
                double lat = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(rec, latAt));
                double lon = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(rec, latAt + 8));
                // Read unsigned and divided by 1000, so 15,000 becomes 15.
                int magVar = (int)((uint)Marshal.ReadInt32(rec, latAt + 28) / 1000);
                var type = NavaidType.Ndb;
                if (vor)
                {
                    uint flags = (uint)Marshal.ReadInt32(rec, latAt + 32);
                    // Flag bit 0x2 marks a localiser, which is not kept; bit 0x8 makes a VOR a
                    // VOR/DME.
                    if ((flags & 0x2) != 0) continue;   // a localiser
                    type = (flags & 0x8) != 0 ? NavaidType.VorDme : NavaidType.Vor;
                }
                if (name.Length > 0) into.Add(new(name, type, lat, lon, magVar));
            }
        }
        // Only the last batch publishes; batch index 0 starts the list afresh.
        if (index < total - 1) return;
        // A copy, so the list being filled by the next pass is never the one published.
        if (vor) _vors = new(_vorsIn); else _ndbs = new(_ndbsIn);
        lock (_gate)
        {
            float lat = _latest.Get(Ids.Lat), lon = _latest.Get(Ids.Lon);
            // Without a known position the navaid list in the snapshot is left as it was;
            // otherwise it becomes the 40 nearest of both kinds.
            if (!float.IsNaN(lat))
                _latest.Navaids = Navaid.Nearest(_vors.Concat(_ndbs), lat, lon, NearestNavaids);
        }
    }

    /// <summary>
    /// Same batch layout as OnNavaidList; fixes carry no altitude, so NaN.
    /// </summary>
    void OnWaypointList(nint p, uint size)
    {
        int batch = Marshal.ReadInt32(p, 16), index = Marshal.ReadInt32(p, 20), total = Marshal.ReadInt32(p, 24);
        if (index == 0) _fixesIn.Clear();
        if (batch > 0)
        {
            int record = ((int)size - 28) / batch, latAt = record % 4 == 1 ? 9 : 12;
            for (int i = 0; i < batch; i++)
            {
                nint rec = p + 28 + i * record;
                string name = ReadString(rec, 6).Trim();
                double lat = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(rec, latAt));
                double lon = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(rec, latAt + 8));
                // Coordinates out of range are not a position
                if (name.Length > 0 && Math.Abs(lat) <= 90 && Math.Abs(lon) <= 180)
                    _fixesIn.Add(new(name, PlanPoint.Waypoint, lat, lon, float.NaN));
            }
        }
        if (index < total - 1) return;
        // The new list replaces the old in one reference swap, which FixesAround reads without a
        // lock.
        _fixes = new(_fixesIn);
    }

    /// <summary>
    /// Reads one subfacility of an airport record or helipad reply into the site's pending entry.
    /// Header: request id at 12, subfacility type at 24, data from 40; each record is read only
    /// when it has its full size.
    /// </summary>
    void OnFacilityData(nint p, uint size)
    {
        // Number and side of one runway end, as RunwayEnd but with 4 as "W": 16 with 1 gives
        // "16L"; a number outside 1..36 gives only the side.
        string Side(int number, int designator) => (number >= 1 && number <= 36
            ? number.ToString("00") : "") + designator switch
        { 1 => "L", 2 => "R", 3 => "C", 4 => "W", _ => "" };
        uint reqId = (uint)Marshal.ReadInt32(p, 12);
        int type = Marshal.ReadInt32(p, 24);
        if (_padsIn.TryGetValue(reqId, out var pad))
        {
            // Helipad requests are told apart by their id; anything in them but a full helipad
            // record is ignored.
            if (type == FAC_HELIPAD && size - 40 >= HelipadBytes) pad.Pads.Add(ReadHelipad(p + 40));
            return;
        }
        if (!_infosIn.TryGetValue(reqId, out var partial)) return;

        nint d = p + 40;
        double F64(int o) => BitConverter.Int64BitsToDouble(Marshal.ReadInt64(d, o));
        float F32(int o) => BitConverter.Int32BitsToSingle(Marshal.ReadInt32(d, o));
        int I32(int o) => Marshal.ReadInt32(d, o);

        int bytes = (int)size - 40;
        switch (type)
        {
            case FAC_AIRPORT:
                // Kept per request until the record's end arrives, when OnFacilityDataEnd turns it
                // into the shown name.
                if (bytes >= AirportBytes)
                    _infoNames[reqId] = ReadString(d + 32, 32);   // after lat, lon, alt and the two counts
                return;
            case FAC_RUNWAY when bytes >= RunwayBytes:
                // 16/1 and 34/2 give "16L/34R".
                string number = Side(I32(28), I32(32)) + "/" + Side(I32(36), I32(40));
                // Position from the doubles at 0 and 8, heading as read, length and width from
                // metres to feet.
                partial.Runways.Add(new(number, F32(16), F32(20) * 3.28084, F32(24) * 3.28084,
                    F64(0), F64(8), I32(44)));
                return;
            case FAC_FREQUENCY when bytes >= FrequencyBytes:
                long hz = (uint)I32(4);
                // 118,300,000 Hz becomes 118,300 kHz; 118,300 is already kHz and stays.
                int khz = (int)(hz >= 1_000_000 ? hz / 1000 : hz);   // Hz in FS2024, kHz in 2020
                // Only the VHF communication and navigation band is kept.
                if (khz is < 108000 or > 137000) return;
                partial.Freqs.Add(new(I32(0), khz));
                return;
            case FAC_RUNWAY:
            case FAC_FREQUENCY:
                break;   // too short: reported once, below
            default:
                return;
        }
        // Logged once per facility type; 1000 + type keeps these keys apart from message ids in
        // the same set.
        if (_loggedRecv.Add((uint)(1000 + type)))
            Log?.Invoke($"Facility data of type {type}: {bytes} bytes, expected more");
    }

    // A helipad record: position and altitude, then heading, size, surface and type.
    public static Helipad ReadHelipad(nint d)
    {
        double F64(int o) => BitConverter.Int64BitsToDouble(Marshal.ReadInt64(d, o));
        float F32(int o) => BitConverter.Int32BitsToSingle(Marshal.ReadInt32(d, o));
        return new(F64(0), F64(8), F64(16) * 3.28084, F32(24), F32(28) * 3.28084,
            F32(32) * 3.28084, Marshal.ReadInt32(d, 36), Marshal.ReadInt32(d, 40), null);
    }

    /// <summary>
    /// Names with any lower-case letter are kept as they are; all-capital names are recased word by
    /// word. "AEROPUERTO DE LA PAZ" becomes "Aeropuerto de LA Paz": "de" stays lower, and "LA", two
    /// letters, stays upper.
    /// </summary>
    static string TitleCase(string n)
    {
        n = n.Trim();
        if (n.Length == 0 || n.Any(char.IsLower)) return n;
        // Short all-letter words stay upper case (codes), apart from "de" and "di".
        return string.Join(' ', n.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Length <= 2 && w.All(char.IsLetter) && w is not ("de" or "di")
                ? w.ToUpperInvariant() : char.ToUpperInvariant(w[0]) + w[1..]));
    }

    /// <summary>
    /// Completes a request when the sim sends its end marker. For helipads the pads are attached to
    /// that site's finished record; for an airport record the runways, frequencies and name become
    /// an AirportInfo, published, then helipads are asked and the next record.
    /// </summary>
    void OnFacilityDataEnd(nint p)
    {
        uint id = (uint)Marshal.ReadInt32(p, 12);
        if (_padsIn.Remove(id, out var pd))
        {
            // Resets the run of unanswered helipad requests, so only three timeouts in a row turn
            // helipads off.
            _padsUnanswered = 0;   // one answered: helipads are there on this system
            // A site with no finished record gets its helipads dropped.
            if (infos.TryGetValue(pd.Ident, out var ipd))
            {
                infos[pd.Ident] = ipd with { Helipads = pd.Pads };
                lock (_gate) _latest.AirportInfos = new Dictionary<string, AirportInfo>(infos);
            }
            return;
        }
        if (!_infosIn.Remove(id, out var partial)) return;
        _infoNames.Remove(id, out string? shown);
        // Runways are listed longest first, and frequencies with the same type and kHz count once;
        // a site without a name record gets an empty name.
        infos[partial.Ident] = new(partial.Ident,
            partial.Runways.OrderByDescending(r => r.LengthFt).ToList(),
            partial.Freqs.DistinctBy(f => (f.Type, f.Khz)).ToList(),
            TitleCase(shown ?? ""), null);
        lock (_gate) _latest.AirportInfos = new Dictionary<string, AirportInfo>(infos);   // a new dictionary: all readers keep theirs
        AskHelipads(partial.Ident, _regions.GetValueOrDefault(partial.Ident, ""));
        AskAirportInfos();   // a slot is free again: the rest of the list goes on
    }

    // The definitions the apps' navigation questions are asked through, one per kind of question,
    // so the replies are told apart by definition.
    void SetupNavQuery(Action<string> note)
    {
        string[] Leg(string open, string close) =>
            [open, "FIX_LATITUDE", "FIX_LONGITUDE", "ALTITUDE1", "FIX_TYPE", "FIX_ICAO", close];
        string[] RwyEnr(string open, string close) =>
            [open, "NAME", "OPEN RUNWAY_TRANSITION", "RUNWAY_NUMBER", "RUNWAY_DESIGNATOR", "CLOSE RUNWAY_TRANSITION",
            "OPEN ENROUTE_TRANSITION", "NAME", "CLOSE ENROUTE_TRANSITION", close];
        string[] WithTrans(string open, string close) =>
        [
            open, "NAME", .. Leg("OPEN APPROACH_LEG", "CLOSE APPROACH_LEG"),
            "OPEN RUNWAY_TRANSITION", "RUNWAY_NUMBER", "RUNWAY_DESIGNATOR",
            .. Leg("OPEN APPROACH_LEG", "CLOSE APPROACH_LEG"), "CLOSE RUNWAY_TRANSITION",
            "OPEN ENROUTE_TRANSITION", "NAME", .. Leg("OPEN APPROACH_LEG", "CLOSE APPROACH_LEG"),
            "CLOSE ENROUTE_TRANSITION", close
        ];
        void AddFields(uint def, string[] fields)
        {
            foreach (var f in fields)
            {
                SimConnect_AddToFacilityDefinition(h, def, f);
                note($"facility field {f} (definition {def})");
            }
        }

        // Questions from a closed connection will never be answered, so their registrations go.
        _asked.Clear();
        AddFields(DEF_FIND_APT, ["OPEN AIRPORT", "LATITUDE", "LONGITUDE", "ALTITUDE", "CLOSE AIRPORT"]);
        AddFields(DEF_FIND_VOR, ["OPEN VOR", "VOR_LATITUDE", "VOR_LONGITUDE", "CLOSE VOR"]);
        AddFields(DEF_FIND_NDB, ["OPEN NDB", "LATITUDE", "LONGITUDE", "CLOSE NDB"]);
        AddFields(DEF_FIND_WPT, ["OPEN WAYPOINT", "LATITUDE", "LONGITUDE", "CLOSE WAYPOINT"]);
        AddFields(DEF_PROCS, ["OPEN AIRPORT", "LATITUDE", "OPEN APPROACH", "TYPE", "SUFFIX", "RUNWAY_NUMBER",
            "RUNWAY_DESIGNATOR", "CLOSE APPROACH", "OPEN DEPARTURE", "NAME", "CLOSE DEPARTURE",
            "OPEN ARRIVAL", "NAME", "CLOSE ARRIVAL", "CLOSE AIRPORT"]);
        AddFields(DEF_LEGS_P, ["OPEN AIRPORT", "LATITUDE", "OPEN APPROACH", "TYPE",
            .. Leg("OPEN FINAL_APPROACH_LEG", "CLOSE FINAL_APPROACH_LEG"), "CLOSE APPROACH", "CLOSE AIRPORT"]);
        AddFields(DEF_LEGS_D, ["OPEN AIRPORT", "LATITUDE", "OPEN DEPARTURE", "NAME",
            .. Leg("OPEN APPROACH_LEG", "CLOSE APPROACH_LEG"), "CLOSE DEPARTURE", "CLOSE AIRPORT"]);
        AddFields(DEF_LEGS_A, ["OPEN AIRPORT", "LATITUDE", "OPEN ARRIVAL", "NAME",
            .. Leg("OPEN APPROACH_LEG", "CLOSE APPROACH_LEG"), "CLOSE ARRIVAL", "CLOSE AIRPORT"]);
        AddFields(DEF_TRANS, ["OPEN AIRPORT", "LATITUDE", "OPEN APPROACH", "TYPE",
            "OPEN APPROACH_TRANSITION", "IAF_ICAO", "CLOSE APPROACH_TRANSITION", "CLOSE APPROACH",
            .. RwyEnr("OPEN DEPARTURE", "CLOSE DEPARTURE"),
            .. RwyEnr("OPEN ARRIVAL", "CLOSE ARRIVAL"),
            "CLOSE AIRPORT"]);
        AddFields(DEF_LEGS_D_T, ["OPEN AIRPORT", "LATITUDE", .. WithTrans("OPEN DEPARTURE", "CLOSE DEPARTURE"), "CLOSE AIRPORT"]);
        AddFields(DEF_LEGS_A_T, ["OPEN AIRPORT", "LATITUDE", .. WithTrans("OPEN ARRIVAL", "CLOSE ARRIVAL"), "CLOSE AIRPORT"]);
        AddFields(DEF_LEGS_P_T, ["OPEN AIRPORT", "LATITUDE", "OPEN APPROACH", "TYPE", "OPEN APPROACH_TRANSITION", "IAF_ICAO",
            .. Leg("OPEN APPROACH_LEG", "CLOSE APPROACH_LEG"), "CLOSE APPROACH_TRANSITION",
            .. Leg("OPEN FINAL_APPROACH_LEG", "CLOSE FINAL_APPROACH_LEG"), "CLOSE APPROACH", "CLOSE AIRPORT"]);
        AddFields(DEF_TAXI, [
            "OPEN AIRPORT", "LATITUDE", "LONGITUDE",
            "OPEN TAXI_POINT", "TYPE", "ORIENTATION", "BIAS_X", "BIAS_Z", "CLOSE TAXI_POINT",
            "OPEN TAXI_PARKING", "TYPE", "NAME", "NUMBER", "HEADING", "RADIUS", "BIAS_X", "BIAS_Z",
            "CLOSE TAXI_PARKING",
            "OPEN TAXI_PATH", "TYPE", "WIDTH", "RUNWAY_NUMBER", "RUNWAY_DESIGNATOR", "START", "END",
            "NAME_INDEX", "CLOSE TAXI_PATH",
            "OPEN TAXI_NAME", "NAME", "CLOSE TAXI_NAME",
            "CLOSE AIRPORT"]);
        AddFields(DEF_ILS_RWY, [
            "OPEN AIRPORT", "LATITUDE",
            "OPEN RUNWAY", "PRIMARY_NUMBER", "PRIMARY_DESIGNATOR", "PRIMARY_ILS_ICAO", "PRIMARY_ILS_REGION",
            "SECONDARY_NUMBER", "SECONDARY_DESIGNATOR", "SECONDARY_ILS_ICAO", "SECONDARY_ILS_REGION",
            "CLOSE RUNWAY", "CLOSE AIRPORT"]);
        AddFields(DEF_ILS_LOC, ["OPEN VOR", "FREQUENCY", "LOCALIZER", "HAS_GLIDE_SLOPE", "CLOSE VOR"]);
        AddFields(DEF_AIRWAY, [
            "OPEN WAYPOINT", "LATITUDE", "LONGITUDE",
            "OPEN ROUTE", "NAME", "NEXT_ICAO", "NEXT_REGION", "PREV_ICAO", "PREV_REGION", "CLOSE ROUTE",
            "CLOSE WAYPOINT"]);
    }

    /// <summary>
    /// Registers a request id for the question before sending, so its replies find their question.
    /// The lock matters because QueryAsync clears a question's open ids from another thread.
    /// </summary>
    uint RequestFor(Asked q, uint def, string icao, string region = "")
    {
        uint id = _nextQueryRequest++;
        lock (_gate) { _asked[id] = q; q.Open.Add(id); }
        SimConnect_RequestFacilityData(h, def, id, icao, region);
        if (SimConnect_GetLastSentPacketID(h, out uint last) == 0) sent[last] = $"navigation data {icao} (definition {def})";
        return id;
    }

    // "16L", "09R": 2-digit runway number, then the side: 1 LEFT, 2 RIGHT, 3 CENTER.
    static string RunwayEnd(int number, int designator) =>
        (number >= 1 && number <= 36 ? number.ToString("00") : "") + designator switch
        {
            1 => "L", 2 => "R", 3 => "C", _ => ""
        };

    // ----- Query IO -----

    public async Task<byte[]?> QueryAsync(int kind, string[] args)
    {
        // These three are answered without a question of their own being registered.
        if (kind == NavQuery.SimPlan) return await SimPlanAsync();   // the flight plan
        // Walks the airway one fix at a time through AirwayStepAsync.
        if (kind == NavQuery.Airway) return await AirwayAsync(args);   // an airway between two fixes
        // Answered from the last waypoint list, without asking the sim.
        if (kind == NavQuery.Fixes) return NavQuery.FixesNear(FixesAround(), args);
        string ident = args.Length > 0 ? args[0].Trim().ToUpperInvariant() : "";
        // An empty ident gives null.
        if (ident.Length == 0) return null;
        var q = new Asked { Kind = kind, Ident = ident };
        if (kind is NavQuery.Legs or NavQuery.Transitions)
        {
            // Legs and transitions need a procedure kind and index. A runway transition and an enroute
            // transition may follow.
            if (args.Length < 3 || !int.TryParse(args[2], out q.ProcIndex)) return null;
            q.ProcKind = args[1];
            if (args.Length > 3) q.RwyTrans = args[3].Trim().ToUpperInvariant();
            if (args.Length > 4) q.EnrTrans = args[4].Trim().ToUpperInvariant();
        }
        // SimConnect calls are made only on the worker, which holds the connection.
        lock (_gate) _navJobs.Enqueue(() => Ask(q));
        // Taxiways get 10 seconds, ILS 6 (it takes two rounds of requests), the rest 4.
        await Task.WhenAny(q.Done.Task, Task.Delay(TimeSpan.FromSeconds(
            kind == NavQuery.Taxiways ? 10 : kind == NavQuery.Ils ? 6 : 4)));
        // With its ids gone, late replies find no question and fall to the airport-record
        // handlers, which don't know them either.
        lock (_gate) { foreach (var id in q.Open) _asked.Remove(id); q.Open.Clear(); }
        // After a timeout the answer is built from whatever has arrived so far, under the
        // question's lock, which a reply being read into it holds.
        lock (q) return q.Done.Task.IsCompleted ? q.Done.Task.Result : Result(q);
    }

    /// <summary>
    /// Sends the facility requests a question needs. A Find asks all four kinds of point at once
    /// and remembers which request was which, so each reply is labelled; a question of a kind not
    /// listed is answered null at once.
    /// </summary>
    void Ask(Asked q)
    {
        uint Request(uint def, string region = "") =>
            RequestFor(q, def, q.Ident, region.Length > 0 ? region : q.Region);
        // Without a connection the question is answered null rather than left to time out.
        if (h == 0) { q.Done.TrySetResult(null); return; }
        switch (q.Kind)
        {
            case NavQuery.Find:
                foreach (var (def, type) in new[] { (DEF_FIND_APT, PlanPoint.Airport), (DEF_FIND_VOR, PlanPoint.Vor),
                    (DEF_FIND_NDB, PlanPoint.Ndb), (DEF_FIND_WPT, PlanPoint.Waypoint) })
                    q.RequestKind[Request(def)] = type;
                break;
            case NavQuery.Procedures: Request(DEF_PROCS); break;
            case NavQuery.Legs:
            {
                // With either transition named, the definition that also carries the transitions'
                // legs is used. "D" is a departure, "A" an arrival, and anything else an approach.
                uint legsDef = q.RwyTrans.Length > 0 || q.EnrTrans.Length > 0
                    ? q.ProcKind switch { "D" => DEF_LEGS_D_T, "A" => DEF_LEGS_A_T, _ => DEF_LEGS_P_T }
                    : q.ProcKind switch { "D" => DEF_LEGS_D, "A" => DEF_LEGS_A, _ => DEF_LEGS_P };
                Request(legsDef);
                break;
            }
            case NavQuery.Transitions: Request(DEF_TRANS); break;
            case NavQuery.Taxiways: Request(DEF_TAXI); break;
            case NavQuery.Ils: Request(DEF_ILS_RWY); break;   // ILS per runway end
            case AirwayStep: Request(DEF_AIRWAY); break;
            default: q.Done.TrySetResult(null); break;
        }
    }

    /// <summary>
    /// Takes one job at a time under the lock and runs it outside, so threads queueing jobs aren't
    /// held up while the job talks to the sim.
    /// </summary>
    void RunNavJobs()
    {
        while (true)
        {
            Action job;
            lock (_gate) { if (_navJobs.Count == 0) return; job = _navJobs.Dequeue(); }
            job();
        }
    }

    // A reply belongs to the question that opened its request.
    bool OnQueryData(nint p, uint size)
    {
        uint reqId = (uint)Marshal.ReadInt32(p, 12);
        Asked? q;
        lock (_gate) _asked.TryGetValue(reqId, out q);
        if (q == null) return false;
        uint unique = (uint)Marshal.ReadInt32(p, 16), parent = (uint)Marshal.ReadInt32(p, 20);
        int type = Marshal.ReadInt32(p, 24), n = Marshal.ReadInt32(p, 32);
        nint d = p + 40;
        double F64(int o) => BitConverter.Int64BitsToDouble(Marshal.ReadInt64(d, o));
        float F32(int o) => BitConverter.Int32BitsToSingle(Marshal.ReadInt32(d, o));
        int I32(int o) => Marshal.ReadInt32(d, o);
        int bytes = (int)size - 40;

        // Held while writing into the question, as QueryAsync and AirwayStepAsync hold it while
        // reading what arrived after a timeout.
        lock (q)
        switch (q.Kind)
        {
            case NavQuery.Find:
                if (bytes >= 16)
                {
                    // Which of the four definitions this reply answers; the point takes that type.
                    byte found = q.RequestKind.GetValueOrDefault(reqId, PlanPoint.User);
                    float altFt = found == PlanPoint.Airport && bytes >= 24 ? (float)(F64(16) * 3.28084) : float.NaN;
                    double lat = F64(0), lon = F64(8);
                    // A position of exactly 0, 0 is taken as nothing found.
                    if (lat != 0 || lon != 0)
                        q.Found.Add(new(q.Ident, found, lat, lon, altFt));
                }
                break;
            case NavQuery.Procedures:
                // The index n is what a Legs or Transitions question later names the procedure by.
                if (type == FAC_APPROACH && bytes >= 16)
                    q.Procs.Add(("P", n, ApproachName(I32(0), I32(4), I32(8), I32(12))));
                else if (type is FAC_DEPARTURE or FAC_ARRIVAL && bytes >= 1)
                    q.Procs.Add((type == FAC_DEPARTURE ? "D" : "A", n, ReadString(d, Math.Min(bytes, 8))));
                break;
            case AirwayStep:
                if (type == FAC_ROUTE && bytes >= 64)
                    q.Routes.Add((ReadString(d, 32).Trim(), ReadString(d + 32, 8).Trim(),
                        ReadString(d + 40, 8).Trim(), ReadString(d + 48, 8).Trim(), ReadString(d + 56, 8).Trim()));
                else if (type == FAC_WAYPOINT && bytes >= 16) { q.Lat = F64(0); q.Lon = F64(8); }
                break;
            // The first round collects runway ends with an ILS; OnQueryEnd then asks each
            // localiser, and the second round's replies are found by request id.
            case NavQuery.Ils:   // ILS per runway end
                if (q.IlsRequest.TryGetValue(reqId, out string? end))
                {
                    if (bytes >= 12)
                    {
                        // 110,300,000 Hz gives 110,300 kHz. A line reads
                        // "16L|ident|110300|course|1", the course with one decimal and the last
                        // field 1 when there is a glide slope.
                        uint hz = (uint)I32(0), khz = hz > 1_000_000 ? hz / 1000 : hz;
                        string icao = q.IlsEnds.FirstOrDefault(e => e.End == end).Icao;
                        q.IlsFound.Add($"{end}|{icao}|{khz}|{F32(4).ToString("0.0", CultureInfo.InvariantCulture)}|{(I32(8) != 0 ? 1 : 0)}");
                    }
                }
                else if (type == FAC_RUNWAY && bytes >= 48)
                {
                    // Both ends of the runway, each with its own ILS
                    foreach (int at in new[] { 0, 24 })
                    {
                        string ilsIcao = ReadString(d + at + 8, 8).Trim();
                        string runwayEnd = RunwayEnd(I32(at), I32(at + 4));
                        if (ilsIcao.Length > 0 && runwayEnd.Length > 0)
                            q.IlsEnds.Add((runwayEnd, ilsIcao, ReadString(d + at + 16, 8).Trim()));
                    }
                }
                break;
            case NavQuery.Taxiways:
                switch (type)
                {
                    case FAC_AIRPORT when bytes >= 16: q.Taxi.Lat = F64(0); q.Taxi.Lon = F64(8); break;
                    // Each taxiway element is kept under its index, so the taxi layout's cross
                    // references between elements can be resolved.
                    case FAC_TAXI_POINT when bytes >= 16: q.Taxi.Points[n] = new(I32(0), F32(8), F32(12)); break;
                    case FAC_TAXI_PARKING when bytes >= 28:
                        q.Taxi.Parkings[n] = new(I32(0), I32(4), I32(8), F32(12), F32(16), F32(20), F32(24)); break;
                    case FAC_TAXI_PATH when bytes >= 28:
                        q.Taxi.Paths[n] = new(I32(0), F32(4), I32(8), I32(12), I32(16), I32(20), I32(24)); break;
                    case FAC_TAXI_NAME when bytes >= 1: q.Taxi.Names[n] = ReadString(d, Math.Min(bytes, 32)).Trim(); break;
                }
                break;
            case NavQuery.Transitions:
            {
                // The procedure kind selects which subfacilities count as procedures; their unique
                // ids map to indexes, so Result can find the one asked for.
                int procType = q.ProcKind switch { "D" => FAC_DEPARTURE, "A" => FAC_ARRIVAL, _ => FAC_APPROACH };
                if (type == procType)
                    q.ParentIndex[unique] = n;
                else if (Transition(type, d, bytes) is { } named)
                    q.Trans[unique] = (parent, named.Code, named.Name);
                break;
            }
            case NavQuery.Legs:
            {
                if (type is FAC_APPROACH or FAC_DEPARTURE or FAC_ARRIVAL)
                    q.ParentIndex[unique] = n;   // each procedure's own subfacility
                else if (Transition(type, d, bytes) is { } trans)
                    q.Trans[unique] = (parent, trans.Code, trans.Name);
                else if (type is FAC_FINAL_APPROACH_LEG or FAC_APPROACH_LEG && bytes >= LegBytes)
                {
                    string ident = ReadString(d + 24, 8).Trim();
                    if (ident.Length > 0)
                    {
                        // The fix type arrives as a character code: 'A' airport, 'V' VOR, 'N' NDB,
                        // 'W' waypoint, anything else a user point.
                        byte fixType = (char)I32(20) switch { 'A' => PlanPoint.Airport, 'V' => PlanPoint.Vor, 'N' => PlanPoint.Ndb, 'W' => PlanPoint.Waypoint, _ => PlanPoint.User };
                        float alt = F32(16);
                        // An altitude of 0 or less means none, NaN; otherwise metres become feet.
                        q.Legs.Add(((int)parent, n, new(ident, fixType,
                            F64(0), F64(8), alt > 0 ? alt * 3.28084f : float.NaN)));
                    }
                }
                break;
            }
        }
        return true;
    }

    /// <summary>
    /// Ends one of a question's requests. The question is done only when all its requests have
    /// ended; an ILS question then gets a second round, one localiser request per runway end.
    /// </summary>
    bool OnQueryEnd(nint p)
    {
        uint id = (uint)Marshal.ReadInt32(p, 12);
        Asked? q;
        lock (_gate)
        {
            // An end for a request no question owns is left to the airport-record handler.
            if (!_asked.Remove(id, out q)) return false;
            q.Open.Remove(id);
            if (q.Open.Count > 0) return true;
        }
        if (q.Kind == NavQuery.Ils && !q.IlsSecondRound && q.IlsEnds.Count > 0)
        {
            q.IlsSecondRound = true;
            foreach (var (end, icao, region) in q.IlsEnds)
                q.IlsRequest[RequestFor(q, DEF_ILS_LOC, icao, region)] = end;
            // The question's open ids now hold only the localiser requests, so their ends complete
            // it.
            return true;
        }
        q.Done.TrySetResult(Result(q));
        return true;
    }

    // ----- Assembly -----

    byte[]? Result(Asked q)
    {
        // The unique id of the procedure whose index was asked for; 0 when none matched.
        uint ParentOf() => q.ParentIndex.FirstOrDefault(kv => kv.Value == q.ProcIndex).Key;
        // Legs in sequence order under one parent.
        List<PlanPoint> LegsOf(uint parent) => q.Legs.Where(l => l.Parent == (int)parent)
            .OrderBy(l => l.Seq).Select(l => l.Point).ToList();
        List<PlanPoint> TransitionLegs(uint parent, char code, string name)
        {
            // No name means no transition: an empty list, not an error.
            if (name.Length == 0) return [];
            return q.Trans.Where(t => t.Value.Parent == parent && t.Value.Code == code
                    && t.Value.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                .Select(t => LegsOf(t.Key)).FirstOrDefault() ?? [];
        }

        switch (q.Kind)
        {
            case NavQuery.Find: return NavQuery.Waypoints(q.Found);
            case NavQuery.Procedures:
                // One line per procedure, "kind|index|name", departures first, then arrivals, then
                // approaches, each by index.
                return Encoding.ASCII.GetBytes(string.Join("\n", q.Procs
                    .OrderBy(x => x.Kind is "D" ? 0 : x.Kind == "A" ? 1 : 2).ThenBy(x => x.Id)
                    .Select(x => $"{x.Kind}|{x.Id}|{x.Name}")));
            case NavQuery.Taxiways: return q.Taxi.Encode(60000);
            case NavQuery.Ils:
                return Encoding.ASCII.GetBytes(string.Join("\n", q.IlsFound.OrderBy(x => x)));
            case NavQuery.Legs:
            {
                uint parent = ParentOf();
                var legs = LegsOf(parent);
                // A departure flies runway transition, procedure, enroute transition; an arrival
                // the other way round; an approach its chosen transition, then its own legs.
                IEnumerable<PlanPoint> route = q.ProcKind switch
                {
                    "D" => TransitionLegs(parent, 'R', q.RwyTrans).Concat(legs)
                        .Concat(TransitionLegs(parent, 'E', q.EnrTrans)),
                    "A" => TransitionLegs(parent, 'E', q.EnrTrans).Concat(legs)
                        .Concat(TransitionLegs(parent, 'R', q.RwyTrans)),
                    _ => TransitionLegs(parent, 'E', q.EnrTrans).Concat(legs),
                };
                return NavQuery.Waypoints(route.ToList());
            }
            case NavQuery.Transitions:
            {
                uint parent = ParentOf();
                // An unknown procedure gives an empty array, which is not the same as null.
                if (parent == 0) return [];
                // Keyed by kind and name: a runway and an enroute transition may share a name.
                var names = q.Trans.Values.Where(t => t.Parent == parent && t.Name.Length > 0)
                    .Select(t => $"{t.Code}|{t.Name}").Distinct().OrderBy(x => x);
                return Encoding.ASCII.GetBytes(string.Join("\n", names));
            }
            default: return null;
        }
    }

    // Airway fixes between an entry and an exit: the walk follows the airway's
    // next and previous fixes from the entry, one request per fix.

    async Task<Asked?> AirwayStepAsync(string ident, string region)
    {
        var q = new Asked { Kind = AirwayStep, Ident = ident, Region = region };
        lock (_gate) _navJobs.Enqueue(() => Ask(q));
        await Task.WhenAny(q.Done.Task, Task.Delay(TimeSpan.FromSeconds(3)));
        lock (_gate) { foreach (var id in q.Open) _asked.Remove(id); q.Open.Clear(); }
        // A step whose fix sent no position counts as no answer. Read under the question's lock,
        // as a timed-out question's answer is.
        lock (q) return double.IsNaN(q.Lat) ? null : q;
    }

    /// <summary>
    /// Arguments are entry fix, airway name and exit fix. The entry's routes give the airway's
    /// neighbours, and the walk goes forward, then backward, at most 80 hops each, one request per
    /// hop. Entry A, next B, next C as exit gives [B, C]; the entry itself is not in the list.
    /// </summary>
    async Task<byte[]?> AirwayAsync(string[] args)
    {
        if (args.Length < 3) return null;
        string entry = args[0].Trim().ToUpperInvariant(), name = args[1].Trim().ToUpperInvariant();
        string exit = args[2].Trim().ToUpperInvariant();
        var st = await AirwayStepAsync(entry, "");
        var route = st?.Routes.FirstOrDefault(r => r.Airway.Equals(name, StringComparison.OrdinalIgnoreCase));
        // No answer for the entry, or the entry isn't on the airway: an empty list.
        if (st == null || route?.Airway == null) return NavQuery.Waypoints([]);
        foreach (bool forward in new[] { true, false })
        {
            var fixes = new List<PlanPoint>();
            var r = route.Value;
            // A fix seen before ends that direction, so an airway whose links loop can't walk
            // forever.
            var seen = new HashSet<string> { entry };
            for (int hop = 0; hop < 80; hop++)
            {
                var (next, region) = forward ? (r.Next, r.NextRegion) : (r.Prev, r.PrevRegion);
                if (next.Length == 0 || !seen.Add(next)) break;
                var step = await AirwayStepAsync(next, region);
                if (step == null) break;
                fixes.Add(new(next, PlanPoint.Waypoint, step.Lat, step.Lon, float.NaN));
                if (next == exit) return NavQuery.Waypoints(fixes);
                var onward = step.Routes.FirstOrDefault(x => x.Airway.Equals(name,
                    StringComparison.OrdinalIgnoreCase));
                if (onward.Airway == null) break;
                r = onward;
            }
        }
        // Neither direction reached the exit.
        return NavQuery.Waypoints([]);
    }

    // A runway transition is named after its runway ("RW16L", or "ALL"); an
    // approach or enroute transition after its fix.
    static (char Code, string Name)? Transition(int type, nint d, int have) => type switch
    {
        FAC_RUNWAY_TRANSITION when have >= 8 => ('R', RunwayEnd(Marshal.ReadInt32(d, 0), Marshal.ReadInt32(d, 4))
            is { Length: > 0 } r ? $"RW{r}" : "ALL"),
        FAC_APPROACH_TRANSITION or FAC_ENROUTE_TRANSITION when have >= 1
            => ('E', ReadString(d, Math.Min(have, 8)).Trim()),
        _ => null
    };

    /// <summary>
    /// Type 4, suffix 0, runway 16, designator 1 gives "ILS 16L"; suffix 90 ('Z') gives "ILS-Z
    /// 16L". A type outside 1..11 is named "APPROACH".
    /// </summary>
    static string ApproachName(int type, int suffix, int runway, int designator) =>
        (type switch
        {
            1 => "GPS", 2 => "VOR", 3 => "NDB", 4 => "ILS", 5 => "LOC", 6 => "SDF",
            7 => "LDA", 8 => "VOR/DME", 9 => "NDB/DME", 10 => "RNAV", 11 => "LOC BC",
            _ => "APPROACH"
        }) + (suffix is >= 65 and <= 90 ? "-" + (char)suffix : "")
            + (runway >= 1 && runway <= 36 ? " " + runway.ToString("00") + designator switch
            {
                1 => "L", 2 => "R", 3 => "C", _ => ""
            } : "");

    // The SimConnect.dll the resolver settled on.
    public static string? SimConnectPath { get; private set; }

    // Where SimConnect.dll may be, in the order tried: beside the app, where the
    // SDK's environment variables point, the SDKs' default folders, MobiFlight's.
    public static IEnumerable<string> SimConnectCandidates()
    {
        // Beside the app first; an SDK variable counts only when it is set and not empty.
        yield return Path.Combine(AppContext.BaseDirectory, Dll);
        foreach (var env in new[] { "MSFS2024_SDK", "MSFS_SDK" })
            if (Environment.GetEnvironmentVariable(env) is { Length: > 0 } sdk)
                yield return Path.Combine(sdk, "SimConnect SDK", "lib", Dll);
        yield return Path.Combine("C:\\MSFS 2024 SDK", "SimConnect SDK", "lib", Dll);
        yield return Path.Combine("C:\\MSFS SDK", "SimConnect SDK", "lib", Dll);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        yield return Path.Combine(appData, "MobiFlight", "MobiFlight Connector", Dll);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        yield return Path.Combine(programFiles, "MobiFlight", "MobiFlight Connector", Dll);
    }

    // The copies rejected on the way to a working one: what to say when there IS none.
    public static List<string> Rejected { get; } = [];

    // What's wrong with a file as the native 64-bit SimConnect.dll, or null if nothing.
    public static string? Inspect(string path)
    {
        // Reads the whole file and checks the PE headers rather than loading it, so a wrong copy
        // can be named.
        try
        {
            var f = File.ReadAllBytes(path);
            if (f.Length < 64 || f[0] != 'M' || f[1] != 'Z') return "not a Windows DLL";
            // The PE format keeps the header's offset at byte 60; the header must start with "PE"
            // and two zero bytes and leave room for the optional header (24 + 240 bytes).
            int e = BitConverter.ToInt32(f, 60);
            if (e < 0 || e + 24 + 240 > f.Length || BitConverter.ToUInt32(f, e) != 0x00004550)
                return "not a Windows DLL";
            ushort machine = BitConverter.ToUInt16(f, e + 4);
            int opt = e + 24;
            ushort magic = BitConverter.ToUInt16(f, opt);
            // Magic 0x20B marks a 64-bit optional header, whose data directories start at 112,
            // otherwise 96; at 8 bytes each, entry 14 is at 112 past their start.
            int dd = opt + (magic == 0x20B ? 112 : 96);   // the data directories; entry 14 is the CLR header
            if (BitConverter.ToUInt32(f, dd + 112) != 0)
                return "it's a .NET assembly (Microsoft.FlightSimulator.SimConnect.dll?), not the native SimConnect.dll";
            // 0x14C is the 32-bit x86 machine, 0x8664 x64; anything else is another processor.
            if (machine == 0x14C) return "it's 32-bit (an old FSX/P3D SimConnect?)";
            if (machine != 0x8664) return $"it's for another processor (machine 0x{machine:X4})";
            return null;
        }
        catch (Exception ex) { return "can't read it: " + ex.Message; }
    }

    /// <summary>
    /// The resolver applies to this assembly's imports. For SimConnect.dll it tries each distinct
    /// candidate and returns the first that passes Inspect, loads, and exports SimConnect_Open;
    /// each other candidate that exists is added to Rejected with its reason. Returning zero leaves
    /// the search to the runtime, whose failure TryOpen reports using Rejected.
    /// </summary>
    static MsfsSim()
    {
        NativeLibrary.SetDllImportResolver(typeof(MsfsSim).Assembly, (name, _, _) =>
        {
            if (name != Dll) return nint.Zero;
            Rejected.Clear();
            foreach (var candidate in SimConnectCandidates().Distinct())
            {
                if (!File.Exists(candidate)) continue;
                // Read before loading: a file that can't load can still say what it is.
                string? reject = Inspect(candidate);
                if (reject == null && NativeLibrary.TryLoad(candidate, out nint lib))
                {
                    if (NativeLibrary.TryGetExport(lib, "SimConnect_Open", out _))
                    {
                        SimConnectPath = candidate;
                        return lib;
                    }
                    NativeLibrary.Free(lib);
                    reject = "it has no SimConnect_Open (not the SimConnect library)";
                }
                Rejected.Add(candidate + ": " + (reject ?? "Windows refused to load it"));
            }
            return nint.Zero;
        });
    }

    public string Name => "MSFS";
    /// <summary>
    /// True only once flight data has arrived, not merely when the connection opened.
    /// </summary>
    public bool Connected { get { lock (_gate) return connected; } }
    string state = "Waiting for MSFS";
    public string State { get { lock (_gate) return state; } }
    public event Action? StateChanged;
    public event Action<string>? Log;

    /// <summary>
    /// Compares and assigns under the lock; the event is raised outside it, and only when the text
    /// or the flag changed.
    /// </summary>
    void SetState(string s, bool conn)
    {
        bool changed;
        lock (_gate) { changed = s != state || conn != connected; state = s; connected = conn; }
        if (changed) StateChanged?.Invoke();
    }

    public void Start()
    {
        running = true;
        // A background thread doesn't keep the process alive.
        thread = new Thread(Run) { IsBackground = true, Name = "SimConnect" };
        thread.Start();
    }

    /// <summary>
    /// A copy, so callers never see the worker's snapshot change under them.
    /// </summary>
    public SimSnapshot Latest() { lock (_gate) return _latest.Clone(); }

    /// <summary>
    /// Queues an action for the worker, expanding some events into others first. MAGNETO1_START is
    /// followed by SET_STARTER1_HELD with 1, any other MAGNETO1_ position by it with 0. A gyro
    /// drift step with Data 3 becomes three events with Data 0, and Data 0 still sends one.
    /// HEADING_BUG_SYNC becomes a gyro set, then a bug set with the same data.
    /// </summary>
    public void Send(SimAction action)
    {
        // Dropped here; never queued.
        if (action.Event == "ANNUNCIATOR_TEST") return;
        if (action.Event.StartsWith("MAGNETO1_"))
        {
            // The key's START position also holds the starter; any other position lets it go.
            lock (_gate)
            {
                outbox.Enqueue(action);
                outbox.Enqueue(new SimAction("SET_STARTER1_HELD", action.Event == "MAGNETO1_START" ? 1u : 0u,
                    action.Event == "MAGNETO1_START" ? "starter held" : "starter let go"));
            }
            return;
        }
        if (action.Event is "GYRO_DRIFT_INC" or "GYRO_DRIFT_DEC")
        {
            // Sent once per step
            lock (_gate)
                for (int i = 0; i < Math.Max(1u, action.Data); i++)
                    outbox.Enqueue(action with { Data = 0 });
            return;
        }
        if (action.Event == "HEADING_BUG_SYNC")
        {
            lock (_gate)
            {
                outbox.Enqueue(new SimAction("HEADING_GYRO_SET", 0, "heading gyro synced"));
                outbox.Enqueue(action with { Event = "HEADING_BUG_SET" });
            }
            return;
        }
        lock (_gate) outbox.Enqueue(action);
    }

    readonly PlanLoadTracker _planLoads = new();
    /// <summary>
    /// Message ids already logged as unhandled, and 1000 + facility type for short facility
    /// records.
    /// </summary>
    readonly HashSet<uint> _loggedRecv = [];
    // The facility lists' navaids, asked every 30 s
    readonly List<Navaid> _vorsIn = [], _ndbsIn = [];
    List<Navaid> _vors = [], _ndbs = [];
    readonly List<PlanPoint> _fixesIn = [];   // the enroute fixes, rebuilt per list
    volatile List<PlanPoint> _fixes = [];
    DateTime _navaidsAsked = DateTime.MinValue;
    /// <summary>
    /// Written only on the worker; readers get copies through the snapshot.
    /// </summary>
    readonly Dictionary<string, AirportInfo> infos = new();     // the worker's own finished results
    readonly Dictionary<uint, (string Ident, List<Runway> Runways, List<AirportFrequency> Freqs,
        DateTime At)> _infosIn = [];
    readonly HashSet<string> _infosFailed = [];   // sites whose record went unanswered: not asked again
    /// <summary>
    /// Request id to airport name, from the airport subfacility to the end marker.
    /// </summary>
    readonly Dictionary<uint, string?> _infoNames = [];
    uint _nextInfoRequest = REQ_INFO_FIRST;
    // Helipads: their own definition, asked once per site.
    readonly Dictionary<uint, (string Ident, List<Helipad> Pads, DateTime At)> _padsIn = [];
    uint _nextPadsRequest = REQ_PADS_FIRST;
    int _padsUnanswered;
    /// <summary>
    /// The region each site's record was asked with, reused for its helipad request.
    /// </summary>
    readonly Dictionary<string, string> _regions = [];   // ident → region, as the sim wrote it
    // The worker runs these on its own thread, which holds the connection
    readonly Queue<Action> _navJobs = new();
    /// <summary>
    /// Request id to the question it belongs to; guarded by _gate, as QueryAsync clears entries
    /// from other threads.
    /// </summary>
    readonly Dictionary<uint, Asked> _asked = [];
    uint _nextQueryRequest = REQ_QUERY_FIRST;
    // The avionics circuits, each read alone.
    readonly double[] _avionicsCircuits = [double.NaN, double.NaN];
    /// <summary>
    /// Each bus's last voltage, indexed as BusVoltVars; combined into Volts on the next per-frame
    /// values.
    /// </summary>
    readonly double[] _busVolts = Enumerable.Repeat(double.NaN, MsfsMapping.BusVoltVars.Length).ToArray();
    readonly LightDimmerWatch _dimmers = new();
    /// <summary>
    /// Guards the snapshot, the outbox, the plan slots, the job queue and the question registry
    /// between the worker and callers.
    /// </summary>
    readonly object _gate = new();
    readonly Queue<SimAction> outbox = new();
    /// <summary>
    /// Client event ids mapped on this connection, from 1 up; cleared when a connection opens.
    /// </summary>
    readonly Dictionary<string, uint> eventIds = new();
    readonly Dictionary<string, uint> setDefs = new();
    /// <summary>
    /// Cleared on each open, since packet ids belong to one connection.
    /// </summary>
    readonly Dictionary<uint, string> sent = new();           // packet id → what, for the reject log
    readonly List<Airport> airportsIn = [];                  // airports received so far, this pass
    readonly List<Traffic> trafficIn = [];
    /// <summary>
    /// Object ids kept in the last traffic list, passed to Traffic.OnePerIdent on the next pass.
    /// </summary>
    HashSet<uint> _trafficKept = [];   // the object ids sent last time
    readonly TrafficMotion _trafficMotion = new();
    DateTime _trafficLogged = DateTime.MinValue;
    /// <summary>
    /// One sample a second, at most 90, so roughly the last minute and a half.
    /// </summary>
    readonly Queue<(double, double, double)> ownTrail = new();   // where this flight has been (lat, lon, alt)
    DateTime trailAt = DateTime.MinValue;
    DateTime trafficAsked = DateTime.MinValue, airportsAsked = DateTime.MinValue;
    readonly string[] stationIds = new string[MsfsMapping.Stations.Length].Select(_ => "").ToArray();
    readonly string[] stationTypes = new string[MsfsMapping.Stations.Length].Select(_ => "").ToArray();
    /// <summary>
    /// Replaced by a new clone for each frame of values; other fields are changed in place under
    /// _gate.
    /// </summary>
    SimSnapshot _latest = new();
    /// <summary>
    /// NaN never equals anything, so the first reading is always logged.
    /// </summary>
    double lastXpdrRaw = double.NaN;

    const uint RECV_ID_EVENT_FILENAME = 6;
    const uint RECV_ID_SYSTEM_STATE = 15;
    /// <summary>
    /// Event and request share 900; the message kind tells them apart, as OnFlightPlanMessage
    /// checks.
    /// </summary>
    const uint EVT_FLIGHT_PLAN = 900, REQ_FLIGHT_PLAN = 900;
    IReadOnlyList<PlanPoint>? _planToLoad;
    uint _appMajor;
    int _planVersion;
    TaskCompletionSource<IReadOnlyList<PlanPoint>?>? _planAsked;
    IReadOnlyList<PlanPoint>? _offeredPlan;   // a plan from elsewhere, offered to the apps

    const uint RECV_ID_VOR_LIST = 19, RECV_ID_NDB_LIST = 20, RECV_ID_WAYPOINT_LIST = 21;
    const uint RECV_ID_FACILITY_DATA = 28, RECV_ID_FACILITY_DATA_END = 29;
    const uint FACILITY_LIST_WAYPOINT = 1, FACILITY_LIST_NDB = 2, FACILITY_LIST_VOR = 3;
    const uint REQ_VORS = 31, REQ_NDBS = 32, REQ_WAYPOINTS = 33;

    const uint DEF_AIRPORT_INFO = 40;            // the airport's own record
    /// <summary>
    /// Airport records from 1000, helipads from 900,000, questions from 5000: facility replies are
    /// told apart by request id alone, so these ranges must not meet.
    /// </summary>
    const uint REQ_INFO_FIRST = 1000;            // per site, so replies tell themselves apart
    const uint DEF_HELIPADS = 41;                // the helipads' own definition
    const uint REQ_PADS_FIRST = 900_000;
    const int FAC_AIRPORT = 0, FAC_RUNWAY = 1, FAC_FREQUENCY = 3, FAC_HELIPAD = 4;
    const int NearestNavaids = 40;
    const int InfosInFlight = 3;                 // airport records asked at once
    const int AirportBytes = 64;                 // lat,lon,alt,nRunways,nFrequencies,name
    const int RunwayBytes = 48;                  // lat,lon,heading,length,width,primary,secondary,surface
    const int FrequencyBytes = 8;
    const int HelipadBytes = 44;                 // lat,lon,alt,heading,length,width,surface,type

    const uint DEF_FIND_APT = 50, DEF_FIND_VOR = 51, DEF_FIND_NDB = 52, DEF_FIND_WPT = 53;
    const uint DEF_PROCS = 54, DEF_LEGS_P = 55, DEF_LEGS_D = 56, DEF_LEGS_A = 57, DEF_TAXI = 58;
    const uint DEF_ILS_RWY = 59, DEF_ILS_LOC = 60, DEF_AIRWAY = 61, DEF_TRANS = 62;
    const uint DEF_LEGS_P_T = 63, DEF_LEGS_D_T = 64, DEF_LEGS_A_T = 65;
    /// <summary>
    /// Used as a question kind next to NavQuery's kinds in Ask and OnQueryData; Result gives null
    /// for it.
    /// </summary>
    const int AirwayStep = 108;                  // one fix of an airway walk
    const uint REQ_QUERY_FIRST = 5000;
    const int FAC_APPROACH = 5, FAC_APPROACH_TRANSITION = 6, FAC_APPROACH_LEG = 7;
    const int FAC_FINAL_APPROACH_LEG = 8, FAC_DEPARTURE = 10, FAC_ARRIVAL = 11;
    const int FAC_RUNWAY_TRANSITION = 12, FAC_ENROUTE_TRANSITION = 13;
    const int FAC_WAYPOINT = 21, FAC_ROUTE = 22;
    const int FAC_TAXI_POINT = 14, FAC_TAXI_PARKING = 15, FAC_TAXI_PATH = 16, FAC_TAXI_NAME = 17;
    const int LegBytes = 32;                      // 8+8+4+4+8
    const string Dll = "SimConnect.dll";


    [DllImport(Dll, CharSet = CharSet.Ansi)] static extern int SimConnect_Open(out nint h, string name, nint hWnd, uint userEventWin32,
        nint hEvent, uint configIndex);
    [DllImport(Dll)] static extern int SimConnect_Close(nint h);
    [DllImport(Dll, CharSet = CharSet.Ansi)]
    static extern int SimConnect_AddToDataDefinition(nint h, uint defineId, string datumName, string? unitsName,
        uint datumType, float epsilon, uint datumId);
    [DllImport(Dll)]
    static extern int SimConnect_RequestDataOnSimObject(nint h, uint requestId, uint defineId, uint objectId,
        uint period, uint flags, uint origin, uint interval, uint limit);
    [DllImport(Dll)]
    static extern int SimConnect_GetNextDispatch(nint h, out nint data, out uint size);
    [DllImport(Dll)]
    static extern int SimConnect_GetLastSentPacketID(nint h, out uint id);
    [DllImport(Dll)]
    static extern int SimConnect_RequestFacilitiesList(nint h, uint type, uint requestId);

    [DllImport(Dll)] static extern int SimConnect_RequestDataOnSimObjectType(nint h, uint requestId,
        uint defineId, uint radiusMeters, uint type);
    [DllImport(Dll, CharSet = CharSet.Ansi)]
    static extern int SimConnect_MapClientEventToSimEvent(nint h, uint eventId, string eventName);
    [DllImport(Dll)]
    static extern int SimConnect_TransmitClientEvent(nint h, uint objectId, uint eventId, uint data, uint groupId,
        uint flags);
    [DllImport(Dll)]
    static extern int SimConnect_SetDataOnSimObject(nint h, uint defineId, uint objectId, uint flags,
        uint arrayCount, uint unitSize, ref double data);

    /// <summary>
    /// The worker loop. Pump comes first, so replies are handled before new requests go out; queued
    /// actions, the plan and navigation jobs follow. With no sim the open is retried every two
    /// seconds; after an exception the connection is closed and retried after five.
    /// </summary>
    void Run()
    {
        while (running)
        {
            try
            {
                if (h == 0 && !TryOpen()) { Thread.Sleep(2000); continue; }
                Pump();
                AskAirports();
                AskTraffic();
                AskNavaids();
                AskAirportInfos();
                SendQueued();
                LoadQueuedPlan();
                RunNavJobs();
                // No flight data for three seconds: the handle is kept, only the state changes.
                if (Connected && (DateTime.UtcNow - lastData).TotalSeconds > 3)
                    SetState("MSFS connected, no flight data", false);
                Thread.Sleep(10);
            }
            catch (Exception e)
            {
                Log?.Invoke("SimConnect error: " + e);
                SetState("SimConnect error: " + e.Message, false);
                try { CloseHandle(); } catch { }
                h = 0;
                Thread.Sleep(5000);
            }
        }
        // On the way out the connection is closed on the thread that used it.
        try { CloseHandle(); } catch { }
    }

    /// <summary>
    /// Opens the connection and registers every definition and request. Any failure to open returns
    /// false, and a missing or unusable library also stops the worker, since retrying can't find
    /// one.
    /// </summary>
    bool TryOpen()
    {
        // Maps the packet id of the call just made to a description, so a rejection in Pump can
        // name it.
        void Note(string what) { if (SimConnect_GetLastSentPacketID(h, out uint id) == 0) sent[id] = what; }
        try
        {
            // A non-zero result means the sim isn't there yet; Run tries again.
            if (SimConnect_Open(out h, "Torlania Hub", 0, 0, 0, 0) != 0)
            {
                h = 0;
                SetState("Waiting for MSFS", false);
                return false;
            }
        }
        catch (Exception e) when (e is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            // Nothing rejected means no candidate existed; otherwise each rejected copy is logged
            // and the first one named in the state.
            if (Rejected.Count == 0)
                SetState("SimConnect.dll not found: install the MSFS SDK or MobiFlight, or put it next to BririVik.exe", false);
            else
            {
                foreach (var r in Rejected) Log?.Invoke("SimConnect.dll skipped, " + r);
                SetState("No usable SimConnect.dll: " + Rejected[0] + ". Use the 64-bit native one from MSFS SDK\\SimConnect SDK\\lib\\SimConnect.dll (not lib\\managed)", false);
            }
            running = false;
            return false;
        }
        sent.Clear();
        uint k = 0;
        // Datum ids follow MsfsMapping.Vars' order, and OnData reads the reply as doubles in that
        // same order.
        foreach (var v in MsfsMapping.Vars)
        {
            SimConnect_AddToDataDefinition(h, DEF_VALUES, v.Name, v.Units, DATATYPE_FLOAT64, 0, k++);
            Note($"variable {v.Name} ({v.Units})");
        }
        // Text layout: title 256 bytes at 0, next waypoint 8 at 256, previous waypoint 8 at 264,
        // ATC id 32 at 272, station names 32 each from 304; OnData's size checks follow these
        // offsets.
        SimConnect_AddToDataDefinition(h, DEF_TEXT, "TITLE", null, DATATYPE_STRING256, 0, 0);
        SimConnect_AddToDataDefinition(h, DEF_TEXT, "GPS WP NEXT ID", null, DATATYPE_STRING8, 0, 1);
        SimConnect_AddToDataDefinition(h, DEF_TEXT, "GPS WP PREV ID", null, DATATYPE_STRING8, 0, 2);
        SimConnect_AddToDataDefinition(h, DEF_TEXT, "ATC ID", null, DATATYPE_STRING32, 0, 3);
        for (uint i = 0; i < Ids.StationNames; i++)
            SimConnect_AddToDataDefinition(h, DEF_TEXT, $"PAYLOAD STATION NAME:{i + 1}", null, DATATYPE_STRING32, 0, 4 + i);
        // Other aircraft: position, speed, heading, climb, call sign, and whether it's the user's own.
        uint t = 0;
        // Six doubles at 0 to 40, the call sign (32 bytes) at 48 and the user flag as a double at
        // 80, the eleventh double; OnTraffic's 120 and 128 byte checks match.
        foreach (var (f, u) in new (string, string)[]
        {
            ("PLANE LATITUDE", "degrees"), ("PLANE LONGITUDE", "degrees"),
            ("PLANE ALTITUDE", "feet"), ("GROUND VELOCITY", "knots"),
            ("PLANE HEADING DEGREES TRUE", "degrees"), ("VERTICAL SPEED", "feet per minute"),
        })
        { SimConnect_AddToDataDefinition(h, DEF_TRAFFIC, f, u, DATATYPE_FLOAT64, 0, t++); Note("traffic variable " + f); }
        SimConnect_AddToDataDefinition(h, DEF_TRAFFIC, "ATC ID", null, DATATYPE_STRING32, 0, t++);
        Note("traffic variable ATC ID");
        SimConnect_AddToDataDefinition(h, DEF_TRAFFIC, "IS USER SIM", "Bool", DATATYPE_FLOAT64, 0, t);
        Note("traffic variable IS USER SIM");
        SetupNavData(Note);
        SetupFlightPlan(Note);
        SetupNavQuery(Note);
        Note("variable GPS WP PREV ID");
        // The main values come every frame, the texts once a second.
        SimConnect_RequestDataOnSimObject(h, REQ_VALUES, DEF_VALUES, SIMCONNECT_OBJECT_ID_USER,
            PERIOD_SIM_FRAME, 0, 0, 0, 0);
        SimConnect_RequestDataOnSimObject(h, REQ_TEXT, DEF_TEXT, SIMCONNECT_OBJECT_ID_USER,
            PERIOD_SECOND, 0, 0, 0, 0);
        // What the aircraft is: one definition per variable, once a second.
        for (uint i = 0; i < KindVars.Length; i++)
        {
            var (f, u, _) = KindVars[i];
            bool text = u == null;
            // A text variable is asked as a 32-byte string, a number as a double.
            SimConnect_AddToDataDefinition(h, DEF_KIND + i, f, u, text ? DATATYPE_STRING32 : DATATYPE_FLOAT64, 0, 0);
            Note("variable " + f);
            SimConnect_RequestDataOnSimObject(h, REQ_KIND + i, DEF_KIND + i, SIMCONNECT_OBJECT_ID_USER, PERIOD_SECOND, 0, 0, 0, 0);
        }
        // What a turbine is doing, once a frame.
        for (uint i = 0; i < TurbVars.Length; i++)
        {
            var (f, u, _) = TurbVars[i];
            SimConnect_AddToDataDefinition(h, DEF_TURB + i, f, u, DATATYPE_FLOAT64, 0, 0);
            Note("variable " + f);
            SimConnect_RequestDataOnSimObject(h, REQ_TURB + i, DEF_TURB + i, SIMCONNECT_OBJECT_ID_USER, PERIOD_SIM_FRAME, 0, 0, 0, 0);
        }
        // The two avionics circuits asked under their own names, read alone.
        for (uint i = 0; i < AvionicsCircuitVars.Length; i++)
        {
            SimConnect_AddToDataDefinition(h, DEF_AV_CIRCUITS + i, AvionicsCircuitVars[i], "bool", DATATYPE_FLOAT64, 0, 0);
            Note("variable " + AvionicsCircuitVars[i]);
            SimConnect_RequestDataOnSimObject(h, REQ_AV_CIRCUITS + i, DEF_AV_CIRCUITS + i, SIMCONNECT_OBJECT_ID_USER, PERIOD_SECOND, 0, 0, 0, 0);
        }
        // The tank selector and the fuel valve, once a frame.
        for (uint i = 0; i < FuelSysVars.Length; i++)
        {
            SimConnect_AddToDataDefinition(h, DEF_FUEL_SYS + i, FuelSysVars[i].Name, FuelSysVars[i].Units, DATATYPE_FLOAT64, 0, 0);
            Note("variable " + FuelSysVars[i].Name);
            SimConnect_RequestDataOnSimObject(h, REQ_FUEL_SYS + i, DEF_FUEL_SYS + i, SIMCONNECT_OBJECT_ID_USER, PERIOD_SIM_FRAME, 0, 0, 0, 0);
        }
        // The prop lever and the cowl flaps, once a frame.
        for (uint i = 0; i < EngCtlVars.Length; i++)
        {
            SimConnect_AddToDataDefinition(h, DEF_ENG_CTL + i, EngCtlVars[i], "percent", DATATYPE_FLOAT64, 0, 0);
            Note("variable " + EngCtlVars[i]);
            SimConnect_RequestDataOnSimObject(h, REQ_ENG_CTL + i, DEF_ENG_CTL + i, SIMCONNECT_OBJECT_ID_USER, PERIOD_SIM_FRAME, 0, 0, 0, 0);
        }
        // Each bus's voltage, once a second.
        for (uint i = 0; i < MsfsMapping.BusVoltVars.Length; i++)
        {
            SimConnect_AddToDataDefinition(h, DEF_BUS_VOLTS + i, MsfsMapping.BusVoltVars[i], "volts", DATATYPE_FLOAT64, 0, 0);
            Note("variable " + MsfsMapping.BusVoltVars[i]);
            SimConnect_RequestDataOnSimObject(h, REQ_BUS_VOLTS + i, DEF_BUS_VOLTS + i, SIMCONNECT_OBJECT_ID_USER, PERIOD_SECOND, 0, 0, 0, 0);
        }
        // The rest of the cautions' rows, once a frame.
        for (uint i = 0; i < MsfsMapping.SystemVars.Length; i++)
        {
            var (f, u, _) = MsfsMapping.SystemVars[i];
            SimConnect_AddToDataDefinition(h, DEF_SYSTEMS + i, f, u, DATATYPE_FLOAT64, 0, 0);
            Note("variable " + f);
            SimConnect_RequestDataOnSimObject(h, REQ_SYSTEMS + i, DEF_SYSTEMS + i, SIMCONNECT_OBJECT_ID_USER, PERIOD_SIM_FRAME, 0, 0, 0, 0);
        }
        // What a helicopter's throttle, rotor and flight data say, once a frame.
        for (uint i = 0; i < MsfsMapping.HeliVars.Length; i++)
        {
            var (f, u, _) = MsfsMapping.HeliVars[i];
            SimConnect_AddToDataDefinition(h, DEF_HELI + i, f, u, DATATYPE_FLOAT64, 0, 0);
            Note("variable " + f);
            SimConnect_RequestDataOnSimObject(h, REQ_HELI + i, DEF_HELI + i, SIMCONNECT_OBJECT_ID_USER, PERIOD_SIM_FRAME, 0, 0, 0, 0);
        }
        // How dimmed every light is, once a second.
        _dimmers.Reset();
        for (uint i = 0; i < LightDimmerWatch.Vars.Length; i++)
        {
            SimConnect_AddToDataDefinition(h, DEF_DIMMERS + i, LightDimmerWatch.Vars[i], "percent", DATATYPE_FLOAT64, 0, 0);
            Note("variable " + LightDimmerWatch.Vars[i]);
            SimConnect_RequestDataOnSimObject(h, REQ_DIMMERS + i, DEF_DIMMERS + i, SIMCONNECT_OBJECT_ID_USER, PERIOD_SECOND, 0, 0, 0, 0);
        }
        // Per-station id and type, each its own definition
        for (uint i = 0; i < MsfsMapping.Stations.Length; i++)
        {
            var (_, idVar, typeVar) = MsfsMapping.Stations[i];
            foreach (var (f, offset) in new (string? v, uint off)[] { (idVar, 0u), (typeVar, 1u) })
            {
                if (f == null) continue;
                // The definition id is also the request id, so OnData maps a reply back to station
                // and kind through it.
                uint def = DEF_STATION + 2 * i + offset;
                SimConnect_AddToDataDefinition(h, def, f, null, DATATYPE_STRING32, 0, 0);
                Note("variable " + f);
                SimConnect_RequestDataOnSimObject(h, def, def, SIMCONNECT_OBJECT_ID_USER, PERIOD_SECOND, 0, 0, 0, 0);
            }
        }
        // Event and variable ids belong to the old connection and are mapped again when used.
        eventIds.Clear(); setDefs.Clear();
        // Open, but Connected stays false until the first frame of values arrives.
        SetState("MSFS connected", false);
        if (SimConnectPath != null) Log?.Invoke("SimConnect.dll from " + SimConnectPath);
        return true;
    }

    /// <summary>
    /// Drains every message waiting; the message kind is at offset 8.
    /// </summary>
    void Pump()
    {
        while (h != 0 && SimConnect_GetNextDispatch(h, out nint p, out uint size) == 0)
        {
            uint id = (uint)Marshal.ReadInt32(p, 8);
            if (id == RECV_ID_SIMOBJECT_DATA) OnData(p, size);
            else if (id == RECV_ID_AIRPORT_LIST) OnAirports(p, size);
            else if (id == RECV_ID_SIMOBJECT_DATA_BYTYPE) OnTraffic(p, size);
            else if (id == RECV_ID_QUIT) { CloseHandle(); SetState("Waiting for MSFS", false); break; }
            else if (id == RECV_ID_EXCEPTION)
            {
                // The exception code is at 12 and the packet id of the rejected call at 16, which
                // sent and the plan tracker look up.
                uint ex = (uint)Marshal.ReadInt32(p, 12), packet = (uint)Marshal.ReadInt32(p, 16);
                Log?.Invoke($"MSFS rejected {(sent.TryGetValue(packet, out var what) ? what : $"request {packet}")} (SimConnect exception {ex})");
                _planLoads.Rejected(packet, ex);
            }
            else if (id == RECV_ID_OPEN) OnOpen(p, size);
            else if (!OnNavData(id, p, size) && !OnFlightPlanMessage(id, p, size) && _loggedRecv.Add(id))
                Log?.Invoke($"SimConnect message {id} not handled");
        }
    }

    // Every two seconds. One request, one answer per aircraft.
    void AskTraffic()
    {
        // At most every two seconds, for aircraft within 30 NM.
        if (h == 0 || (DateTime.UtcNow - trafficAsked).TotalSeconds < 2) return;
        trafficAsked = DateTime.UtcNow;
        SimConnect_RequestDataOnSimObjectType(h, REQ_TRAFFIC, DEF_TRAFFIC, TrafficRadius, SIMOBJECT_TYPE_AIRCRAFT);
    }

    /// <summary>
    /// Collects one aircraft per message and, on the last, filters, dedupes and publishes the
    /// nearest ones. Header: request id 12, object id 16, entry number 28, entry count 32, data
    /// from 40.
    /// </summary>
    void OnTraffic(nint p, uint size)
    {
        if (Marshal.ReadInt32(p, 12) != REQ_TRAFFIC) return;
        int index = Marshal.ReadInt32(p, 28), outOf = Marshal.ReadInt32(p, 32);
        if (index == 0) trafficIn.Clear();
        nint d = p + 40;
        double D(int f) => BitConverter.Int64BitsToDouble(Marshal.ReadInt64(d, f * 8));
        uint objectId = (uint)Marshal.ReadInt32(p, 16);
        // The user's own aircraft: object 1, IS USER SIM set, or where this flight has just been.
        bool isUser = objectId == 1
            || size >= 128 && D(10) != 0
            || size >= 120 && IsHere(D(0), D(1), D(2));
        if (!isUser && size >= 120)
            trafficIn.Add(new(ReadString(d + 48, 32).Trim(), D(0), D(1), D(2), D(3), D(4), D(5), objectId));
        if (index < outOf - 1) return;
        lock (_gate)
        {
            float originLat = _latest.Get(Ids.Lat), originLon = _latest.Get(Ids.Lon);
            float originAlt = _latest.Get(Ids.TrueAlt);
            // Without our own position no distances can be taken, and the collected list stays
            // unpublished.
            if (float.IsNaN(originLat)) return;
            string own = _latest.Texts.TryGetValue(Ids.AtcId, out string? oTxt) ? oTxt.Trim() : "";
            double cos = Math.Cos(originLat * Math.PI / 180);
            // Our own call sign within 5 NM is our own aircraft.
            bool Ours(Traffic t) => own.Length > 0 && string.Equals(t.Ident, own,
                StringComparison.OrdinalIgnoreCase) && Math.Pow((t.Lat - originLat) * 60, 2)
                + Math.Pow((t.Lon - originLon) * 60 * cos, 2) < 5 * 5;
            // Copies at the same spot and height count once.
            var listed = trafficIn.Where(t => !Ours(t))
                .GroupBy(t => (Math.Round(t.Lat * 5000), Math.Round(t.Lon * 5000), Math.Round(t.AltFt / 100)))
                .Select(g => g.First()).ToList();
            // Motion tracking sees every aircraft listed, even ones left out as ours or as copies.
            _trafficMotion.Seen(trafficIn, DateTime.UtcNow);
            var traffic = _trafficMotion.Sendable(listed);
            var unique = Traffic.OnePerIdent(traffic, originLat, originLon, _trafficKept);
            _latest.Traffic = Traffic.Nearest(unique, originLat, originLon, originAlt, TrafficMax,
                _trafficMotion.Stationary);
            _trafficKept = _latest.Traffic.Select(t => t.Id).Where(i => i != 0).ToHashSet();
            // dupes: dropped as repeated call signs; gone: dropped by the motion filter.
            int dupes = traffic.Count - unique.Count, gone = listed.Count - traffic.Count;
            // Logged when the duplicate count changes, at most every 30 seconds unless it dropped
            // to zero.
            if (dupes != trafficDupes && (dupes == 0 || (DateTime.UtcNow - _trafficLogged).TotalSeconds >= 30))
            {
                trafficDupes = dupes;
                _trafficLogged = DateTime.UtcNow;
                Log?.Invoke($"traffic: {trafficIn.Count} aircraft listed, {dupes} copies of a call sign and " +
                    $"{gone} parked without one left out, {_latest.Traffic.Count} sent");
            }
        }
    }

    /// <summary>
    /// Near any point of the trail: within 0.15 NM and 300 ft. At latitude 47, a plane 0.002° north
    /// of a trail point is 0.12 NM away, here if within 300 ft.
    /// </summary>
    bool IsHere(double lat, double lon, double altFt)
    {
        lock (_gate) foreach (var (lat0, lon0, alt0) in ownTrail)
        {
            double north = (lat - lat0) * 60, east = (lon - lon0) * 60 * Math.Cos(lat0 * Math.PI / 180);
            if (Math.Sqrt(east * east + north * north) < 0.15 && Math.Abs(altFt - alt0) < 300) return true;
        }
        return false;
    }

    void RecordTrail()
    {
        // One sample a second, from the latest snapshot.
        if ((DateTime.UtcNow - trailAt).TotalSeconds < 1) return;
        trailAt = DateTime.UtcNow;
        lock (_gate)
        {
            float lat = _latest.Get(Ids.Lat), lon = _latest.Get(Ids.Lon), alt = _latest.Get(Ids.TrueAlt);
            if (float.IsNaN(lat) || float.IsNaN(alt)) return;
            ownTrail.Enqueue((lat, lon, alt));
            while (ownTrail.Count > 90) ownTrail.Dequeue();
        }
    }

    void AskAirports()
    {
        // At most every ten seconds.
        if (h == 0 || (DateTime.UtcNow - airportsAsked).TotalSeconds < 10) return;
        airportsAsked = DateTime.UtcNow;
        SimConnect_RequestFacilitiesList(h, FACILITY_LIST_AIRPORT, REQ_AIRPORTS);
    }

    /// <summary>
    /// Reads one batch of the airport list. Header: count 16, batch index 20, batch count 24,
    /// records from 28; each record has the ident (6 bytes) at 0 and the region (3) at 6.
    /// </summary>
    void OnAirports(nint p, uint size)
    {
        int count = Marshal.ReadInt32(p, 16), index = Marshal.ReadInt32(p, 20), outOf = Marshal.ReadInt32(p, 24);
        if (index == 0) airportsIn.Clear();
        if (count > 0)
        {
            int recordSize = ((int)size - 28) / count;
            int latAt = recordSize >= 36 ? 12 : 9;   // the record size tells the layout apart
            for (int i = 0; i < count; i++)
            {
                nint rec = p + 28 + i * recordSize;
                string icao = ReadString(rec, 6).Trim(), region = ReadString(rec + 6, 3).Trim();
                double lat = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(rec, latAt));
                double lon = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(rec, latAt + 8));
                // Altitude arrives in metres and is kept in feet.
                double altM = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(rec, latAt + 16));
                if (icao.Length > 0) airportsIn.Add(new(icao, lat, lon, altM * 3.28084, region));
            }
        }
        if (index < outOf - 1) return;   // not the last one yet
        lock (_gate)
        {
            float lat = _latest.Get(Ids.Lat), lon = _latest.Get(Ids.Lon);
            // Without a known position the snapshot's airport list is left as it was.
            if (!float.IsNaN(lat)) _latest.Airports = Airport.Nearest(airportsIn, lat, lon, NearestAirports);
        }
        // The new nearest list may hold airports whose records haven't been asked.
        AskAirportInfos();
    }

    // MSFS's tank selector position, in the instrument's numbering.
    public static float FuelSelectorFromMsfs(double v) => (int)Math.Round(v) switch
    {
        0 => 0f, 1 => 2f, 2 => 1f, 3 => 3f, _ => float.NaN
    };

    // Either circuit on means the avionics are on; NaN when neither has reported.
    public static float AvionicsCircuitsOn(double autopilot, double marker)
        => (double.IsNaN(autopilot) && double.IsNaN(marker)) ? float.NaN
            : ((double.IsNaN(autopilot) || autopilot == 0) && (double.IsNaN(marker) || marker == 0)) ? 0 : 1;

    /// <summary>
    /// Sorts each data reply by request id into the snapshot. Every reply's data starts at 40, and
    /// each branch checks the size its read needs.
    /// </summary>
    void OnData(nint p, uint size)
    {
        uint reqId = (uint)Marshal.ReadInt32(p, 12);
        nint d = p + 40;   // past the standard SIMCONNECT_RECV_SIMOBJECT_DATA header
        if (reqId == REQ_VALUES)
        {
            int need = MsfsMapping.Vars.Length;
            // With 100 variables the message must be at least 40 + 800 bytes.
            if ((long)size < 40 + need * 8) return;
            var doubles = new double[need];
            Marshal.Copy(d, doubles, 0, need);
            lock (_gate)
            {
                // The values are mapped into a clone and swapped in whole, so a reader never sees
                // a half-mapped frame.
                var next = _latest.Clone();
                MsfsMapping.ToInstrument(doubles, next);
                // Volts is worked out from the mapped values, the separately read bus voltages and
                // whether the battery reads 1.
                next.Values[Ids.Volts] = MsfsMapping.BusVolts(next.Get(Ids.Volts), next.Get(Ids.AvionicsBus), _busVolts,
                    next.Get(Ids.Battery) == 1);
                _latest = next;
            }
            // The transponder's raw register, logged whenever it changes
            double raw = doubles[(int)MsfsMapping.V.XpdrCode];
            if (!raw.Equals(lastXpdrRaw)) Log?.Invoke($"MSFS transponder: {raw} (0x{(long)raw:X}) = code " +
                $"{MsfsMapping.XpdrFromSim((int)raw):0000}");
            lastXpdrRaw = raw;
            lastData = DateTime.UtcNow;
            RecordTrail();
            // The first frame of values is what marks the source connected.
            if (!Connected) SetState("MSFS connected", true);
        }
        else if (reqId >= REQ_STATION && reqId < REQ_STATION + 2 * MsfsMapping.Stations.Length && size >= 40 + 32)
        {
            // Request 15 is station 2's type; the shown text joins the station's id and type.
            int station = (int)(reqId - REQ_STATION) / 2;
            bool isType = (reqId - REQ_STATION) % 2 == 1;
            string text = ReadString(d, 32).Trim();
            lock (_gate)
            {
                if (isType) stationTypes[station] = text; else stationIds[station] = text;
                _latest.Texts[MsfsMapping.Stations[station].Slot] =
                    (stationIds[station] + " " + stationTypes[station]).Trim();
            }
        }
        else if (reqId >= REQ_KIND && reqId < REQ_KIND + KindVars.Length)
        {
            var (_, units, key) = KindVars[(int)(reqId - REQ_KIND)];
            lock (_gate)
            {
                if (units == null && size >= 40 + 32)
                {
                    string text = ReadString(d, 32).Trim();
                    if (key == Ids.Helicopter)
                        _latest.Values[Ids.Helicopter] = text.Contains("Helicopter", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
                    else
                        _latest.Texts[Ids.AircraftModel] = IcaoModel(text);
                }
                else if (units != null && size >= 40 + 8)
                {
                    double value = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(d));
                    // Engine types 0, 1, 3 and 5 are kept, others NaN; design speeds are kept only
                    // between 1 and 1000 knots.
                    _latest.Values[key] = key == Ids.EngineType   // engine type: 0 to 5, less 2 and 4
                        ? (value is >= 0 and <= 5 && value != 2 && value != 4 ? (float)value : float.NaN)
                        : (value is > 1 and < 1000 ? (float)value : float.NaN);   // design speeds, knots
                }
            }
        }
        else if (reqId >= REQ_TURB && reqId < REQ_TURB + TurbVars.Length && size >= 40 + 8)
        {
            int key = TurbVars[(int)(reqId - REQ_TURB)].Key;
            double value = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(d));
            lock (_gate)
            {
                // The second engine's readings stand only where the engine count reads two or more.
                bool secondEngine = key is Ids.N1_2 or Ids.N2_2 or Ids.Itt2 or Ids.Torque2 or Ids.PropRpm2;
                // An engine count not yet read counts as single, so the second engine's readings
                // stay NaN until it arrives.
                bool twin = _latest.Values.TryGetValue(Ids.Engines, out float engines) && engines >= 2;
                _latest.Values[key] = secondEngine && !twin ? float.NaN : (float)value;
            }
        }
        else if (reqId >= REQ_AV_CIRCUITS && reqId < REQ_AV_CIRCUITS + AvionicsCircuitVars.Length && size >= 40 + 8)
        {
            uint i = reqId - REQ_AV_CIRCUITS;
            // Written without the lock; only the worker touches this array.
            _avionicsCircuits[i] = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(d));
            lock (_gate) _latest.Values[Ids.AvionicsCircuits] =
                AvionicsCircuitsOn(_avionicsCircuits[0], _avionicsCircuits[1]);
        }
        else if (reqId >= REQ_BUS_VOLTS && reqId < REQ_BUS_VOLTS + MsfsMapping.BusVoltVars.Length && size >= 40 + 8)
            lock (_gate) _busVolts[reqId - REQ_BUS_VOLTS] = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(d));
        else if (reqId >= REQ_DIMMERS && reqId < REQ_DIMMERS + LightDimmerWatch.Vars.Length && size >= 40 + 8)
        {
            // Update returns a message only when a dimmer changed, and that message is logged.
            if (_dimmers.Update((int)(reqId - REQ_DIMMERS), BitConverter.Int64BitsToDouble(Marshal.ReadInt64(d)))
                is { } changed) Log?.Invoke(changed);
        }
        else if (reqId >= REQ_SYSTEMS && reqId < REQ_SYSTEMS + MsfsMapping.SystemVars.Length && size >= 40 + 8)
        {
            var (_, _, key) = MsfsMapping.SystemVars[(int)(reqId - REQ_SYSTEMS)];
            double r = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(d));
            lock (_gate) _latest.Values[key] = MsfsMapping.SystemValue(key, r);
        }
        else if (reqId >= REQ_HELI && reqId < REQ_HELI + MsfsMapping.HeliVars.Length && size >= 40 + 8)
        {
            var (_, _, key) = MsfsMapping.HeliVars[(int)(reqId - REQ_HELI)];
            double r = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(d));
            lock (_gate) _latest.Values[key] = MsfsMapping.HeliValue(key, r);
        }
        else if (reqId >= REQ_FUEL_SYS && reqId < REQ_FUEL_SYS + FuelSysVars.Length && size >= 40 + 8)
        {
            double r = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(d));
            lock (_gate)
            {
                if (reqId == REQ_FUEL_SYS) _latest.Values[Ids.FuelSelector] = FuelSelectorFromMsfs(r);
                else _latest.Values[Ids.FuelShutoff] = r == 0 ? 1 : 0;   // 1: the valve is shut
            }
        }
        else if (reqId >= REQ_ENG_CTL && reqId < REQ_ENG_CTL + EngCtlVars.Length && size >= 40 + 8)
        {
            double r = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(d));
            lock (_gate) _latest.Values[reqId == REQ_ENG_CTL ? Ids.PropLever : Ids.CowlFlaps]
                = (float)Math.Clamp(r / 100, 0, 1);
        }
        else if (reqId == REQ_TEXT && size >= 40 + 264)
        {
            string title = ReadString(d, 256);
            string nextWpt = ReadString(d + 256, 8);
            string prevWpt = size >= 312 ? ReadString(d + 264, 8) : "";
            string atc = size >= 344 ? ReadString(d + 272, 32) : "";
            lock (_gate)
            {
                _latest.AircraftTitle = title;
                _latest.Texts[Ids.Wpt] = nextWpt;
                _latest.Texts[Ids.WpPrev] = prevWpt;
                _latest.Texts[Ids.AtcId] = atc;
                // The aircraft name is the title cut to 60 characters.
                _latest.Texts[Ids.AircraftName] = title.Length > 60 ? title[..60] : title;
                // Station name i needs 344 + 32(i + 1) bytes: the first one needs 376.
                for (int i = 0; i < Ids.StationNames && size >= 344 + 32 * (i + 1); i++)
                    _latest.Texts[Ids.WbStationName(i)] = ReadString(d + 304 + 32 * i, 32);
            }
        }
    }

    // The aircraft's model designator: the code after "AC_MODEL" when the
    // ATC model carries that prefix, the ATC model itself otherwise; "" unless
    // it is 2 to 8 letters and digits.
    public static string IcaoModel(string atcModel)
    {
        // "AC_MODEL_B738" gives "B738"; "C172" stays "C172"; "Cessna 172" gives "", since the
        // space fails the letters-and-digits check.
        var m = Regex.Match(atcModel, @"AC_MODEL[ _]?([A-Za-z0-9]+)");
        string icao = (m.Success ? m.Groups[1].Value : atcModel).Trim().ToUpperInvariant();
        return icao is { Length: >= 2 and <= 8 } && icao.All(char.IsLetterOrDigit) ? icao : "";
    }

    // A fixed-size, NUL-terminated ASCII field; anything unprintable is dropped
    static string ReadString(nint p, int len)
    {
        // Reads exactly len bytes, so the field must be that long in the message.
        var b = new byte[len];
        Marshal.Copy(p, b, 0, len);
        int end = Array.IndexOf<byte>(b, 0);
        return new string(Encoding.ASCII.GetString(b, 0, end < 0 ? len : end).Where(c => c >= ' ' && c <= '~').ToArray()).Trim();
    }

    /// <summary>
    /// Sends every queued action on the worker: a variable write through its own definition, or a
    /// mapped client event. Actions dequeued without a connection are dropped.
    /// </summary>
    void SendQueued()
    {
        while (true)
        {
            SimAction a;
            // Each action is taken under the lock and sent outside it, so callers queueing actions
            // aren't held up by native calls.
            lock (_gate) { if (outbox.Count == 0) break; a = outbox.Dequeue(); }
            if (h == 0) continue;
            if (a.SetVar != null)
            {
                if (!setDefs.TryGetValue(a.SetVar, out uint def))
                {
                    // Each variable's definition is made on first use: the third variable set on a
                    // connection gets 202.
                    def = (uint)(DEF_SET_FIRST + setDefs.Count);
                    SimConnect_AddToDataDefinition(h, def, a.SetVar, a.SetUnits, DATATYPE_FLOAT64, 0, 0);
                    if (SimConnect_GetLastSentPacketID(h, out uint pid) == 0) sent[pid] = "variable to set " + a.SetVar;
                    setDefs[a.SetVar] = def;
                }
                double v = a.Data;
                SimConnect_SetDataOnSimObject(h, def, SIMCONNECT_OBJECT_ID_USER, 0, 0, sizeof(double), ref v);
                if (SimConnect_GetLastSentPacketID(h, out uint last) == 0) sent[last] = "setting " + a.SetVar;
                continue;
            }
            if (!eventIds.TryGetValue(a.Event, out uint eventId))
            {
                // Event ids are numbered from 1 as events are first used on this connection.
                eventId = (uint)(eventIds.Count + 1);
                SimConnect_MapClientEventToSimEvent(h, eventId, a.Event);
                if (SimConnect_GetLastSentPacketID(h, out uint pid) == 0) sent[pid] = "event " + a.Event;
                eventIds[a.Event] = eventId;
            }
            SimConnect_TransmitClientEvent(h, SIMCONNECT_OBJECT_ID_USER, eventId, a.Data,
                GROUP_PRIORITY_HIGHEST, EVENT_FLAG_GROUPID_IS_PRIORITY);
        }
    }

    void CloseHandle()
    {
        if (h != 0) SimConnect_Close(h);
        h = 0;
    }

    /// <summary>
    /// Stops the worker and waits up to a second; the worker closes the connection on its way out.
    /// </summary>
    public void Dispose()
    {
        running = false;
        thread?.Join(1000);
    }

    // One navigation question and what its replies have brought so far.
    sealed class Asked
    {
        public required int Kind;
        public required string Ident;
        public int ProcIndex;
        public bool IlsSecondRound;
        public string Region = "";
        public string ProcKind = "";
        public readonly TaskCompletionSource<byte[]?> Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly Dictionary<uint, byte> RequestKind = [];   // request id → what a find asked for
        /// <summary>
        /// Request ids whose end marker hasn't come; the question is done when this empties.
        /// </summary>
        public readonly HashSet<uint> Open = [];
        public readonly List<PlanPoint> Found = [];
        public readonly List<(string Kind, int Id, string Name)> Procs = [];
        public readonly Dictionary<uint, int> ParentIndex = [];   // procedure subfacility → its index
        public readonly List<(int Parent, int Seq, PlanPoint Point)> Legs = [];
        /// <summary>
        /// Transition unique id to its parent procedure, 'R' or 'E', and name.
        /// </summary>
        public readonly Dictionary<uint, (uint Parent, char Code, string Name)> Trans = [];
        public string RwyTrans = "";
        public string EnrTrans = "";
        public readonly Taxiways Taxi = new();
        public readonly List<(string End, string Icao, string Region)> IlsEnds = [];
        /// <summary>
        /// Second-round request id to the runway end whose localiser it asks for.
        /// </summary>
        public readonly Dictionary<uint, string> IlsRequest = [];
        public readonly List<string> IlsFound = [];
        /// <summary>
        /// NaN until an airway step's waypoint reports its position; AirwayStepAsync treats NaN as
        /// no answer.
        /// </summary>
        public double Lat = double.NaN;
        public double Lon = double.NaN;
        public readonly List<(string Airway, string Next, string NextRegion, string Prev, string PrevRegion)> Routes = [];
    }
}
