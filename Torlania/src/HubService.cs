using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Torlania.Boards;
using Torlania.Protocol;
using Torlania.Sim;
using Makaretu.Dns;

namespace Torlania;

/// <summary>The running hub: talks to the simulator, to every paired board over USB serial and
/// to every app over Wi-Fi, fans the events out, and streams the board snapshot back to each of
/// them. It is GUI-free.</summary>
public sealed class HubService : IDisposable
{
    private readonly object gate = new();
    private readonly System.Threading.Timer timer;
    private readonly Dictionary<BoardLink, Stream> streams = new();
    private readonly BoardManager boards = new();
    private readonly SharedState shared;     // the documents shared with every linked app
    private DateTime sharedChangedAt;
    private readonly PendingSettings pending = new(null);
    private readonly Queue<string> recent = new();
    private Makaretu.Dns.ServiceDiscovery? bonjour;
    private ISimSource sim;

    private sealed class Stream
    {
        public required BoardView View;
        /// <summary>The profile last sent, so a change is one packet.</summary>
        public string? SentProfile;
        /// <summary>The pro hardware id last sent, so a change is one packet.</summary>
        public string? SentPro;
        /// <summary>The flight plan last sent, by the simulator's edit count, so each change goes
        /// out once.</summary>
        public int SentPlanVersion;
        /// <summary>The brightness last sent, so a change is one packet, applied once.</summary>
        public int? SentBrightness;
        /// <summary>The shared lighting revision last sent, so a change is one packet.</summary>
        public int SentLighting;
        /// <summary>The nearest airports last sent, so a change is one packet.</summary>
        public IReadOnlyList<Airport>? SentAirports;
        public IReadOnlyList<Traffic>? SentTraffic;   // the traffic last sent, so a change is one list
        public IReadOnlyList<Navaid>? SentNavaids;    // likewise the navaids from the planned route
        public byte TrafficSeq;                       // the numbering of the record stream
        public readonly Dictionary<int, float> Sent = new();
        public readonly Dictionary<int, string> SentText = new();
        public DateTime LastFull = DateTime.MinValue;   // every ~2 s, whatever changed
        public readonly Dictionary<int, int> SentShared = new();  // rev per doc last sent, to dedup
        public readonly Dictionary<int, int> Acked = new();
        public readonly HashSet<string> SentInfos = new();   // airport details already on this board
        public readonly HashSet<string> SentPads = new();     // helipad layouts already on this board
    }

    /// <summary>Say something in the log, even while nothing watches. The last 100 lines are
    /// kept for the watcher that joins afterwards.</summary>
    private void Say(string message)
    {
        // The handler is read under the lock but invoked outside it, so a slow watcher never holds
        // logGate.
        Action<string>? handler;
        lock (logGate)
        {
            recent.Enqueue(message);
            while (recent.Count > 100) recent.Dequeue();
            handler = log;
        }
        handler?.Invoke(message);
    }

    public AppSettings Settings { get; }
    /// <summary>The Torlania Pro licence.</summary>
    public ProLicense Pro { get; }
    /// <summary>The Torlania account this install is linked to, or not.</summary>
    public HubAccount Account { get; }
    public ISimSource Sim => sim;
    /// <summary>The documents shared with every linked app.</summary>
    public SharedState Shared => shared;
    /// <summary>The airspaces the simulator's panel reported, for the boards that show them.</summary>
    public Airspaces Airspaces { get; } = new();
    /// <summary>The aircraft name the simulator last reported, for the status line.</summary>
    public string AircraftTitle { get; private set; } = "";

    public event Action? BoardsChanged;
    public event Action? SimChanged;
    public event Action<string>? Log
    {
        // A new watcher first gets the kept lines, replayed outside the lock from a copy. Lines
        // said after the copy go to it directly.
        add { string[] recentCopy; lock (logGate) { log += value; recentCopy = [.. recent]; }
              foreach (var m in recentCopy) value?.Invoke(m); }
        remove { lock (logGate) log -= value; }
    }

