namespace Torlania.Protocol;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Torlania.Sim;

/// <summary>
/// Flight-plan reassembly.
/// </summary>
public sealed class FlightPlanReader
{
    /// <summary>
    /// Kept between calls so that the chunks of one plan accumulate.
    /// </summary>
    PlanPoint[] parts = [];

    /// Absorb one chunk of 21-byte waypoint records; returns the plan once complete.
    public List<PlanPoint> Add(byte[] p)
    {
        if (p.Length < 3) return null;
        var total = p[1];
        var first = p[2];
        // A zero total means an empty plan and returns at once without touching the buffer.
        if (total == 0) return [];
        // A chunk starting at 0, or a changed total, restarts the plan. Later chunks fill slots of
        // the current one.
        if (first == 0 || parts.Length != total) parts = new PlanPoint[total];
        // Records past the packet end or past total are ignored.
        for (int o = 3, slot = first; o + 21 <= p.Length && slot < total; o += 21, slot++)
        {
            var end = Array.IndexOf(p, (byte)0, o, 8);
            var ident = Encoding.ASCII.GetString(p, o, end >= 0 ? end - o : 8);
            parts[slot] = new PlanPoint(ident, p[o + 8],
                BitConverter.ToSingle(p, o + 9), BitConverter.ToSingle(p, o + 13), BitConverter.ToSingle(p, o + 17));
        }
        // Null until every slot is filled. The buffer is not cleared, so a later chunk of the same
        // plan returns the whole plan again with its slots replaced.
        if (!parts.All(x => x != null)) return null;
        return parts.ToList();
    }
}

/// Navigation query grammar.
public static class NavQuery
{
    public const int Find = 1;
    public const int Procedures = 2;
    public const int Legs = 3;
    public const int SimPlan = 4;
    public const int Airspaces = 5;
    public const int Taxiways = 6;
    public const int Ils = 7;
    public const int Airway = 8;
    public const int Fixes = 9;
    public const int Transitions = 10;
    public const int PlanLoaded = 11;

    /// Decode query args; null when malformed.
    public static (int Kind, int Id, string[] Args)? Parse(byte[] p)
    {
        if (p.Length < 4) return null;
        var args = Encoding.ASCII.GetString(p, 4, p.Length - 4);
        // The request id is 16-bit little-endian. Arguments are newline-separated, and an empty
        // payload gives one empty argument.
        return (p[1], p[2] | p[3] << 8, args.Split('\n'));
    }

    /// Nav-answer fragments: always at least one packet so an
    /// answer is never lost to framing.
    public static IEnumerable<byte[]> Answer(int id, byte[] data)
    {
        // Data is split into 240-byte fragments: 500 bytes give 240, 240 and 20, and empty data
        // gives one header-only fragment.
        var parts = Math.Max(1, (data.Length + 240 - 1) / 240);
        for (var i = 0; i < parts; i++)
        {
            var n = Math.Min(240, data.Length - i * 240);
            var p = new byte[5 + Math.Max(0, n)];
            p[0] = (byte)PacketType.Answer;
            p[1] = (byte)id;
            p[2] = (byte)(id >> 8);
            p[3] = (byte)i;
            p[4] = (byte)parts;
            if (n > 0) Array.Copy(data, i * 240, p, 5, n);
            yield return p;
        }
    }

    /// Fix search results core: count byte (max 200) + 21-byte records.
    public static byte[] Waypoints(IReadOnlyList<PlanPoint> list)
    {
        // Capped at 200 so the count fits a byte; the result may span several Answer fragments.
        var n = Math.Min(list.Count, 200);
        var o = new byte[1 + n * 21];
        o[0] = (byte)n;
        for (var i = 0; i < n; i++)
        {
            var w = list[i];
            var at = 1 + i * 21;
            Encoding.ASCII.GetBytes(w.Ident.Length > 8 ? w.Ident[..8] : w.Ident).CopyTo(o, at);
            o[at + 8] = w.Kind;
            BitConverter.TryWriteBytes(o.AsSpan(at + 9), (float)w.Lat);
            BitConverter.TryWriteBytes(o.AsSpan(at + 13), (float)w.Lon);
            BitConverter.TryWriteBytes(o.AsSpan(at + 17), w.AltFt);
        }
        return o;
    }

    /// The local fixes near a position, nearest first, capped at 25.
    /// args: lat, lon, radius nm. Empty for malformed args.
    public static byte[] FixesNear(IEnumerable<PlanPoint> fixes, string[] args)
    {
        // Malformed arguments give a single zero count byte.
        if (args.Length < 3 || !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
            || !double.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)
            || !double.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var radius))
            return Waypoints([]);
        // Flat approximation in nautical miles. A degree is 60 nm and longitude shrinks by
        // cos(lat), so at 60° one degree of longitude is 30 nm. The radius is inclusive.
        var cosLat = Math.Cos(lat * Math.PI / 180);
        double dist(PlanPoint w) =>
            Math.Sqrt(Math.Pow((w.Lat - lat) * 60, 2) + Math.Pow((w.Lon - lon) * 60 * cosLat, 2));
        return Waypoints([.. fixes.Select(w => (w, d: dist(w))).Where(x => x.d <= radius)
            .OrderBy(x => x.d).Select(x => x.w).Take(25)]);
    }
}
