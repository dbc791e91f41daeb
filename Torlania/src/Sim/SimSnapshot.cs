namespace Torlania.Sim;

/// <summary>One frame of simulator state: variable id to value/text, plus world data and the active plan.</summary>
public sealed class SimSnapshot
{
    public Dictionary<int, float> Values { get; } = new();
    public Dictionary<int, string> Texts { get; } = new();
    public string AircraftTitle { get; set; } = "";
    public IReadOnlyList<Airport> Airports { get; set; } = [];
    public IReadOnlyList<Navaid> Navaids { get; set; } = [];
    public IReadOnlyDictionary<string, AirportInfo> AirportInfos { get; set; } = new Dictionary<string, AirportInfo>();
    // helipad sites, grouped by airport ident
    public IReadOnlyDictionary<string, IReadOnlyList<Helipad>> Helipads { get; set; } =
        new Dictionary<string, IReadOnlyList<Helipad>>();
    public IReadOnlyList<Traffic> Traffic { get; set; } = [];
    public IReadOnlyList<PlanPoint> FlightPlan { get; set; } = [];
    public int FlightPlanVersion { get; set; }

    /// <summary>
    /// When variable 203 reads 1, copies 92 and 94 into 41 and 65, and, when variable 189 is at
    /// least 2, 98 and 125 into 181 and 186 (otherwise those two are set to NaN).
    /// </summary>
    public void JetOnPistonPlaces()
    {
        // An absent 203 reads as NaN, and NaN never equals 1, so nothing is copied.
        if (Get(Ids.EngineType) != 1) return;
        // A missing 189 is NaN, which fails the comparison and counts as single spool.
        var twinSpool = Get(Ids.Engines) >= 2;
        Values[Ids.Rpm] = Get(Ids.N1);
        Values[Ids.ChtAll] = Get(Ids.Itt);
        // NaN rather than a leftover value marks the second spool as having no reading.
        Values[Ids.Rpm2] = twinSpool ? Get(Ids.N1_2) : float.NaN;
        Values[Ids.ChtAll2] = twinSpool ? Get(Ids.Itt2) : float.NaN;
    }

    public float Get(int id) => Values.TryGetValue(id, out var v) ? v : float.NaN;

    public SimSnapshot Clone()
    {
        var c = new SimSnapshot { AircraftTitle = AircraftTitle, Airports = Airports, Traffic = Traffic,
            Navaids = Navaids, AirportInfos = AirportInfos, Helipads = Helipads, FlightPlan = FlightPlan,
            FlightPlanVersion = FlightPlanVersion };
        // Values and Texts get fresh dictionaries so the copy can be edited alone; the world lists
        // and plan stay shared by reference.
        foreach (var (k, v) in Values) c.Values[k] = v;
        foreach (var (k, v) in Texts) c.Texts[k] = v;
        return c;
    }
}