    public HubService(AppSettings settings, ITokenStore? tokens = null)
    {
        Settings = settings;
        shared = new SharedState(settings.Shared);
        // The apps change the saved settings while the hub runs; keep the file up to date.
        shared.Changed += () => { Settings.Shared = shared.Saved; sharedChangedAt = DateTime.UtcNow; };
        Pro = new ProLicense(settings);
        Pro.Changed += () => Say("Torlania Pro: " + Pro.Status);
        // This is not awaited, so the constructor goes on while the licence check runs.
        Pro.RefreshAsync();      // confirm or clear any saved licence against the server, now
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0";
        Account = new HubAccount(settings, tokens ?? new MemoryTokenStore(), version);
        var lastStatus = Account.Status;
        // Only a change of state is logged. Repeated Changed events in the same state are ignored.
        Account.Changed += () => { if (Account.Status != lastStatus) { lastStatus = Account.Status;
            Say(lastStatus switch {
                HubAccount.State.Linking => "Linking: enter " + Account.Code + " at account.torlania.example/link",
                HubAccount.State.Linked => "Linked to the Torlania account " + Account.Email,
                _ => Account.Error ?? "Not linked to a Torlania account",
            }); } };
        // The first check-in runs 3 s after start, then every 3 hours. The task is discarded, so a
        // failure never reaches the timer.
        accountCheckIn = new Timer(_ => _ = Account.CheckInAsync(), null,
            TimeSpan.FromSeconds(3), TimeSpan.FromHours(3));   // Pro status, and tell the site our version
        sim = CreateSim();
        sim.StateChanged += OnSimState;
        sim.Start();

        // The simulator's own flight planning panel: it passes in the routes it holds, which go
        // on to the simulator, and the airspaces around.
        bridge = new SimBridge(() => sim.Name,
            (points, name) =>
            {
                sim.OfferFlightPlan(points);
                Say($"Flight plan from the simulator's panel{(name.Length > 0 ? " (" + name + ")" : "")}: {points[0].Ident} to {points[^1].Ident}, {points.Count} waypoints");
            },
            list =>
            {
                // This is worked out before Set, so only the first non-empty list is logged.
                var first = Airspaces.Count == 0 && list.Count > 0;
                Airspaces.Set(list);
                if (first)
                    Say($"Airspaces from the simulator's panel: {list.Count}, e.g. {list[0].Name} (type {list[0].Type}) {list[0].MinFt}-{list[0].MaxFt} ft");
            });
        bridge.Log += m => Say(m);
        if (!bridge.Start())
            Say($"Simulator panel: port {SimBridge.Port} is in use");

        boards.BoardConnected += OnBoardConnected;
        boards.BoardDisconnected += OnBoardDisconnected;
        boards.StatusReceived += (_, _) => BoardsChanged?.Invoke();
        boards.EventReceived += OnBoardEvent;
        boards.QueryReceived += async (link, kind, id, args) =>
        {
            byte[] data;
            try
            {
                // Airspaces and whether the flight plan loaded are answered here, anything else
                // by the loaded simulator; what it cannot answer comes back empty.
                data = kind switch
                {
                    NavQuery.Airspaces => AirspacesAround(args),
                    NavQuery.PlanLoaded => await PlanLoadedAsync(),
                    _ => await sim.QueryAsync(kind, args) ?? [],
                };
            }
            catch (Exception ex) { Say("Navigation data question failed: " + ex.Message); data = []; }
            // An answer always goes back, with empty data when the question failed or went
            // unanswered, so the asking board always gets a reply.
            foreach (var packet in NavQuery.Answer(id, data))
                link.Send(packet);
        };
        boards.ShareReceived += (link, doc, seq, json) => OnShare(link, doc, seq, json);
        boards.FlightPlanReceived += (link, plan) =>
        {
            // A plan of fewer than two waypoints counts as clearing the route. It is still passed
            // to the simulator.
            Say(plan.Count < 2 ? "Flight plan from " + link.PortName + ": cleared"
                : $"Flight plan from {link.PortName}: {plan[0].Ident} to {plan[^1].Ident}, {plan.Count} waypoints");
            sim.LoadFlightPlan(plan);
            // Only an MSFS panel that accepts routes is used. A cleared plan (fewer than two
            // waypoints) never goes to the panel.
            planToPanel = plan.Count >= 2 && sim.Name == "MSFS" && bridge.PanelRoutes;
            if (planToPanel) bridge.OfferRoute(plan);
        };
        if (Environment.GetEnvironmentVariable("TORLANIA_DEBUG") == "1")
            boards.Debug += m => Say(m);
        boards.Start();
        StartNetwork();

        // The first pass runs after 100 ms, then every 33 ms, about 30 passes a second.
        timer = new System.Threading.Timer(_ => Tick(), null, 100, 33);
    }

