using System.Text.Json;

namespace Torlania;

/// One airspace volume as the web app draws it on the map: its type, name and vertical
/// limits (for the ceiling/floor label) and its horizontal outline.
public sealed record Airspace(int Id, string Name, int Type, float MinFt, float MaxFt,
    int MinType, int MaxType,
    /// Horizontal outline, (latitude, longitude) per corner.
    (double Lat, double Lon)[] Points);

/// The Hub's working copy of openAIP's airspaces — dynamic data, so it's cached and
/// refreshed rather than bundled.
///
/// It serves the Hub's own map: the full set is set once, then snapshots are cut around the
/// user's position for the web app to pull. Pure logic; the desktop wires the download.
public sealed class Airspaces
{
    private readonly object gate = new();
    private List<Airspace> all = new();

    public int Count { get { lock (gate) return all.Count; } }

    public void Set(IEnumerable<Airspace> list)
    {
        // Fewer than three points can't enclose an area, and Around's Min over the points would
        // throw on an empty outline. A fresh list is swapped in whole and never changed
        // afterwards.
        lock (gate) all = list.Where(a => a.Points.Length >= 3).ToList();
    }

    /// openAIP's /api/airspaces page → one Airspace per entry of its "airspaces" array.
    /// Points that aren't a [lat, lon] pair within range are skipped.
    public static List<Airspace> Parse(string json)
    {
        var list = new List<Airspace>();
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("airspaces", out var page)
            || page.ValueKind != JsonValueKind.Array) return list;

        foreach (var a in page.EnumerateArray())
        {
            // A missing or non-numeric field reads as 0, and fractions truncate toward zero.
            int Int(string k) => a.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? (int)v.GetDouble() : 0;
            // A missing limit is NaN rather than 0, so "no value" stays distinct from ground
            // level.
            float Ft(string k) => a.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? (float)v.GetDouble() : float.NaN;
            var name = a.TryGetProperty("name", out var nm) && nm.ValueKind == JsonValueKind.String ? nm.GetString() ?? "" : "";

            var pts = new List<(double, double)>();
            if (a.TryGetProperty("points", out var points) && points.ValueKind == JsonValueKind.Array)
                foreach (var p in points.EnumerateArray())
                {
                    // Any elements after the first two are ignored.
                    if (p.ValueKind != JsonValueKind.Array || p.GetArrayLength() < 2) continue;
                    var lat = p[0].GetDouble();
                    var lon = p[1].GetDouble();
                    // out-of-range coordinates are skipped
                    if (Math.Abs(lat) > 90 || Math.Abs(lon) > 180) continue;
                    pts.Add((lat, lon));
                }

            list.Add(new Airspace(Int("id"), name, Int("type"),
                Ft("min"), Ft("max"), Int("minType"), Int("maxType"), pts.ToArray()));
        }
        return list;
    }

    /// Airspaces within `radiusNm` of the point, packed for the web app. Returns at most
    /// `maxBytes`, nearest first.
    ///
    /// Fences are matched by their nearest *vertex* in nm (a TMA boundary is hundreds of
    /// points, so this is a close proxy for its distance). A fence crossed but without a
    /// vertex inside the radius — a long edge passing through — is kept too: the map should
    /// show what the pilot is in, not just what's nearest a point.
    public byte[] Around(double lat, double lon, double radiusNm, int maxBytes = 60000)
    {
        List<Airspace> all;
        // Only the reference is taken under the lock. Set replaces the list rather than editing
        // it, so this copy stays stable.
        lock (gate) all = this.all;

        // Flat approximation: 1° of latitude is 60 nm, and longitude shrinks by cos(lat). At 60°
        // N, 1° of longitude is 30 nm.
        double cosLat = Math.Cos(lat * Math.PI / 180);
        var keep = all.Select(a => (a, d: a.Points.Min(p =>
            { var dLat = (p.Lat - lat) * 60; var dLon = (p.Lon - lon) * 60 * cosLat; return Math.Sqrt(dLat * dLat + dLon * dLon); })))
            .Where(x => x.d <= radiusNm || Inside(x.a.Points, lat, lon))
            .OrderBy(x => x.d)
            .Select(x => x.a);

        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The count is only known after the loop, so two zero bytes hold its place.
        w.Write((ushort)0);   // count, patched below
        int count = 0;

        foreach (var a in keep)
        {
            var pts = a.Points;
            if (a.Points.Length > 200)   // decimate very long snaking boundaries — the map draws them, it doesn't fly them
            {
                // This is ceiling(n/200). For example, 450 points gives step 3, which keeps
                // indices 0, 3 … 447, so 150 points.
                int step = (a.Points.Length + 199) / 200;
                pts = pts.Where((_, i) => i % step == 0).ToArray();
            }
            // ASCII keeps one byte per char, so 40 chars fit the one-byte length. Non-ASCII chars
            // become '?'.
            var name = System.Text.Encoding.ASCII.GetBytes(a.Name.Length > 40 ? a.Name[..40] : a.Name);
            // 12 = three type bytes + two 4-byte floats + the name-length byte. The 2 is the point
            // count, and each point is two floats.
            var size = 12 + name.Length + 2 + pts.Length * 8;
            if (ms.Length + size > maxBytes) break;   // nearest first, so this only drops the far ones

            w.Write((byte)a.Type);
            w.Write((byte)a.MinType);
            w.Write((byte)a.MaxType);
            w.Write(a.MinFt);
            w.Write(a.MaxFt);
            w.Write((byte)name.Length);
            w.Write(name);
            w.Write((ushort)pts.Length);
            foreach (var (fLat, fLon) in pts) { w.Write((float)fLat); w.Write((float)fLon); }
            count++;
        }
        w.Flush();
        var data = ms.ToArray();
        // This writes the count little-endian, matching BinaryWriter.
        data[0] = (byte)count; data[1] = (byte)(count >> 8);
        return data;
    }

    /// <summary>
    /// Even-odd ray cast, with latitude as y and longitude as x. The last-to-first edge closes the
    /// ring. The division never hits zero, because it is reached only when the edge straddles lat.
    /// </summary>
    private static bool Inside((double Lat, double Lon)[] p, double lat, double lon)
    {
        bool inside = false;
        for (int i = 0, j = p.Length - 1; i < p.Length; j = i++)
            if ((p[i].Lat > lat) != (p[j].Lat > lat)
                && lon < (p[j].Lon - p[i].Lon) * (lat - p[i].Lat) / (p[j].Lat - p[i].Lat) + p[i].Lon)
                inside = !inside;
        return inside;
    }
}
