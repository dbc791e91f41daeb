using System.Globalization;
using System.IO;

namespace Torlania.Sim;

/// <summary>
/// Helipad positions from X-Plane scenery, read from the apt.dat files of the X-Plane installs on this
/// computer. The files are parsed once, in the background, on the first request.
/// </summary>
public sealed class XPlaneHelipads
{
    private IReadOnlyList<PadField>? fields;              // every X-Plane helipad, whatever its ICAO
    private Task? loading;
    private IReadOnlyDictionary<string, IReadOnlyList<Helipad>> around = new Dictionary<string, IReadOnlyList<Helipad>>();
    private double aroundLat = double.NaN, aroundLon = double.NaN;
    private readonly Func<IEnumerable<string>> files;     // apt.dat files to read
    private readonly Action<string>? log;
    private readonly object gate = new();

    public XPlaneHelipads(Action<string>? log = null, Func<IEnumerable<string>>? files = null)
    {
        this.log = log;
        this.files = files ?? (() => InstallFolders().SelectMany(AptDatFiles));
    }

    /// <summary>Helipads within <paramref name="nm"/> nautical miles, from airports and heliports alike.
    /// The first call starts the load and returns nothing until it has finished; the answer is kept
    /// until the position moves a nautical mile or more.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<Helipad>> Around(double lat, double lon, double nm = 10)
    {
        // A NaN position or exactly 0,0 is taken as no position, and the last answer is returned
        // unchanged.
        if (double.IsNaN(lat) || double.IsNaN(lon) || lat == 0 && lon == 0) return around;
        IReadOnlyList<PadField>? list;
        lock (gate)
        {
            // The load starts once, on the first call with a position, and runs off the caller's
            // thread.
            loading ??= Task.Run(Load);
            list = fields;
            if (list is null) return around;
            // Within 1 nm of the last searched position, the cached answer is reused even if nm
            // differs.
            if (!double.IsNaN(aroundLat) && DistNm(lat, lon, aroundLat, aroundLon) < 1) return around;
        }
        var found = new Dictionary<string, IReadOnlyList<Helipad>>();
        // One degree of latitude is 60 nm, so the latitude test drops far fields before the
        // costlier distance.
        foreach (var f in list)
            if (Math.Abs(f.Lat - lat) * 60 < nm && DistNm(lat, lon, f.Lat, f.Lon) < nm)
                found[f.Ident] = f.Pads;
        lock (gate)
        {
            // Replaced, never mutated, so a dictionary already handed out does not change.
            around = found;
            aroundLat = lat;
            aroundLon = lon;
        }
        return found;
    }