    /// <summary>Whether the last flight plan reached the simulator. Where the plan also went to
    /// the simulator's panel, the panel's outcome wins, unless it has none.</summary>
    private async Task<byte[]> PlanLoadedAsync()
    {
        var loading = sim.PlanLoadedAsync();
        // The panel's wait starts before the simulator's answer is awaited, so the two run side by
        // side. The panel can add at most 6 s.
        var panelTask = planToPanel ? bridge.Routes.OutcomeAsync(TimeSpan.FromSeconds(6)) : null;
        var (loadStatus, simulator, detail) = await loading;
        if (panelTask != null)
        {
            var (panelStatus, panelDetail) = await panelTask;
            // A default status, NoSim or the "unavailable" detail all mean the panel gave no
            // outcome. In that case the simulator's own answer stands.
            var none = panelStatus == default || panelStatus == PlanLoadStatus.NoSim;
            if (!none && panelDetail != "unavailable")
            {
                loadStatus = panelStatus;
                detail = panelDetail.Length == 0 ? "avionics" : panelDetail;
            }
        }
        else if (simulator == "msfs2024"
                 && (loadStatus == PlanLoadStatus.Loaded || loadStatus == PlanLoadStatus.Unconfirmed))
        {
            // MSFS 2024 took the plan but the panel did not carry it. The detail says whether the
            // panel is missing or too old.
            detail = bridge.PanelOld ? "oldpanel" : "nopanel";
        }
        Say($"Flight plan to {simulator}: {loadStatus}" +
            (detail.Length > 0 ? " (" + detail + ")" : ""));
        return PlanLoadTracker.Answer(loadStatus, simulator, detail);
    }

    private ISimSource CreateSim()
    {
        // Demo mode overrides the chosen simulator.
        if (Settings.UseDemo) return new DemoSim();
        if (Settings.Simulator == "xplane")
        {
            try
            {
                var xp = new XPlaneSim(Settings.XPlaneHost, Settings.XPlanePort);
                xp.Log += s => Say(s);
                return xp;
            }
            catch (Exception ex) { Say($"X-Plane at {Settings.XPlaneHost}: {ex.Message}; MSFS instead"); }
        }
        var msfs = new MsfsSim();
        msfs.Log += s => Say(s);
        return msfs;
    }

    public void UseDemo(bool demo)
    {
        if (demo == Settings.UseDemo) return;
        Settings.UseDemo = demo;
        Settings.Save();
        SwitchSim();
    }

    public void UseSimulator(string simulator)
    {
        if (simulator == Settings.Simulator) return;
        Settings.Simulator = simulator;
        Settings.Save();
        // While demo is on, the choice is only saved. It takes effect when UseDemo(false) switches
        // over.
        if (!Settings.UseDemo) SwitchSim();
    }

    private void SwitchSim()
    {
        var old = sim;
        // The handler is detached before the swap, so the old source's final state changes are not
        // reported as the current simulator's.
        old.StateChanged -= OnSimState;
        sim = CreateSim();
        sim.StateChanged += OnSimState;
        sim.Start();
        // The new source is started before the old one is disposed.
        old.Dispose();
        // The new simulator starts with empty dedup records. Without this, a value that matches
        // what the old simulator last sent would wait up to two seconds for the next full pass.
        lock (gate) foreach (var s in streams.Values) { s.Sent.Clear(); s.SentText.Clear(); }
        SimChanged?.Invoke();
    }

