/*
 * Generates a moving aircraft state about 30 times a second, answers control actions and serves
 * navigation queries. It does all of this without a simulator attached. A timer calls Step, which
 * derives flight, engine, radio, traffic and weight-and-balance values from elapsed time and from
 * the fields that Send changes. Step then swaps the finished SimSnapshot into latest, and Latest
 * hands out a clone of it. Send writes its fields under gate, and Step reads most of them under
 * the same lock, because the timer callback runs apart from the callers of Send and Latest.
 * QueryAsync answers lookups from the static tables below as byte arrays.
 */
using Torlania.Protocol;

namespace Torlania.Sim;

/// <summary>Flies an invented Cessna 172 around LIML (Milan Linate). Stands in
/// for the real sim: it publishes an ordinary <see cref="SimSnapshot"/> and executes
/// ordinary <see cref="SimAction"/>s.</summary>
public sealed class DemoSim : ISimSource {
    /// <summary>
    /// Lock shared by Step, Send and Latest around the control fields and the published snapshot.
    /// </summary>
    readonly object gate = new();
    /// <summary>
    /// Time base for every time-driven value in Step, which uses the seconds elapsed since
    /// construction.
    /// </summary>
    readonly DateTime t0 = DateTime.UtcNow;
    /// <summary>
    /// Assigned only in Start, so nothing moves until Start has run.
    /// </summary>
    System.Threading.Timer timer = null!;
    /// <summary>
    /// What Latest returns before the first Step finishes: only the title is set.
    /// </summary>
    SimSnapshot latest = new() { AircraftTitle = "Demo Cessna 172SP" };
    double selHdg = 50, selAlt = 2000, selSpd = 120, baro = 29.92;
    double crsNav = 50, crsGps = 53;           bool gpsDrivesNav1 = true;
    /// <summary>
    /// Active frequencies in kHz, indexed 0 COM1, 1 COM2, 2 NAV1, 3 NAV2, the same order Step
    /// copies them out and Send's swap cases use; sby holds the matching standby values.
    /// </summary>
    readonly int[] act = { 118100, 121500, 116650, 113700 };
    readonly int[] sby = { 120375, 122800, 113700, 115800 };
    /// <summary>
    /// Position starts on LIML and is advanced by Step; lastT is the elapsed time of the previous
    /// step, used to get dt.
    /// </summary>
    double lat = 45.4451, lon = 9.2767, crsNav2 = 165, lastT;
    double elevTrim = 0.05, flapsAngle, propLever = 1, throttle = 0.75, rudderTrim, cowlFlaps;
    int flapsIndex = 0;
    int xpdrCode = 1200, xpdrMode = 4, mic = 1;
    DateTime identUntil;
    /// <summary>
    /// Bit set indexed by ApBit positions, flipped by Toggle and rewritten by Mode.
    /// </summary>
    int apModes = 139;
    /// <summary>
    /// Each audio ident toggle in Send flips one bit; the starting value has the bit that
    /// TOGGLE_SPEAKER flips.
    /// </summary>
    int audio = 1 << 5;
    double apVs = 500;
    int adfActive = 362, adfStby = 278;
    bool rx2, rx1 = true;
    /// <summary>
    /// Station loads in the same order as WbNames and WbArms; Send writes them from PAYLOAD STATION
    /// WEIGHT:n as index n-1.
    /// </summary>
    readonly double[] wbLoad = { 170, 160, 0, 0, 20 };
    /// <summary>
    /// Left and right fuel, each capped at 28 by Send; DemoWeightAndBalance weighs it at 6 per
    /// unit.
    /// </summary>
    readonly double[] wbFuel = { 26.5, 26.5 };
    static readonly string[] WbNames = { "Pilot", "Co-Pilot", "Passenger Left", "Passenger Right", "Cargo" };
    static readonly double[] WbArms = { 37, 37, 73, 73, 95 };

    // Airports around the demo area.
    static readonly IReadOnlyList<Airport> airports =
    [
        new("LIML", 45.4451, 9.2767, 353, ""),
        new("LIME", 45.6689, 9.7003, 782, ""),
        new("LIMC", 45.6306, 8.7231, 768, ""),
        new("LIMB", 45.5422, 9.2033, 484, ""),
        new("LILV", 45.7206, 9.5947, 745, ""),
        new("LIPO", 45.4289, 10.3306, 355, ""),
        new("LILN", 45.7422, 8.8881, 1050, ""),
        new("LIMS", 44.9131, 9.7233, 456, ""),
        new("LILE", 45.4953, 8.1025, 919, ""),
    ];
    // VORs for the NAV radios, a DME, an NDB.
    static readonly IReadOnlyList<Navaid> navaids =
    [
        new("LIN", NavaidType.Vor, 45.4333, 9.2833, 116650),
        new("SRN", NavaidType.Vor, 45.6444, 9.0228, 113700),
        new("MIL", NavaidType.Vor, 45.6200, 8.7300, 115800),
        new("VOG", NavaidType.VorDme, 44.9500, 9.0200, 112000),
        new("BG", NavaidType.Ndb, 45.6650, 9.6900, 362),
    ];
    /// <summary>
    /// Detailed airport data handed out by reference in every snapshot; only five of the nine
    /// airports have an entry.
    /// </summary>
    static readonly IReadOnlyDictionary<string, AirportInfo> infos =
        new Dictionary<string, AirportInfo>
        {
            ["LIML"] = new AirportInfo("LIML",
                [new Runway("17/35", 176, 8005, 197, 45.4451, 9.2767, 4)],
                [new AirportFrequency(1, 121850),
                 new AirportFrequency(6, 118100),
                 new AirportFrequency(5, 121800),
                 new AirportFrequency(8, 126750)], "Milan Linate"),
            ["LIME"] = new AirportInfo("LIME",
                [new Runway("10/28", 104, 9564, 148, 45.6689, 9.7003, 4)],
                [new AirportFrequency(1, 128350),
                 new AirportFrequency(6, 120375),
                 new AirportFrequency(5, 121775)], "Bergamo Orio al Serio"),
            ["LIMC"] = new AirportInfo("LIMC",
                [new Runway("17L/35R", 174, 12844, 197, 45.6306, 8.7281, 0),
                 new Runway("17R/35L", 174, 12844, 197, 45.6306, 8.7181, 0)],
                [new AirportFrequency(1, 120025),
                 new AirportFrequency(6, 119000),
                 new AirportFrequency(5, 121900)], "Milan Malpensa"),
            ["LIMB"] = new AirportInfo("LIMB",
                [new Runway("18/36", 180, 3500, 82, 45.5422, 9.2033, 4)],
                [new AirportFrequency(6, 120250)], "Milan Bresso"),
            ["LILV"] = new AirportInfo("LILV",
                [new Runway("01/19", 10, 2600, 98, 45.7206, 9.5947, 1)],
                [new AirportFrequency(4, 130500)], "Valbrembo"),
        };

