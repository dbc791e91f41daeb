/*
 * Serialises an airport's taxiway graph, limited to path types 1 to 5, into a little-endian binary
 * snapshot budgeted against maxBytes. Encode sizes every section except parkings and gives
 * parkings the leftover room. If even that overflows, it keeps only the lowest-key points that fit
 * together with the paths they complete. Written points and parkings get dense indices in key
 * order, and a path is emitted only when both of its ends have one.
 */
using System.Text;
namespace Torlania;

// One airport's taxiway graph.
public sealed class Taxiways {
    public readonly System.Collections.Generic.SortedDictionary<int, TaxiPoint> Points = new();
    public readonly System.Collections.Generic.SortedDictionary<int, TaxiParking> Parkings = new();
    public readonly System.Collections.Generic.SortedDictionary<int, TaxiPath> Paths = new();
    public readonly System.Collections.Generic.SortedDictionary<int, string> Names = new();
    public double Lat, Lon;                                    // airport reference used by client

    // Compact snapshot. Bounded size: truncate only whole records (never mid-record),
    // dropping parkings first, and only emit edges whose endpoints survived the cut.
    public byte[] Encode(int maxBytes = 60000) {
        // Rounds and then clamps to the short range, so 40000.4 is written as 32767.
        short S(float v) => (short)System.Math.Clamp(System.Math.Round(v), short.MinValue, short.MaxValue);

        var points = Points.Values.ToList();                                                      // 1:1 flat index
        var paths = Paths.Values.Where(p => p.Type is >= 1 and <= 5).ToList();     // geometry only
        var parkings = Parkings.Values.ToList();
        // Dense list indexed by name key, with gaps filled by empty strings, capped at 255 entries
        // so the count fits in one byte.
        var names = Enumerable.Range(0, Names.Count == 0 ? 0 : Names.Keys.Max() + 1).Select(i => Names.TryGetValue(i, out var n) ? n : "").Take(255).ToList();

        int reserved = 18 + points.Count * 5 + 2 + 1 + names.Sum(n => 1 + System.Math.Min(n.Length, 8)) + 2 + paths.Count * 9;
        int parkBudget = System.Math.Max(0, (maxBytes - reserved - 2) / 11);
        if (parkings.Count > parkBudget) parkings = parkings.Take(parkBudget).ToList();          // count prefix kept in step
        // Points are cut next, the lowest keys kept, while they and the paths drawn between them fit.
        if (reserved + 2 > maxBytes) {
            var at = Points.Keys.Select((id, k) => (id, k)).ToDictionary(x => x.id, x => x.k);
            // Each path is filed under the higher flat index of its two ends, so it becomes
            // drawable once that point is kept. Type 3 paths are skipped because no parkings
            // survive in this branch.
            var closedBy = paths.Where(p => p.Type != 3 && at.ContainsKey(p.Start) && at.ContainsKey(p.End))
                .ToLookup(p => System.Math.Max(at[p.Start], at[p.End]));
            int room = maxBytes - 2 - (reserved - points.Count * 5 - paths.Count * 9), keep = 0;
            while (keep < points.Count && (room -= 5 + closedBy[keep].Count() * 9) >= 0) keep++;
            points = points.Take(keep).ToList();
        }

        using var ms = new System.IO.MemoryStream();
        using var bw = new System.IO.BinaryWriter(ms);
        bw.Write(Lat); bw.Write(Lon);
        bw.Write((ushort)points.Count);
        var pointIndex = new System.Collections.Generic.Dictionary<int, int>();
        // Points is walked in the same key order as the truncated list, so stopping at its count
        // writes exactly the kept points.
        int i = 0; foreach (var (id, p) in Points) { if (i >= points.Count) break; pointIndex[id] = i++; bw.Write(S(p.X)); bw.Write(S(p.Z)); bw.Write((byte)p.Type); }
        var parkIndex = new System.Collections.Generic.Dictionary<int, int>();
        bw.Write((ushort)parkings.Count);
        i = 0; foreach (var (id, park) in Parkings) {              // parkings use their own flat index space
            if (i >= parkings.Count) break;
            parkIndex[id] = i++;
            bw.Write(S(park.X)); bw.Write(S(park.Z)); bw.Write((byte)park.Type); bw.Write((byte)park.Name);
            // Heading is wrapped into the 0 to 360 range, so -90 is stored as 270.
            bw.Write((ushort)System.Math.Clamp(park.Number, 0, 65535)); bw.Write((ushort)System.Math.Round((park.Heading % 360 + 360) % 360)); bw.Write((byte)System.Math.Clamp(System.Math.Round(park.Radius), 0, 255));
        }
        bw.Write((byte)names.Count);
        foreach (var n in names) { var b = Encoding.ASCII.GetBytes(n.Length > 8 ? n[..8] : n); bw.Write((byte)b.Length); bw.Write(b); }   // byte length + ASCII
        // A path is written only if both its ends survived truncation: type 3 paths end at a
        // parking, all other types at a point.
        var drawn = paths.Where(p => pointIndex.ContainsKey(p.Start) && (p.Type == 3 ? parkIndex.ContainsKey(p.End) : pointIndex.ContainsKey(p.End))).ToList();
        bw.Write((ushort)drawn.Count);
        foreach (var s in drawn) {
            bw.Write((byte)s.Type);
            bw.Write((byte)System.Math.Clamp(System.Math.Round(s.Width), 0, 255));
            bw.Write((byte)System.Math.Clamp(s.RunwayNumber, 0, 255));
            bw.Write((byte)System.Math.Clamp(s.RunwayDesignator, 0, 255));
            bw.Write((ushort)pointIndex[s.Start]);                  // Start is always a flat point
            bw.Write((ushort)(s.Type == 3 ? parkIndex[s.End] : pointIndex[s.End]));   // End: type-dependent
            bw.Write((byte)System.Math.Clamp(s.NameIndex, 0, 255));
        }
        bw.Flush();
        return ms.ToArray();
    }
}