    // ---- Wi-Fi network ------------------------------------------------------

    private void StartNetwork()
    {
        // When the port is taken, Bonjour is not advertised either.
        if (!boards.StartNetwork(BoardManager.NetworkPort))
        {
            Say($"Wi-Fi apps: port {BoardManager.NetworkPort} is in use, apps can't connect");
            return;
        }
        try
        {
            bonjour = new ServiceDiscovery();
            bonjour.Advertise(new ServiceProfile(
                (DomainName)("Torlania Hub on " + Environment.MachineName),
                (DomainName)"_gi275._tcp", BoardManager.NetworkPort));
            Say($"Wi-Fi apps: waiting on port {BoardManager.NetworkPort} ({string.Join(", ", LocalAddresses())})");
        }
        catch (Exception ex)
        {
            Say("Wi-Fi apps: Bonjour unavailable (" + ex.Message + "); apps can connect to the address by hand");
        }
    }

    /// <summary>IPv4 addresses of this machine, for the "type this address" fallback.</summary>
    public static IEnumerable<string> LocalAddresses() =>
        System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                     && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            .Select(a => a.Address.ToString());

    private void OnSimState()
    {
        Say(sim.Name + ": " + sim.State);
        SimChanged?.Invoke();
    }

    public IReadOnlyList<BoardView> Boards
    {
        get { lock (gate) return streams.Values.Select(s => s.View).ToList(); }
    }

    private void OnBoardConnected(BoardLink link)
    {
        var info = link.Info!;
        var bs = Settings.For(info.Serial);
        Settings.Save();
        // First packet: the start page the pilot configured, sent before the passes know the link.
        link.Send(Packets.Values([(Ids.Page, (byte)bs.StartPage)]).First());
        lock (gate) streams[link] = new Stream { View = new BoardView { Link = link, Settings = bs } };
        Say($"{bs.Name} connected on {link.PortName} (firmware {info.Firmware})");

        BoardsChanged?.Invoke();
    }

    private void OnBoardDisconnected(BoardLink link)
    {
        string? name = null;
        // BoardsChanged is raised even for a link that had no stream.
        lock (gate) if (streams.Remove(link, out var s)) name = s.View.Settings.Name;
        if (name != null) Say(name + " disconnected");
        BoardsChanged?.Invoke();
    }

    private void OnBoardEvent(BoardLink link, BoardEvent e)
    {
        string board;
        Stream? s;
        // An unknown link is named by its port, and s stays null, so ReportShared only logs.
        lock (gate) board = streams.TryGetValue(link, out s) ? s.View.Settings.Name : link.PortName;

        // A lighting control belongs to the person, not the screen, so every linked app shows
        // the same lamps.
        if (SharedState.HandlesLighting(e.Command))
        {
            // Lighting is kept in the shared documents and never sent to the simulator.
            var changed = shared.ApplyLighting(e.Command, e.Delta);
            if (changed.Count > 0) ReportShared(s, board, SharedDocs.Lighting, changed);
            return;
        }

        var action = CommandMapper.Map(e.Command, e.Delta, sim.Latest(), pending);
        if (action is null)
        {
            Say($"{board}: {e.Command} {e.Delta:+0;-0;0} (no simulator value to change)");
            return;
        }
        sim.Send(action);
        Say($"{board}: {action.Description}  [{action.Event} {action.Data}]");
    }

    // ---- Shared state -------------------------------------------------------

    private void OnShare(BoardLink link, int doc, int seq, byte[] json)
    {
        var changed = shared.Apply(doc, json);
        Stream? s;
        lock (gate)
        {
            if (!streams.TryGetValue(link, out s)) return;
            s.Acked[doc] = seq;
            // The acked seq was just recorded, so this resend carries it back to the app that made
            // the change.
            s.SentShared[doc] = -1;     // make the next Tick send it again
        }
        if (changed.Count > 0)
            ReportShared(s, s.View.Settings.Name, doc, changed);
    }