    // Fixes and charted procedures around LIME and LIML, with different fixes
    // per transition.
    static readonly PlanPoint[] demoFixes =
    [
        new("ORA01", PlanPoint.Waypoint, 45.70, 9.80),
        new("ORA02", PlanPoint.Waypoint, 45.78, 9.95),
        new("BG280", PlanPoint.Waypoint, 45.6585, 9.8590, 3000),
        new("BG100", PlanPoint.Waypoint, 45.6790, 9.5410, 3000),
        new("ARB01", PlanPoint.Waypoint, 45.55, 9.40),
        new("ARB02", PlanPoint.Waypoint, 45.60, 9.55),
        new("LN350", PlanPoint.Waypoint, 45.3550, 9.2720, 3000),
        new("LN170", PlanPoint.Waypoint, 45.5350, 9.2810, 3000),
        new("LND01", PlanPoint.Waypoint, 45.52, 9.18),
        new("LNA01", PlanPoint.Waypoint, 45.30, 9.35),
    ];
    /// <summary>
    /// Procedures per airport, each with a level letter, a name and its own fixes; Legs and
    /// Transitions pick one by level and its index within that level.
    /// </summary>
    static readonly Dictionary<string, (string Level, string Name, string[] Fixes)[]> demoProcs = new()
    {
        ["LIME"] = [("D", "ORIO1A", ["ORA01", "ORA02"]), ("A", "ORIO2B", ["ARB01", "ARB02"]),
                    ("P", "ILS 28", ["BG280", "LIME"]), ("P", "RNAV 10", ["BG100", "LIME"])],
        ["LIML"] = [("D", "LIN5A", ["LND01"]), ("A", "LIN6B", ["LNA01"]),
                    ("P", "ILS 35", ["LN350", "LIML"]), ("P", "RNAV 17", ["LN170", "LIML"])],
    };
    /// <summary>
    /// Transitions keyed by airport and procedure name; Legs chooses an 'R' entry by args[3] and an
    /// 'E' entry by args[4].
    /// </summary>
    static readonly Dictionary<(string, string), (char Tag, string Name, string[] Fixes)[]> demoTrans = new()
    {
        [("LIME", "ORIO1A")] = [('R', "RW28", []), ('R', "RW10", []), ('E', "ARB02", ["ARB02"])],
        [("LIME", "ORIO2B")] = [('E', "ORA02", ["ORA02"]), ('R', "RW28", ["BG280"])],
        [("LIME", "ILS 28")] = [('E', "ARB02", ["ARB02"])],
        [("LIME", "RNAV 10")] = [('E', "ORA01", ["ORA01"])],
        [("LIML", "LIN5A")] = [('R', "RW35", []), ('R', "RW17", []), ('E', "LNA01", ["LNA01"])],
        [("LIML", "LIN6B")] = [('E', "LND01", ["LND01"]), ('R', "RW35", ["LN350"])],
        [("LIML", "ILS 35")] = [('E', "LNA01", ["LNA01"])],
    };

    /// <summary>
    /// Folds any angle into 0..360, negative ones included: -10 gives (-10 + 360) % 360 = 350, and
    /// 370 gives 10.
    /// </summary>
    static float Wrap(double d) => (float)(((d % 360) + 360) % 360);

    public string Name => "Demo";
    public bool Connected => true;
    public string State => "Demo flight";
    /// <summary>
    /// Raised only once, from Start, since Name, Connected and State never change.
    /// </summary>
    public event Action? StateChanged;

