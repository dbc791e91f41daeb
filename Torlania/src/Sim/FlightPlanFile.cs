/*
 * Converts between flight-plan XML text and a list of PlanPoint legs, and separately decides when
 * dimmer changes are worth announcing. Parse finds every ATCWaypoint element by local name, so
 * namespaces don't matter, reads its position through TryPosition and TryDms, and maps the
 * waypoint type onto a Kind index into Types. Write goes the other way: it takes the title and
 * endpoints from the first and last points, adds one ATCWaypoint per point, and formats positions
 * through Lla and Dms. LightDimmerWatch stands apart and keeps the last announced level per
 * variable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Torlania.Sim;

/// <summary>A flight-plan leg. WorldPosition strings are "N43° 15' 33.33","W80° 3' 35.21","+000400.00".</summary>
public sealed record PlanPoint(string Ident, byte Kind, double Lat, double Lon, float AltFt = float.NaN)
{
    /// <summary>The kinds: indexes into FlightPlanFile.Types.</summary>
    public const byte Airport = 0, Vor = 1, Ndb = 2, Waypoint = 3, User = 4;
}

/// <summary>Reads and writes the .pln XML format (ACE XML).</summary>
public static class FlightPlanFile
{
    /// <summary>
    /// Order matters: a PlanPoint Kind is an index into this array, so Airport=0 through User=4
    /// must line up with these names.
    /// </summary>
    static readonly string[] Types = { "Airport", "VOR", "NDB", "Intersection", "User" };

    /// <summary>Every ATCWaypoint, in file order. Waypoints with no position are skipped.</summary>
    public static List<PlanPoint> Parse(string xml)
    {
        var list = new List<PlanPoint>();
        foreach (var e in XDocument.Parse(xml).Descendants().Where(e => e.Name.LocalName == "ATCWaypoint"))
        {
            // A waypoint whose WorldPosition is missing or unreadable is dropped rather than
            // failing the whole parse.
            if (Val("WorldPosition", e) is not { } pos || !TryPosition(pos, out var lat, out var lon, out var alt)) continue;
            // Descendants is used here, not Val, because ICAOIdent sits nested inside an ICAO
            // element.
            var ident = e.Descendants().FirstOrDefault(x => x.Name.LocalName == "ICAOIdent")?.Value
                ?? e.Attribute("id")?.Value ?? "";
            var type = Val("ATCWaypointType", e) ?? "User";
            // An unknown type name gives FindIndex -1, which Max turns into 0 (Airport); the next
            // line then overrides it to User. For example "Intersection" gives 3, and "Fix" gives
            // 4.
            var kind = (byte)Math.Max(0, Array.FindIndex(Types, t => t.Equals(type, StringComparison.OrdinalIgnoreCase)));
            if (Array.FindIndex(Types, t => t.Equals(type, StringComparison.OrdinalIgnoreCase)) < 0) kind = PlanPoint.User;
            list.Add(new PlanPoint(ident.Trim(), kind, lat, lon, alt));
        }
        return list;
    }

    /// <summary>"N43° 15' 33.33","W80° 3' 35.21","+000400.00"</summary>
    public static bool TryPosition(string s, out double lat, out double lon, out float altFt)
    {
        lat = lon = 0; altFt = float.NaN;
        var parts = s.Split(',');
        // Latitude and longitude are required. Altitude is optional and stays NaN when it is
        // absent or unreadable.
        if (parts.Length < 2 || !TryDms(parts[0], out lat) || !TryDms(parts[1], out lon)) return false;
        if (parts.Length > 2 && float.TryParse(parts[2].Trim(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var a)) altFt = a;
        return true;
    }

    /// <summary>
    /// After the hemisphere letter, runs of digits and dots are read as degrees, minutes and
    /// seconds, and any later runs are ignored. For example "W80° 3' 35.21" gives 80 + 3/60 +
    /// 35.21/3600 ≈ 80.05978, which is negated to -80.05978.
    /// </summary>
    static bool TryDms(string s, out double v)
    {
        v = 0; s = s.Trim();
        if (s.Length < 2 || (char.ToUpperInvariant(s[0]) is not ('N' or 'S' or 'E' or 'W'))) return false;
        var vals = new List<double>();
        var num = new System.Text.StringBuilder();
        foreach (var c in s[1..])
            if (char.IsDigit(c) || c == '.') num.Append(c);
            else if (num.Length > 0) { vals.Add(double.Parse(num.ToString(), System.Globalization.CultureInfo.InvariantCulture)); num.Clear(); }
        if (num.Length > 0) vals.Add(double.Parse(num.ToString(), System.Globalization.CultureInfo.InvariantCulture));
        if (vals.Count == 0) return false;
        v = vals[0] + (vals.Count > 1 ? vals[1] / 60 : 0) + (vals.Count > 2 ? vals[2] / 3600 : 0);
        if (char.ToUpperInvariant(s[0]) is 'S' or 'W') v = -v;
        return true;
    }

    /// <summary>
    /// Does the inverse of TryDms. For example -80.05978 gives W, d=80, mm≈3.5868, m=3 and s≈35.21,
    /// so the result is W80° 3' 35.21".
    /// </summary>
    static string Dms(double v, bool lat)
    {
        var hemi = lat ? (v < 0 ? 'S' : 'N') : (v < 0 ? 'W' : 'E');
        v = Math.Abs(v);
        var d = (int)v;
        var mm = (v - d) * 60;
        var m = (int)mm;
        var s = (mm - m) * 60;
        return $"{hemi}{d}° {m}' {s.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}\"";
    }

    /// <summary>Write a .pln (ACE XML) with an XML prolog.</summary>
    public static string Write(IReadOnlyList<PlanPoint> points, double cruiseFt)
    {
        // points must not be empty. A single point yields the title "X to X".
        var first = points[0];
        var last = points[^1];
        var plan = new XElement("FlightPlan.FlightPlan",
            new XElement("Title", first.Ident + " to " + last.Ident),
            new XElement("FPType", "IFR"),
            new XElement("RouteType", "Direct"),
            new XElement("CruisingAlt", Math.Round(cruiseFt).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new XElement("DepartureID", first.Ident),
            new XElement("DepartureLLA", Lla(first)),
            new XElement("DestinationID", last.Ident),
            new XElement("DestinationLLA", Lla(last)),
            new XElement("Descr", "Torlania GTN flight plan"),
            new XElement("DeparturePosition", ""),
            new XElement("DepartureName", first.Ident),
            new XElement("DestinationName", last.Ident),
            new XElement("AppVersion",
                new XElement("AppVersionMajor", "11"),
                new XElement("AppVersionBuild", "282174")),
            points.Select((p, i) => new XElement("ATCWaypoint",
                new XAttribute("id", string.IsNullOrEmpty(p.Ident) ? $"WP{i}" : p.Ident),
                new XElement("ATCWaypointType", Types[Math.Min(p.Kind, PlanPoint.User)]),
                new XElement("WorldPosition", Lla(p)),
                p.Kind == PlanPoint.User ? null : new XElement("ICAO", new XElement("ICAOIdent", p.Ident)))));
        var doc = new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement("SimBase.Document",
            new XAttribute("Type", "AceXML"), new XAttribute("version", "1,0"), new XElement("Descr", "AceXML Document"), plan));
        // The declaration is prepended by hand because XDocument.ToString leaves it out.
        return doc.Declaration + Environment.NewLine + doc.Root;
    }

    /// <summary>
    /// A NaN altitude is written as 0. The format forces a sign and six integer digits, for example
    /// 400 becomes "+000400.00", which TryPosition reads back.
    /// </summary>
    internal static string Lla(PlanPoint p) =>
        $"{Dms(p.Lat, true)},{Dms(p.Lon, false)},{(float.IsNaN(p.AltFt) ? 0 : p.AltFt).ToString("+000000.00;-000000.00", System.Globalization.CultureInfo.InvariantCulture)}";

    /// <summary>
    /// Searches only direct children, matching by local name, and returns the first match or null.
    /// </summary>
    static string? Val(string name, XElement e) => e.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value;
}

/// <summary>Light-dimmer settings heard on the wire, so the GTN can note them:
/// "Light dimmer LIGHT POTENTIOMETER:7 at 31 %".</summary>
public sealed class LightDimmerWatch
{
    /// <summary>
    /// Array positions 0–29 hold potentiometers 1–30, and positions 30–33 hold the four named
    /// settings. Update's index is a position in this array.
    /// </summary>
    public static readonly string[] Vars = Enumerable.Range(1, 30).Select(i => $"LIGHT POTENTIOMETER:{i}")
        .Concat(new[] { "LIGHT PANEL POWER SETTING", "LIGHT GLARESHIELD POWER SETTING",
            "LIGHT CABIN POWER SETTING", "LIGHT PEDESTRAL POWER SETTING" }).ToArray();
    /// <summary>
    /// Holds the last announced percent per variable, with NaN meaning nothing has been heard yet.
    /// </summary>
    readonly double[] said = Vars.Select(_ => double.NaN).ToArray();

    /// <summary>The announcement for a move of at least 3 percentage points (null = nothing).</summary>
    public string? Update(int index, double percent)
    {
        if (index < 0 || index >= Vars.Length || double.IsNaN(percent)) return null;
        var prev = said[index];
        // The first value heard is stored silently as a baseline.
        if (double.IsNaN(prev)) { said[index] = percent; return null; }
        // The move is measured against the last announced value, not the last one heard. With a
        // baseline of 28, the values 29 and 30 stay silent, and 31 gives "at 31 %".
        if (Math.Abs(percent - prev) < 3) return null;
        said[index] = percent;
        return $"Light dimmer {Vars[index]} at {Math.Round(percent)} %";
    }

    /// <summary>
    /// After a reset, the next value for each variable becomes a new silent baseline.
    /// </summary>
    public void Reset() => Array.Fill(said, double.NaN);
}