    /// <summary>Report what just changed, and note it on the board it came from, if any.</summary>
    private void ReportShared(Stream? s, string name, int doc, List<string> changed)
    {
        var what = shared.Describe(doc, changed);
        Say(name + ": " + what + ", for every app");
        if (s is null) return;
        s.View.LastShared = what;
        s.View.LastSharedAt = DateTime.UtcNow;
    }

    /// <summary>Apply a change made on the hub itself.</summary>
    public void Share(int doc, JsonObject change)
    {
        var changed = shared.Apply(doc, change);
        if (changed.Count > 0)
            ReportShared(null, "Hub", doc, changed);
    }

    /// <summary>Show the board's name on it, so the pilot can tell which board is which.</summary>
    public void Identify(BoardView b)
    {
        b.Link.Send(Packets.Identify(b.Settings.Name.ToUpperInvariant(), 5));
    }

    public void Apply(BoardView b, bool page)
    {
        Settings.Save();
        if (page)
            b.Link.Send(Packets.Values([(Ids.Page, (byte)b.Settings.StartPage)]).First());
        // Invalidate the dedup records so the next Tick sends the new values.
        lock (gate)
            if (streams.TryGetValue(b.Link, out var s))
            {
                s.SentBrightness = null;
                s.SentProfile = null;
            }
        // The push happens within one Tick (33 ms) — no need to wait for it inline.
    }

    private uint heartbeat;
    private DateTime lastHeartbeat;
    private readonly Timer accountCheckIn;
    private int ticking;          // Tick re-enters: the game can be busier than a 33 ms timer
    private Action<string>? log;  // guarded by logGate so Say never races a subscription change
    private readonly object logGate = new();
    // The simulator's own flight planning panel: routes and airspaces come from it, and a plan
    // from a board goes to it.
    private readonly SimBridge bridge;
    // The last flight plan from a board went to the panel too, so the panel says whether it loaded.
    private volatile bool planToPanel;