    public void Start() {
        // The first tick fires at once, then every 33 ms; the callback ignores its state argument.
        timer = new System.Threading.Timer(_ => Step(), null, 0, 33);    // ~30 Hz
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Builds a whole new snapshot each tick and publishes it only at the end, so a reader sees
    /// either the old one or the finished new one.
    /// </summary>
    void Step() {
        var t = (DateTime.UtcNow - t0).TotalSeconds;
        var s = new SimSnapshot { AircraftTitle = "Demo Cessna 172SP" };
        var v = s.Values;

        // At t = 0 this gives heading 42, turn rate 3.6, IAS 110, TAS 118.8 and VS 270; each term
        // is a sine or cosine of time.
        double hdgT = 42 + 60 * Math.Sin(t * 0.06);            // a steady gentle turn
        double bank = 3.6 * Math.Cos(t * 0.06);                // ± from the turn
        double ias = 110 + 20 * Math.Sin(t * 0.1);
        double tas = ias * 1.08;
        double vs = 270 * Math.Cos(t * 0.03);

        v[Ids.Hdg] = Wrap(hdgT);
        v[Ids.Trk] = Wrap(hdgT + 8);                          // reference swung right
        v[Ids.Ias] = (float)ias; v[Ids.Tas] = (float)tas; v[Ids.Gs] = (float)(tas - 8);
        // TAS goes to m/s and the turn rate to rad/s, then roll = atan(V·ω/g). At t = 0: 118.8 ×
        // 0.5144 × 3.6 × 0.01745 / 9.81 ≈ 0.391, atan ≈ 0.373 rad ≈ 21.4°.
        v[Ids.Roll] = (float)(Math.Atan(tas * 0.5144 * bank * 0.01745 / 9.81) * 57.3); // bank hangs from the speed
        v[Ids.TurnRate] = (float)bank;
        v[Ids.Slip] = (float)(0.15 * Math.Sin(t * 0.3));
        v[Ids.Alt] = (float)(2000 + 150 * Math.Sin(t * 0.03));
        v[Ids.Vs] = (float)vs;
        v[Ids.Pitch] = (float)(2.5 + vs / 250);

        lock (gate) {
            v[Ids.Baro] = (float)baro; v[Ids.SelHdg] = (float)selHdg; v[Ids.SelAlt] = (float)selAlt; v[Ids.SelSpd] = (float)selSpd;
            // NavSrc and Crs both follow the GPS/NAV toggle, so the course is crsGps (53) when GPS
            // drives NAV1 and crsNav otherwise.
            v[Ids.NavSrc] = gpsDrivesNav1 ? 0 : 1; v[Ids.Crs] = (float)(gpsDrivesNav1 ? crsGps : crsNav); }
        v[Ids.NavIsLoc] = 0; v[Ids.NavValid] = 1;
        v[Ids.Cdi] = (float)(1.6 * Math.Sin(t * 0.2)); v[Ids.ToFrom] = 1;     // GS alive
        // The glideslope, like the LPV text below, is only shown while GPS drives NAV1.
        v[Ids.GsValid] = gpsDrivesNav1 ? 1 : 0;
        v[Ids.GsDev] = (float)(1.2 * Math.Sin(t * 0.15 + 1));
        // v[Ids.Dist] falls from 14.7 by 3 over every minute. v[Ids.Ete] is the minutes to go at groundspeed
        // v[Ids.Gs]: 14.7 / 110.8 × 60 ≈ 8.
        v[Ids.Dist] = (float)(14.7 - (t % 60) * 0.05); v[Ids.Ete] = v[Ids.Dist] / v[Ids.Gs] * 60;
        // Flight director cues are the current attitude plus slow sine offsets, so the bars wander
        // around the aircraft symbol.
        v[Ids.FdOn] = 1; v[Ids.FdPitch] = v[Ids.Pitch] + (float)(1.5 * Math.Sin(t * 0.25));
        v[Ids.FdRoll] = v[Ids.Roll] + (float)(6 * Math.Sin(t * 0.18 + 0.5));
        v[Ids.Glide] = 0;
        s.Texts[Ids.Appr] = gpsDrivesNav1 ? "LPV" : "";

        v[Ids.Rpm] = (float)(2350 + 40 * Math.Sin(t * 0.2));
        // Manifold pressure and coolant are left NaN; the secondary-gauge loop below turns a NaN
        // primary into a NaN secondary too.
        v[Ids.Man] = float.NaN;
        v[Ids.ChtAll] = (float)(370 + 8 * Math.Sin(t * 0.1));
        v[Ids.EgtAll] = (float)(1380 + 30 * Math.Sin(t * 0.15));
        v[Ids.OilP] = 72; v[Ids.OilT] = 195; v[Ids.FuelF] = 9.8f; v[Ids.EnginePower] = (float)(118 + 3 * Math.Sin(t * 0.2));
        v[Ids.Coolant] = float.NaN; v[Ids.Vac] = 5;
        // Both tanks fall by 0.0014 per second from 24 and stop at 0 after about 17,143 s.
        v[Ids.FuelL] = (float)Math.Max(0, 24 - t * 0.0014);
        v[Ids.FuelR] = (float)Math.Max(0, 24 - t * 0.0014);
        v[Ids.Amps] = 6; v[Ids.Volts] = 28.1f;

        // VOR 1's reciprocal radial, wobbling a little.
        v[MsfsMapping.NavRadialId] = (float)Wrap(crsNav + 180 + 4 * Math.Sin(t * 0.2));
        // OBS follows the course set through VOR1_SET, read here outside gate.
        v[MsfsMapping.NavObsId] = (float)crsNav;

        // Integrate the track on the ground.
        var dt = Math.Clamp(t - lastT, 0, 1); lastT = t;
        // Groundspeed in knots times dt in hours gives nautical miles; dt is clamped to 0..1 s so
        // a stalled timer cannot jump the aircraft far. At 110.8 kt and 0.033 s that is about
        // 0.001 nm.
        double groundNm = (tas - 8) / 3600 * dt;
        double h = (hdgT + 8) * Math.PI / 180;
        lat += groundNm * Math.Cos(h) / 60;
        // One nm is one arcminute of latitude; longitude minutes are divided by cos(latitude)
        // because meridians converge.
        lon += groundNm * Math.Sin(h) / (60 * Math.Cos(lat * Math.PI / 180));
        // arrive → go around → same loop
        const double PrevLat = 45.4451, PrevLon = 9.2767, NextLat = 45.6689, NextLon = 9.7003;
        // Once within 0.02° of LIME's latitude the aircraft is put back on LIML and flies the loop
        // again.
        if (lat > NextLat - 0.02) { lat = PrevLat; lon = PrevLon; }
        // Offsets to LIME in nm on a flat local grid; from LIML dLat ≈ 13.43 and dLon ≈ 25.42 ×
        // 0.702 ≈ 17.84.
        double dLat = (NextLat - lat) * 60, dLon = (NextLon - lon) * 60 * Math.Cos(lat * Math.PI / 180);
        double dist = Math.Sqrt(dLat * dLat + dLon * dLon);
        v[Ids.Lat] = (float)lat; v[Ids.Lon] = (float)lon; v[Ids.LatFine] = Ids.Fine(lat); v[Ids.LonFine] = Ids.Fine(lon);
        v[Ids.WpPrevLat] = (float)PrevLat; v[Ids.WpPrevLon] = (float)PrevLon; v[Ids.WpNextLat] = (float)NextLat; v[Ids.WpNextLon] = (float)NextLon;
        v[Ids.PlanActive] = 1;
        // atan2(east, north) gives a bearing from north; from LIML atan2(17.84, 13.43) ≈ 53°, with
        // WpDist ≈ 22.3 nm.
        v[Ids.Dtk] = Wrap(Math.Atan2(dLon, dLat) * 180 / Math.PI);
        v[Ids.WpDist] = (float)dist;
        // Minutes to LIME at groundspeed: 22.3 / 110.8 × 60 ≈ 12 from the start point.
        v[Ids.WpEte] = (float)(dist / (tas - 8) * 60);
        s.Texts[Ids.WpPrev] = "LIML";
        s.Texts[Ids.AtcId] = "I-CRSK"; s.Texts[Ids.AircraftName] = "Cessna Skyhawk (demo)";
        v[Ids.EngineType] = 0; v[Ids.Helicopter] = 0; v[Ids.DesignVs0] = 40; v[Ids.DesignVs1] = 48;
        v[Ids.DesignVc] = 124; v[Ids.DesignVr] = 55; s.Texts[Ids.AircraftModel] = "C172";
        // Station names go into consecutive text ids starting at WbStationName0, one per WbNames
        // entry.
        for (var i = 0; i < WbNames.Length; i++) s.Texts[Ids.WbStationName0 + i] = WbNames[i];

        // controls settle towards where the setter left them
        lock (gate) {
            // Flaps detent times 10 is the target angle; the angle moves toward it by at most 2°
            // per second of dt, so 0 to 30° takes 15 s.
            var flapsTarget = (double)flapsIndex * 10;
            flapsAngle += Math.Clamp(flapsTarget - flapsAngle, -2 * dt, 2 * dt);
            v[Ids.GearHandle] = 1; v[Ids.GearNose] = v[Ids.GearLeft] = v[Ids.GearRight] = 1; v[Ids.GearRetractable] = 0;
            v[Ids.FlapsIndex] = flapsIndex; v[Ids.FlapsPositions] = 3; v[Ids.FlapsAngle] = (float)flapsAngle;
            v[Ids.ElevTrim] = (float)elevTrim; v[Ids.RudderTrim] = (float)rudderTrim; v[Ids.PropLever] = (float)propLever;
            v[Ids.CowlFlaps] = (float)cowlFlaps; v[Ids.Throttle] = (float)throttle; v[Ids.AileronTrim] = 0; }

        // Two radios, each with its flags, plus the system that runs through
        // them: the transponder, the intercom and the autopilot.
        lock (gate) {
        // NAV1 needle: a sine swing plus one dot per 4° the course is set away from 50, clamped to
        // ±2.5; crsNav 60 adds 2.5 and pins it.
        v[Ids.Nav1Cdi] = (float)Math.Clamp(1.6 * Math.Sin(t * 0.2) + (crsNav - 50) / 4, -2.5, 2.5);
        v[Ids.Nav1ToFrom] = 1; v[Ids.Nav1Valid] = 1;          // NAV1 has a station; its GS is the live one
        v[Ids.Nav1Obs] = (float)crsNav;
        // At the default course of 165 NAV2 shows a steady -0.8; moving it 4° shifts the needle
        // one dot.
        v[Ids.Nav2Cdi] = (float)Math.Clamp(-0.8 + (crsNav2 - 165) / 4, -2.5, 2.5);  // NAV2 carries the ILS
        v[Ids.Nav2ToFrom] = 2; v[Ids.Nav2Valid] = 1;
        v[Ids.Nav2Obs] = (float)crsNav2;
        v[MsfsMapping.Nav2ObsId] = (float)crsNav2;
        v[Ids.Nav1HasDme] = 1;
        v[Ids.Nav1Dme] = (float)(18 - 6 * Math.Sin(t * 0.02));
        v[Ids.Nav2HasDme] = 1;
        v[Ids.Nav2Dme] = (float)(9 + 6 * Math.Sin(t * 0.02));
        // Station names only appear when the active frequency matches a listed one; any other
        // tuning shows empty text.
        s.Texts[Ids.Com1Station] = act[0] == 118100 ? "LIML TWR" : act[0] == 120375 ? "LIME TWR" : "";
        s.Texts[Ids.Com2Station] = act[1] == 121500 ? "GUARD" : "";
        s.Texts[Ids.Nav1Station] = act[2] == 116650 ? "LIN" : act[2] == 113700 ? "SRN" : "";
        s.Texts[Ids.Nav2Station] = act[3] == 113700 ? "SRN" : act[3] == 115800 ? "MIL" : "";
        // Transponder and intercom follow the client's actions.
        v[Ids.XpdrCode] = xpdrCode; v[Ids.XpdrMode] = xpdrMode; v[Ids.XpdrIdent] = DateTime.UtcNow < identUntil ? 1 : 0;
        // A COM shows as receiving when its receive switch is on or it is the selected mic, so the
        // transmit radio is always heard.
        v[Ids.ComMic] = mic; v[Ids.Com1Receive] = (rx1 || mic == 1) ? 1 : 0; v[Ids.Com2Receive] = (rx2 || mic == 2) ? 1 : 0;
        // indicated altitude shifts with the baro setting
        v[Ids.PressAlt] = v[Ids.Alt] - (float)((baro - 29.92) * 1000);
        v[Ids.ApModes] = apModes; v[Ids.ApVs] = (float)apVs;
        // Cycles every 48 s in 6 s steps: the first three steps give markers 1, 2 and 3, the other
        // five give 0.
        v[Ids.Marker] = (int)(t / 6) % 8 is var arm && arm < 3 ? arm + 1 : 0;
        v[Ids.AudioKeys] = audio;

        v[Ids.Engines] = 2;
        v[Ids.TachHours] = (float)(1234.5 + t / 3600);
        // secondary gauges track their primaries with a small error
        foreach (var (read, at, k) in new (int Read, int At, float K)[]
            { (Ids.Man, Ids.Man2, .985f), (Ids.Rpm, Ids.Rpm2, .99f), (Ids.ChtAll, Ids.ChtAll2, 1.03f), (Ids.EgtAll, Ids.EgtAll2, .98f),
              (Ids.OilP, Ids.OilP2, 1.04f), (Ids.OilT, Ids.OilT2, 1.02f), (Ids.FuelP, Ids.FuelP2, 1.0f), (Ids.FuelF, Ids.FuelF2, .97f),
              (Ids.TachHours, Ids.TachHours2, 1.0f) })
            if (v.TryGetValue(read, out var m)) v[at] = m * k;
        // Compass is heading plus a ±3° wobble, wrapped the same way as Wrap.
        if (v.TryGetValue(Ids.Hdg, out var hdg)) v[Ids.Compass] = (float)(((hdg + 3 * Math.Sin(t * 0.7)) % 360 + 360) % 360);
        v[Ids.StallAoa] = 16; v[Ids.MagVar] = 3.5f; v[Ids.WindDir] = 110;
        v[Ids.WindSpd] = (float)(8 + 2 * Math.Sin(t * 0.05));
        v[Ids.Battery] = 1; v[Ids.AvionicsSwitch] = 1;
        v[Ids.AvionicsBus] = 28;
        v[Ids.PanelLight] = 0;
        foreach (var (key, val) in new (int key, float val)[]
        {
            (Ids.LightBeacon, 1), (Ids.LightNav, 1), (Ids.LightStrobe, 1),
            (Ids.LightLanding, 0), (Ids.LightTaxi, 0), (Ids.ParkingBrake, 0),
            (Ids.FuelPump, 0), (Ids.Mixture, 0.75f), (Ids.Magnetos, 3), (Ids.PitotHeat, 0),
            (Ids.CarbHeat, 0), (Ids.Alternator, 1), (Ids.Doors, 0),
        }) v[key] = val;
        // Runs inside the gate lock so it sees wbLoad and wbFuel consistent with Send.
        DemoWeightAndBalance(v);

        v[Ids.Aoa] = (float)(4 + 5 * Math.Max(0, Math.Sin(t * 0.03)) + 0.4 * Math.Sin(t * 0.9));
        v[Ids.GpsCdi] = (float)Math.Clamp(0.6 * Math.Sin(t * 0.05), -2.5, 2.5);
        v[MsfsMapping.Nav2RadialId] = 345;
        v[Ids.AdfActive] = adfActive; v[Ids.AdfStby] = adfStby;
        // Bearing and validity only come alive while 362 is the active ADF frequency; any other
        // gives a fixed 90 and invalid.
        v[Ids.AdfBearing] = adfActive == 362 ? (float)((40 - 15 * Math.Sin(t * 0.05) + 360) % 360) : 90;
        v[Ids.AdfValid] = adfActive == 362 ? 1 : 0;
        }

        // The static tables are shared by every snapshot, not rebuilt.
        s.Airports = airports; s.Navaids = navaids; s.AirportInfos = infos;
        var now = DateTime.UtcNow;
        v[Ids.ZuluTime] = (float)now.TimeOfDay.TotalSeconds;
        v[Ids.ZuluDay] = now.DayOfYear;
        // Drops 2° per 1000 ft from 15, so 2000 ft reads 11.
        v[Ids.Oat] = (float)(15 - v[Ids.Alt] / 1000 * 2);
        v[Ids.OnGround] = 0;
        // Local time, while v[Ids.ZuluTime] is UTC.
        v[Ids.LocalTime] = (float)DateTime.Now.TimeOfDay.TotalSeconds;
        v[Ids.TrueAlt] = v[Ids.Alt];
        var traffic = new List<Traffic>();
        // two circling around the aircraft, on opposite sides
        for (var i = 0; i < 2; i++) {
            // Two aircraft on circles of 3 and 7 nm, π apart so they sit on opposite sides,
            // heading along the circle (+90°), one 700 above and one 1500 below.
            double ang = t * 0.02 + i * Math.PI, radius = 3 + i * 4;
            traffic.Add(new Traffic(i == 0 ? "I-AMCO" : "I-BLUE", lat + radius * Math.Cos(ang) / 60,
                lon + radius * Math.Sin(ang) / (60 * Math.Cos(lat * Math.PI / 180)),
                v[Ids.Alt] + (i == 0 ? 700 : -1500), 95, (ang * 180 / Math.PI + 90) % 360, i == 0 ? 0 : 600));
        }
        // one ahead on the track, closing in and starting over every two minutes
        double closing = 8 - t % 120 / 120 * 8, trk = (hdgT + 8) * Math.PI / 180;
        traffic.Add(new Traffic("AZA123", lat + closing * Math.Cos(trk) / 60,
            lon + closing * Math.Sin(trk) / (60 * Math.Cos(lat * Math.PI / 180)),
            v[Ids.Alt] + 300, 140, (hdgT + 188) % 360, -400));
        s.Traffic = traffic;
        s.Texts[Ids.Wpt] = "LIME";

        lock (gate) {
            var freqs = new[] { Ids.Com1, Ids.Com2, Ids.Nav1, Ids.Nav2 };
            var stbys = new[] { Ids.Com1Sby, Ids.Com2Sby, Ids.Nav1Sby, Ids.Nav2Sby };
            // Radio frequencies are read last under the lock, in the same 0..3 order as act and
            // sby.
            for (var i = 0; i < 4; i++) { v[freqs[i]] = act[i]; v[stbys[i]] = sby[i]; } }
        // Publishing is a single assignment under gate, paired with the lock in Latest.
        lock (gate) latest = s;
    }

    // Weight and balance of the loaded Cessna: stations, tanks, totals and CG.
    void DemoWeightAndBalance(Dictionary<int, float> v) {
        // Base weight and moment before stations and fuel; every load adds weight and load × arm
        // to the moment.
        double weight = 1680, moment = 65856;
        v[Ids.WbStations] = WbNames.Length;
        // Thirteen station slots are written, with zeros beyond the five loaded ones, while
        // WbStations reports only five.
        for (var i = 0; i < 13; i++) {
            var load = i < wbLoad.Length ? wbLoad[i] : 0;
            v[Ids.WbStation(i)] = (float)load;
            if (i < wbLoad.Length) { weight += load; moment += load * WbArms[i]; }
        }
        for (var i = 0; i < Ids.Tanks; i++) {
            // Only the first two tanks carry fuel and a capacity of 28; the rest are zeroed.
            v[Ids.Tank0 + i] = i < 2 ? (float)wbFuel[i] : 0;
            v[Ids.TankCap0 + i] = i < 2 ? 28 : 0;
        }
        var fuelLb = (wbFuel[0] + wbFuel[1]) * 6;
        weight += fuelLb; moment += fuelLb * 48;
        v[Ids.TotalWeight] = (float)weight;
        v[Ids.EmptyWeight] = 1680; v[Ids.MaxGross] = 2550;
        // With the default loads, weight is 1680 + 350 + 318 = 2348 and moment 65856 + 12210 +
        // 15264 = 95230, so CG = (40.56 - 25.9) / 58.8 × 100 ≈ 24.9%.
        v[Ids.CgPct] = (float)((moment / weight - 25.9) / 58.8 * 100);
        v[Ids.CgFwd] = 15.476191f; v[Ids.CgAft] = 36.394558f; v[Ids.FuelPerGal] = 6;
    }

    /// <summary>
    /// Returns a clone taken under the same lock Step publishes with.
    /// </summary>
    public SimSnapshot Latest() { lock (gate) return latest.Clone(); }

    public void Send(SimAction a) {
        lock (gate) {
            switch (a.Event) {
                // Bugs and courses keep the remainder mod 360; altitude, speed and VS are stored
                // as sent.
                case "HEADING_BUG_SET": selHdg = a.Data % 360; break;
                case "AP_ALT_VAR_SET_ENGLISH": selAlt = a.Data; break;
                case "AP_SPD_VAR_SET": selSpd = a.Data; break;
                // The raw value is scaled and rounded to two decimals, which then feeds Baro and
                // PressAlt.
                case "KOHLSMAN_SET": baro = Math.Round(a.Data / 541.8224, 2); break;
                case "VOR1_SET": crsNav = a.Data % 360; break;
                case "TOGGLE_GPS_DRIVES_NAV1": gpsDrivesNav1 = !gpsDrivesNav1; break;
                case "VOR2_SET": crsNav2 = a.Data % 360; break;
                // Maps 0..16383 onto positions 0..3, rounded. 16383 → 3, 5461 → 1. This matches
                // the 3 written to v[Ids.FlapsPositions].
                case "FLAPS_SET": flapsIndex = (int)Math.Round(a.Data / 16383.0 * 3); break;
                // Elevator and rudder trim truncate Data to an integer before dividing, while the
                // lever cases below divide it directly; 16383 maps to 1.0.
                case "ELEVATOR_TRIM_SET": elevTrim = (int)a.Data / 16383.0; break;
                case "RUDDER_TRIM_SET": rudderTrim = (int)a.Data / 16383.0; break;
                case "PROP_PITCH1_SET": propLever = a.Data / 16383.0; break;
                case "COWLFLAP1_SET": cowlFlaps = a.Data / 16383.0; break;
                case "THROTTLE1_SET": throttle = a.Data / 16383.0; break;
                // Hz are cut to whole kHz, so 118100000 stores 118100.
                case "COM_STBY_RADIO_SET_HZ": sby[0] = (int)(a.Data / 1000); break;
                case "COM2_STBY_RADIO_SET_HZ": sby[1] = (int)(a.Data / 1000); break;
                case "NAV1_STBY_SET_HZ": sby[2] = (int)(a.Data / 1000); break;
                case "NAV2_STBY_SET_HZ": sby[3] = (int)(a.Data / 1000); break;
                // Swaps exchange active and standby of one radio; the station names in Step then
                // follow the new active value.
                case "COM_STBY_RADIO_SWAP": (act[0], sby[0]) = (sby[0], act[0]); break;
                case "COM2_RADIO_SWAP": (act[1], sby[1]) = (sby[1], act[1]); break;
                case "NAV1_RADIO_SWAP": (act[2], sby[2]) = (sby[2], act[2]); break;
                case "NAV2_RADIO_SWAP": (act[3], sby[3]) = (sby[3], act[3]); break;
                case "XPNDR_SET": xpdrCode = MsfsMapping.XpdrDigits((int)a.Data); break;
                case "XPNDR_IDENT_ON": identUntil = DateTime.UtcNow.AddSeconds(18); break;
                case "COM1_TRANSMIT_SELECT": mic = 1; break;
                case "COM2_TRANSMIT_SELECT": mic = 2; break;
                case "COM1_RECEIVE_SELECT": rx1 = a.Data != 0; break;
                case "COM2_RECEIVE_SELECT": rx2 = a.Data != 0; break;
                // Events with an empty name carry a SetVar instead and are matched on its text.
                case "" when a.SetVar == "TRANSPONDER STATE:1": xpdrMode = (int)a.Data; break;
                case "" when a.SetVar?.StartsWith("PAYLOAD STATION WEIGHT:") == true:
                    // The number after the colon is 1-based; the unsigned compare rejects both
                    // negative and too-large indexes.
                    var i = int.Parse(a.SetVar["PAYLOAD STATION WEIGHT:".Length..]) - 1;
                    if ((uint)i < wbLoad.Length) wbLoad[i] = a.Data; break;
                case "" when a.SetVar is { } sv && Array.IndexOf(MsfsMapping.TankVars, sv) is >= 0 and < 2:
                    // Only the first two entries of TankVars are accepted, and the amount is
                    // capped at the tank capacity of 28.
                    wbFuel[Array.IndexOf(MsfsMapping.TankVars, sv)] = Math.Min(a.Data, 28); break;
                // Master switches flip one bit each; lateral and vertical buttons go through Mode
                // so one mode per group stays set.
                case "AP_MASTER": Toggle(ApBit.Ap); break;
                case "TOGGLE_FLIGHT_DIRECTOR": Toggle(ApBit.Fd); break;
                case "YAW_DAMPER_TOGGLE": Toggle(ApBit.Yd); break;
                case "AP_PANEL_HEADING_HOLD": Lateral(ApBit.Hdg); break;
                case "AP_NAV1_HOLD": Lateral(ApBit.Nav); break;
                case "AP_APR_HOLD": Lateral(ApBit.Apr); break;
                case "AP_BC_HOLD": Lateral(ApBit.Bc); break;
                case "AP_WING_LEVELER": Lateral(ApBit.Lvl); break;
                case "AP_ALT_HOLD": Vertical(ApBit.Alt); break;
                case "AP_PANEL_VS_HOLD": Vertical(ApBit.Vs); break;
                case "FLIGHT_LEVEL_CHANGE": Vertical(ApBit.Flc); break;
                case "AP_VS_VAR_SET_ENGLISH": apVs = (int)a.Data; break;
                // Each ident toggle flips its own bit, so sending one twice restores the prior
                // state.
                case "RADIO_VOR1_IDENT_TOGGLE": audio ^= 1; break;
                case "RADIO_VOR2_IDENT_TOGGLE": audio ^= 2; break;
                case "RADIO_DME1_IDENT_TOGGLE": audio ^= 4; break;
                case "RADIO_ADF_IDENT_TOGGLE": audio ^= 8; break;
                case "MARKER_SOUND_TOGGLE": audio ^= 16; break;
                case "TOGGLE_SPEAKER": audio ^= 32; break;
                // The standby is BCD-decoded first, then cut to kHz: 0x362000 decodes to 362000
                // and stores 362.
                case "ADF_STBY_SET": adfStby = (int)(FromBcd(a.Data) / 1000); break;
                case "ADF1_RADIO_SWAP": (adfActive, adfStby) = (adfStby, adfActive); break;
            }
        }
    }

    // The panel logic, so flying the simulator responds to the autopilot too.
    void Toggle(ApBit b) => apModes ^= 1 << (int)b;
    /// <summary>
    /// Reads eight 4-bit digits from the low end, each worth ten times the one before: 0x1234 gives
    /// 4 + 30 + 200 + 1000 = 1234.
    /// </summary>
    static long FromBcd(uint bcd) {
        long v = 0, p = 1;
        for (var i = 0; i < 8; i++) { v += (bcd & 0xF) * p; bcd >>= 4; p *= 10; }
        return v;
    }
    void Lateral(ApBit b) => Mode(b, ApBit.Hdg, ApBit.Nav, ApBit.Apr, ApBit.Bc, ApBit.Lvl);
    void Vertical(ApBit b) => Mode(b, ApBit.Alt, ApBit.Vs, ApBit.Flc);
    /// <summary>
    /// Pressing an active mode clears its whole group and leaves it off; pressing another clears
    /// the group, then sets the new bit plus the bit of value 2. Lateral(Nav) with Hdg set leaves
    /// Nav set and Hdg clear.
    /// </summary>
    void Mode(ApBit b, params ApBit[] group) {
        bool was = (apModes & (1 << (int)b)) != 0;
        foreach (var g in group) apModes &= ~(1 << (int)g);      // arm positions are exclusive
        if (!was) apModes |= (1 << (int)b) | 2;
    }

    /// <summary>
    /// The timer field is null-conditional, so Dispose before Start does nothing.
    /// </summary>
    public void Dispose() => timer?.Dispose();

    // Every name the selectors could pick resolves to coordinates in the demo too.
    IEnumerable<PlanPoint> DemoFind(string ident) =>
        airports.Where(a => a.Ident == ident).Select(a => new PlanPoint(a.Ident, PlanPoint.Airport, a.Lat, a.Lon, (float)a.ElevationFt))
            .Concat(navaids.Where(n => n.Ident == ident)
                .Select(n => new PlanPoint(n.Ident, n.Type == NavaidType.Ndb ? PlanPoint.Ndb : PlanPoint.Vor, n.Lat, n.Lon)))
            .Concat(demoFixes.Where(w => w.Ident == ident));
    /// <summary>
    /// Every branch completes synchronously; unknown kinds and unmet Legs arguments fall through to
    /// a null answer.
    /// </summary>
    public Task<byte[]?> QueryAsync(int kind, string[] args) {
        // The first argument is trimmed and upper-cased; with no arguments the ident is empty and
        // matches nothing.
        var ident = args.Length > 0 ? args[0].Trim().ToUpperInvariant() : "";
        switch (kind) {
            case NavQuery.Find:
                return Task.FromResult<byte[]?>(NavQuery.Waypoints(DemoFind(ident).ToList()));
            case NavQuery.Procedures: {
                // An airport with no procedures answers an empty array rather than null.
                if (!demoProcs.TryGetValue(ident, out var procs))
                    return Task.FromResult<byte[]?>(Array.Empty<byte>());
                // Lines are grouped by level in first-appearance order, and the index counts
                // within each level. For LIME that gives D|0|ORIO1A, A|0|ORIO2B, P|0|ILS 28,
                // P|1|RNAV 10. That index is what Legs and Transitions take as args[2].
                var lines = procs.Select(p => p.Level).Distinct().SelectMany(k => procs.Where(p => p.Level == k)
                    .Select((p, i) => $"{k}|{i}|{p.Name}"));
                // Lines are joined with newlines and sent as ASCII.
                return Task.FromResult<byte[]?>(System.Text.Encoding.ASCII.GetBytes(string.Join("\n", lines)));
            }
            case NavQuery.Fixes:
                // Fixes near a point are worked out by NavQuery from the demo fix table and the
                // raw arguments.
                return Task.FromResult<byte[]?>(NavQuery.FixesNear(demoFixes, args));
            case NavQuery.SimPlan: {
                return Task.FromResult<byte[]?>(NavQuery.Waypoints(
                    new[] { "LIML", "LIN", "LIME" }.SelectMany(i => DemoFind(i).Take(1)).ToList()));
            }
            case NavQuery.Legs:
                // Needs args[1] as level and args[2] as the index within that level; optional
                // args[3] and args[4] name the 'R' and 'E' transitions.
                if (args.Length >= 3 && int.TryParse(args[2], out var n) && demoProcs.TryGetValue(ident, out var tr)) {
                    var list = tr.Where(p => p.Level == args[1]).ToList();
                    // An out-of-range procedure index answers null here, while Transitions answers
                    // an empty array.
                    if (n < 0 || n >= list.Count) return Task.FromResult<byte[]?>(null);
                    // A procedure with no transition entry uses an empty list, so only its own
                    // fixes come back.
                    var trans = demoTrans.GetValueOrDefault((ident, list[n].Name)) ?? [];
                    // The level letter sets the order: D puts the runway transition first and the
                    // 'E' one last, A reverses that, and any other level puts the 'E' one before
                    // the procedure. LIME D 0 with RW28 and ARB02 gives ORA01, ORA02, ARB02.
                    IEnumerable<string> fixes = args[1] switch {
                        "D" => Pick('R', 3).Concat(list[n].Fixes).Concat(Pick('E', 4)),
                        "A" => Pick('E', 4).Concat(list[n].Fixes).Concat(Pick('R', 3)),
                        _ => Pick('E', 4).Concat(list[n].Fixes),
                    };
                    // A blank or missing argument, or a name with no matching tag, contributes
                    // nothing; names match trimmed and case-insensitively.
                    string[] Pick(char code, int arg) => args.Length > arg && args[arg].Trim().Length > 0
                        ? trans.Where(t => t.Tag == code && t.Name.Equals(args[arg].Trim(), StringComparison.OrdinalIgnoreCase)).Select(t => t.Fixes).FirstOrDefault() ?? []
                        : [];
                    // Each fix name resolves through DemoFind to its first match; names with no
                    // match are dropped.
                    return Task.FromResult<byte[]?>(NavQuery.Waypoints(fixes.SelectMany(f => DemoFind(f).Take(1)).ToList()));
                }
                // Missing or unparsable arguments, or an unknown airport, end here and answer
                // null.
                break;
            case NavQuery.Transitions: {
                // level + which procedure gives the transitions one selects from.
                if (args.Length < 3 || !int.TryParse(args[2], out var k))
                    break;
                // Too few arguments or a bad index break to null, but an unknown airport answers
                // an empty array.
                if (!demoProcs.TryGetValue(ident, out var all))
                    return Task.FromResult<byte[]?>(Array.Empty<byte>());
                var sel = all.Where(p => p.Level == args[1]).ToList();
                if (k < 0 || k >= sel.Count) return Task.FromResult<byte[]?>(Array.Empty<byte>());
                // A known procedure without entries answers an empty array.
                var found = demoTrans.GetValueOrDefault((ident, sel[k].Name)) ?? [];
                return Task.FromResult<byte[]?>(System.Text.Encoding.ASCII.GetBytes(string.Join(
                    "\n", found.Select(t => $"{t.Tag}|{t.Name}").OrderBy(x => x))));
            }
        }
        return Task.FromResult<byte[]?>(null);
    }
}