    /// <summary>Every apt.dat on this computer, read in full, once.</summary>
    private void Load()
    {
        var all = new List<PadField>();
        // Shared across every file read, so the order of files() decides which file's pads an
        // ident gets.
        var seen = new HashSet<string>();                 // the first file to name a heliport keeps it
        var read = 0;
        try
        {
            foreach (var path in files())
            {
                try
                {
                    using var r = new StreamReader(path);
                    all.AddRange(Parse(r, seen));
                    read++;
                }
                catch (Exception e)
                {
                    // The path ends in "Earth nav data/apt.dat", so two levels up names the
                    // scenery pack.
                    log?.Invoke("X-Plane helipads: " + Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(path))) + ": " + e.Message);
                }
            }
        }
        catch (Exception e)
        {
            log?.Invoke("X-Plane helipads: " + e.Message);
        }
        log?.Invoke(read == 0 ? "X-Plane helipads: no X-Plane scenery on this computer"
            : $"X-Plane helipads: {all.Count} airports and heliports with pads, from {read} scenery files");
        // Set even when nothing could be read, so Around never starts a second load.
        lock (gate) fields = all;
    }

    /// <summary>The airports, seaports and heliports an apt.dat names, with their helipads (102 rows).
    /// An ident already named by an earlier file keeps that file's pads and is skipped here.</summary>
    public static List<PadField> Parse(TextReader r, HashSet<string> seen)
    {
        var found = new List<PadField>();
        string? ident = null;
        double elev = 0;
        bool skip = false;
        List<Helipad>? pads = null;
        for (string? l; (l = r.ReadLine()) != null; )
        {
            // Every row code handled here starts with '1' or '9', so other rows skip the split.
            if (l.Length < 3 || (l[0] != '1' && l[0] != '9')) continue;
            var p = l.Split((char[]?)default, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) continue;
            switch (p[0])
            {
                case "1":                                 // an airport
                case "16": case "17":                     // a seaport, a heliport
                    if (p.Length < 5) continue;
                    // Emits the previous field's pads before this row starts a new field.
                    Flush();
                    (ident, elev, skip) = (p[4], Num(p[1]), !seen.Add(p[4]));
                    break;
                case "99":
                    Flush();
                    break;
                // Lengths and widths are divided by FtM, turning metres into feet: 20 m gives
                // about 65.6 ft. A missing eleventh field leaves the last value null.
                case "102":                               // a helipad
                    // Pad rows before any field row, of a skipped ident, or with fewer than 8
                    // fields are dropped.
                    if (ident == null || skip || p.Length < 8) break;
                    (pads ??= []).Add(new(
                        Num(p[2]), Num(p[3]),
                        elev,
                        Num(p[4]),
                        Num(p[5]) / FtM,
                        Num(p[6]) / FtM,
                        Surface((int)Num(p[7])),
                        p.Length > 8 && p[8] == "0" ? 0 : 1,
                        p.Length > 11 ? p[11] != "0" : null));
                    break;
            }
        }
        // A file need not end with a 99 row.
        Flush();
        return found;

        void Flush()
        {
            // A field without pads is not kept, though its ident is still claimed in seen.
            if (ident != null && !skip && pads is { Count: > 0 })
                found.Add(new(ident, pads[0].Lat, pads[0].Lon, pads));
            (ident, pads) = (null, null);
        }
    }

    const double FtM = 0.3048;

    /// <summary>Maps an X-Plane surface code; -1 for codes that are not mapped.</summary>
    public static int Surface(int xp) => xp switch
    {
        1 => 4,
        2 => 0,
        3 => 1,
        4 or 12 => 12,
        5 => 14,
        13 => 2,
        14 => 8,
        >= 50 and <= 57 => 0,
        >= 20 and <= 38 => 4,
        _ => -1,
    };

    /// <summary>The X-Plane install folders, as listed in the "x-plane_install_12.txt" and
    /// "x-plane_install_11.txt" files X-Plane writes to the local application data folder.</summary>
    public static IEnumerable<string> InstallFolders()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Version 12 is listed first, so its installs are read first.
        foreach (var v in new[] { "12", "11" })
        {
            var file = Path.Combine(local, $"x-plane_install_{v}.txt");
            if (File.Exists(file))
                foreach (var line in File.ReadAllLines(file))
                {
                    // Trailing slashes are trimmed so the same folder written two ways is read
                    // once.
                    var dir = line.Trim().TrimEnd('/', '\\');
                    if (dir.Length > 0 && Directory.Exists(dir) && seen.Add(dir)) yield return dir;
                }
        }
    }

    /// <summary>The apt.dat files of an install: those of the scenery packs listed in scenery_packs.ini
    /// first, then the global and default airports, each file once.</summary>
    public static IEnumerable<string> AptDatFiles(string root)
    {
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var packs = Path.Combine(root, "Custom Scenery", "scenery_packs.ini");
        var listed = new List<string>();
        if (File.Exists(packs))
            foreach (var line in File.ReadAllLines(packs))
                if (line.StartsWith("SCENERY_PACK ", StringComparison.Ordinal))
                {
                    var p = line["SCENERY_PACK ".Length..].Trim();
                    if (!p.StartsWith('*'))
                        listed.Add(Path.IsPathRooted(p) ? p : Path.Combine(root, p));
                }
        // Listed packs come before the global airports so their idents win.
        foreach (var dir in listed.Concat([Path.Combine(root, "Global Scenery", "Global Airports"),
                                           Path.Combine(root, "Custom Scenery", "Global Airports"),
                                           Path.Combine(root, "Resources", "default scenery", "default apt dat")]))
        {
            var f = Path.Combine(dir, "Earth nav data", "apt.dat");
            // Full paths catch one file reached through two spellings.
            if (File.Exists(f) && done.Add(Path.GetFullPath(f))) yield return f;
        }
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal point whatever the locale; unparsable text gives
    /// NaN.
    /// </summary>
    static double Num(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN;

    /// <summary>
    /// Flat approximation using the mean latitude: at 60° one degree of longitude is about 30 nm.
    /// </summary>
    static double DistNm(double lat1, double lon1, double lat2, double lon2)
    {
        var dy = (lat2 - lat1) * 60;
        var dx = (lon2 - lon1) * 60 * Math.Cos((lat1 + lat2) / 2 * Math.PI / 180);
        return Math.Sqrt(dy * dy + dx * dx);
    }

    /// <summary>An airport or heliport with helipads; its position is that of its first pad.</summary>
    public sealed record PadField(string Ident, double Lat, double Lon, IReadOnlyList<Helipad> Pads);
}