    /// <summary>The airspaces around a point a board asks about: latitude, longitude and an
    /// optional radius.</summary>
    private byte[] AirspacesAround(string[] args)
    {
        // A missing or unparsable argument gives the default. The invariant culture makes "51.5"
        // parse the same on every locale.
        double Arg(int i, double fallback) => args.Length > i
            && double.TryParse(args[i], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;
        var lat = Arg(0, double.NaN); var lon = Arg(1, double.NaN);
        // Without both coordinates the board gets an empty answer.
        if (double.IsNaN(lat) || double.IsNaN(lon)) return [];
        // 60 nm around by default, up to 60000 ft.
        return Airspaces.Around(lat, lon, Arg(2, 60), 60000);
    }

    private void Tick()
    {
        // Two passes must never run at once. A pass that starts while the last one is still
        // sending returns at once, and that frame is dropped rather than queued. The finally block
        // clears the flag even when the pass throws.
        if (Interlocked.Exchange(ref ticking, 1) == 1) return;   // the previous pass is still going
        try
        {
            var snap = sim.Latest();
            var live = sim.Connected;

            if (snap.AircraftTitle != AircraftTitle)
            {
                AircraftTitle = snap.AircraftTitle;
                SimChanged?.Invoke();
            }

            // The heartbeat advances every 500 ms, and only while the simulator is connected, so
            // it stops when the simulator does.
            var beat = live && (DateTime.UtcNow - lastHeartbeat).TotalMilliseconds >= 500;
            if (beat) { lastHeartbeat = DateTime.UtcNow; heartbeat++; }
            List<Stream> all;
            // The list is copied under the lock so every send happens outside it. A board removed
            // during the pass still gets this pass.
            lock (gate) all = streams.Values.ToList();

            foreach (var s in all)
                StreamTo(s, snap, live, beat);

            // Persist the shared settings once the user stops changing them.
            if (sharedChangedAt != DateTime.MinValue && (DateTime.UtcNow - sharedChangedAt).TotalSeconds >= 1)
            { sharedChangedAt = DateTime.MinValue; Settings.Save(); }
        }
        catch (Exception ex)
        {
            Say("error: " + ex.Message);
        }
        finally { Volatile.Write(ref ticking, 0); }
    }

    /// <summary>One board's slice of a pass: styling, the documents shared with the linked
    /// apps, the flight plan, and what the simulator reported (everything again every two
    /// seconds, for anything that missed a packet).</summary>
    private void StreamTo(Stream s, SimSnapshot snap, bool live, bool beat)
            {
                var link = s.View.Link;
                var b = s.View.Settings;

                // SentBrightness starts null, so the first pass always sends it.
                if (s.SentBrightness != b.Brightness)
                {
                    link.Send(Packets.Values([(Ids.Brightness, b.Brightness)]).First());
                    s.SentBrightness = b.Brightness;
                }

                // Which profile this board should draw: its own pick, or (auto) chosen from the
                // aircraft the simulator reports. One text packet, only when it changes.
                var want = b.Profile == "auto"
                    ? (snap.AircraftTitle.Length > 0
                        ? Settings.ProfileFor(snap.AircraftTitle, snap.Get(Ids.EngineType), snap.Get(Ids.Helicopter) == 1f, snap.Get(Ids.Engines))
                        : Settings.FallbackProfile)
                    : b.Profile;
                if (s.SentProfile != want)
                {
                    link.Send(Packets.Text(Ids.Profile, want));
                    s.SentProfile = want;
                    s.View.ActiveProfile = want;
                    BoardsChanged?.Invoke();
                }

                // Only a network board is given the Pro key. The account's id is the better key;
                // the licence's own is the fallback for a licence-only install.
                var proKey = Account.ProActive && Account.UserId.Length > 0 ? Account.UserId
                    : Pro.Active ? Pro.UserId : "";
                // An empty key is sent too. Losing Pro clears the board's key, and SentPro
                // starting null means "" still goes out once.
                if (link.IsNetwork && s.SentPro != proKey)
                {
                    link.Send(Packets.Text(200, proKey));
                    s.SentPro = proKey;
                }

                // The flight plan, whole, each time the simulator's edit count changes.
                if (link.IsNetwork && snap.FlightPlan != null && s.SentPlanVersion != snap.FlightPlanVersion)
                {
                    s.SentPlanVersion = snap.FlightPlanVersion;
                    foreach (var packet in Packets.FlightPlan(snap.FlightPlan, PacketType.FlightPlan))
                        link.Send(packet);
                }

                // The shared documents, to this board: push any that changed, and the lamps
                // whenever they change.
                if (link.IsNetwork)
                {
                    foreach (var doc in SharedDocs.Known)
                    {
                        var rev = shared.Rev(doc);
                        int acked;
                        lock (gate)
                        {
                            // The -1 from OnShare never matches a revision, so a document just
                            // received from a board always goes back to that board.
                            if (s.SentShared.TryGetValue(doc, out var sent) && sent == rev) continue;
                            s.SentShared[doc] = rev;
                            acked = s.Acked.GetValueOrDefault(doc);
                        }
                        var (cur, json) = shared.Get(doc);
                        foreach (var packet in SharedDocs.Shared(doc, cur, acked, json))
                            link.Send(packet);
                    }
                    // Lighting is document 1. Its lamps also go out as plain values whenever its
                    // revision moves.
                    var lit = shared.Rev(SharedDocs.Lighting);
                    if (s.SentLighting != lit)
                    {
                        s.SentLighting = lit;
                        foreach (var packet in Packets.Values(shared.LightingValues()))
                            link.Send(packet);
                    }
                }

                // Without a connected simulator, only styling, shared documents and the plan go
                // out. Values and texts wait.
                if (!live) return;

                // Only what changed; everything again after a while, to repair a lost packet.
                var full = (DateTime.UtcNow - s.LastFull).TotalSeconds >= 2;
                if (full) s.LastFull = DateTime.UtcNow;

                var values = new List<(int id, float value)>();
                var wide = new List<(int id, float value)>();
                // The dedup records are read and written under the lock, which SwitchSim takes to
                // clear them.
                lock (gate)
                foreach (var (id, v) in snap.Values)
                {
                    // A serial board only ever gets ids up to 255. An id above 255 goes only to a
                    // network board, and only if it is a wide id.
                    if (id > 255 && !(Ids.IsWide(id) && link.IsNetwork)) continue;
                    // These compare exactly; everything else to within a hair.
                    var epsilon = id is Ids.Lat or Ids.Lon or Ids.LatFine or Ids.LonFine ? 0f : 0.0001f;
                    if (!full && s.Sent.TryGetValue(id, out var last)
                        && (last.Equals(v) || Math.Abs(last - v) < epsilon)) continue;
                    s.Sent[id] = v;
                    (id <= 255 ? values : wide).Add((id, v));
                }
                // The heartbeat is added after the dedup loop, so it goes out on every beat even
                // though its value is always new.
                if (beat) values.Add((Ids.Heartbeat, heartbeat));
                foreach (var packet in Packets.Values(values)) link.Send(packet);
                foreach (var packet in Packets.Values16(wide)) link.Send(packet);

                foreach (var (id, v) in snap.Texts)
                {
                    lock (gate)
                    {
                        if (!full && s.SentText.TryGetValue(id, out var last) && last == v) continue;
                        s.SentText[id] = v;
                    }
                    link.Send(Packets.Text(id, v));
                }

                // Airports, traffic and navaids come as new lists when they change, so they are
                // only sent then; a board that joined mid-flight still gets them.
                if (link.IsNetwork && !ReferenceEquals(s.SentAirports, snap.Airports))
                {
                    s.SentAirports = snap.Airports;
                    foreach (var packet in Packets.Airports(snap.Airports)) link.Send(packet);
                }
                if (link.IsNetwork && !ReferenceEquals(s.SentTraffic, snap.Traffic))
                {
                    s.SentTraffic = snap.Traffic;
                    // TrafficSeq is a byte, so it wraps from 255 to 0.
                    s.TrafficSeq++;
                    foreach (var packet in Packets.TrafficList(snap.Traffic)) link.Send(packet);
                    foreach (var packet in Packets.TrafficList2(snap.Traffic, s.TrafficSeq)) link.Send(packet);
                }
                if (link.IsNetwork && !ReferenceEquals(s.SentNavaids, snap.Navaids))
                {
                    s.SentNavaids = snap.Navaids;
                    foreach (var packet in Packets.NavaidList(snap.Navaids)) link.Send(packet);
                }
                // Each airport's details and helipads, once per board.
                if (link.IsNetwork)
                    foreach (var (ident, info) in snap.AirportInfos)
                    {
                        // Add is true only the first time. Details are not resent for the same
                        // ident until a reconnect makes a new Stream.
                        if (s.SentInfos.Add(ident))
                            link.Send(Packets.AirportInfoPacket(info));
                        if (info.Helipads is { Count: > 0 } pads && s.SentPads.Add(ident))
                            link.Send(Packets.HelipadsPacket(ident, pads));
                    }
                // Helipads reported on their own, once per board.
                if (link.IsNetwork)
                    foreach (var (ident, pads) in snap.Helipads)
                        if (pads.Count > 0 && s.SentPads.Add(ident))
                            link.Send(Packets.HelipadsPacket(ident, pads));
            }

    public void Dispose()
    {
        // Shared settings still waiting for the one-second pause are saved now.
        if (sharedChangedAt != DateTime.MinValue) Settings.Save();
        bridge.Dispose();
        // Errors from stopping Bonjour are ignored so the rest still shuts down.
        try { bonjour?.Dispose(); } catch { }
        timer.Dispose();
        Pro.Dispose();
        accountCheckIn?.Dispose();
        Account.Dispose();
        boards.Dispose();
        sim.Dispose();
    }
}
