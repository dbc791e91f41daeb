using System.Text.Encodings.Web;
using System.Text.Json;

namespace Torlania;

/// <summary>One board's own settings, keyed by its serial.</summary>
public sealed class BoardSettings
{
    public string Serial { get; set; } = "";
    public string Name { get; set; } = "";
    public int Brightness { get; set; } = 255;
    /// <summary>
    /// "auto" has no entry in Profiles.
    /// </summary>
    public string Profile { get; set; } = "auto";
    // The pilot's last MFD page on the board, for giving back when they pick it up.
    public Protocol.Page StartPage { get; set; }
}

public sealed class ProfileRule
{
    public string Contains { get; set; } = "";
    public string Profile { get; set; } = "";
}

public sealed class AppSettings
{
    // Sim: 'msfs' or 'xplane'.
    public string Simulator { get; set; } = "msfs";
    // X-Plane: the sim's Data Output UDP port, and where it is if not this machine.
    public string XPlaneHost { get; set; } = "127.0.0.1";
    public int XPlanePort { get; set; } = 49000;

    public bool UseDemo { get; set; }

    /// <summary>
    /// Hub Pro - the one ID the RevenueCat check (ProLicense) and the web
    /// checkout's attribution are keyed on, generated on first run and stored
    /// alongside everything else here, never entered by the subscriber.
    /// </summary>
    public string ProUserId { get; set; } = "";

    public string InstallId { get; set; } = "";
    public string AccountEmail { get; set; } = "";
    public string AccountUserId { get; set; } = "";
    public string AccountDeviceName { get; set; } = "";

    public bool CrashReports { get; set; } = true;
    /// <summary>Keep a log at all.</summary>
    public bool KeepLog { get; set; } = true;
    public bool CheckUpdates { get; set; } = true;
    /// <summary>'stable' or 'beta' - picks which update file the Hub reads.</summary>
    public string UpdateChannel { get; set; } = "stable";
    /// <summary>An update file to read instead of the channel's, when set.</summary>
    public string UpdateUrl { get; set; } = "";
    public string SkippedHubVersion { get; set; } = "";

    /// <summary>Where the channels' update files live.</summary>
    public const string UpdateBase = "https://hub-updates.example/downloads/hub/";
    public static readonly string[] UpdateChannels = { "stable", "beta" };
    /// <summary>
    /// Any channel other than "beta", including an empty or unknown one, reads the stable file.
    /// </summary>
    public static string ChannelUrl(string channel) => UpdateBase + (channel == "beta" ? "beta" : "stable") + ".json";
    [System.Text.Json.Serialization.JsonIgnore]
    public string UpdateAddress => string.IsNullOrWhiteSpace(UpdateUrl) ? ChannelUrl(UpdateChannel) : UpdateUrl.Trim();

    /// <summary>
    /// The profile for an aircraft that no <see cref="ProfileRules"/> match
    /// and no generic profile (<see cref="GenericProfile"/>) fits - the
    /// default a fresh settings file starts at.
    /// </summary>
    public string FallbackProfile { get; set; } = "c172sp";

    /// <summary>
    /// Use a generic profile from the aircraft's engine type when no rule matches.
    /// </summary>
    public bool GenericForUnknown { get; set; } = true;
    /// <summary>
    /// A generic profile from the sim's engine type: a helicopter, a jet (1),
    /// a turboprop or turboshaft (3, 5), a piston (0) - a twin from two engines
    /// on - or null for anything else.
    /// </summary>
    public static string GenericProfile(float engineType, bool helicopter, float engines)
    {
        // Helicopter is checked before engine type, so a turboshaft helicopter gets gen-heli.
        if (helicopter) return "gen-heli";
        if (float.IsNaN(engineType)) return null;
        // The cast truncates, so 3.0 gives 3. Engine type 0 with 2 engines gives gen-twin, and
        // with NaN engines gives gen-piston. Types 2 (None) and 4 (Electric) give null.
        return (int)engineType switch
        {
            1 => "gen-jet",
            3 or 5 => "gen-turboprop",
            0 => !float.IsNaN(engines) && engines >= 2 ? "gen-twin" : "gen-piston",
            _ => null,
        };
    }

    /// <summary>
    /// Per-title matches, checked first, in order - the first
    /// <see cref="ProfileRule.Contains"/> hit wins. Pilots' edits here
    /// are kept across updates.
    /// </summary>
    public List<ProfileRule> ProfileRules { get; set; } = new()
    {
        new() { Contains = "R22 Beta", Profile = "r22" },
        new() { Contains = "Robinson R22", Profile = "r22" },
        new() { Contains = "R66", Profile = "r66" },
        new() { Contains = "407", Profile = "407" },
        new() { Contains = "H125", Profile = "h125" },
        new() { Contains = "Cabri", Profile = "cabri" },
        new() { Contains = "UH-1", Profile = "uh1h" },
        new() { Contains = "S-76", Profile = "s76c" },
        new() { Contains = "S76", Profile = "s76c" },
        new() { Contains = "CJ4", Profile = "cj4" },
        new() { Contains = "Vision", Profile = "sf50" },
        new() { Contains = "SF50", Profile = "sf50" },
        new() { Contains = "SR22", Profile = "sr22" },
        new() { Contains = "DA62", Profile = "da62" },
        new() { Contains = "DA40", Profile = "da40ng" },
        new() { Contains = "Bonanza", Profile = "g36" },
        new() { Contains = "Archer", Profile = "pa28" },
        new() { Contains = "PA-28", Profile = "pa28" },
        new() { Contains = "PA28", Profile = "pa28" },
        new() { Contains = "152", Profile = "c152" },
        new() { Contains = "Baron", Profile = "be58" },
        new() { Contains = "Seneca", Profile = "pa34" },
        new() { Contains = "182", Profile = "c182t" },
        new() { Contains = "172", Profile = "c172sp" },
        new() { Contains = "210", Profile = "tsio520" },
    };

    public List<BoardSettings> Boards { get; set; } = new();
    /// <summary>
    /// Shared MFD documents, keyed by page; each carries its own revision.
    /// </summary>
    public Dictionary<int, SharedDoc> Shared { get; set; } = new();

    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    static string AppData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

    [System.Text.Json.Serialization.JsonIgnore]
    public static string Folder => Path.Combine(AppData, "BririVik");
    [System.Text.Json.Serialization.JsonIgnore]
    public static string FilePath => Path.Combine(Folder, "settings.json");

    static string EarlierFolder => Path.Combine(AppData, "CrosscheckHub");

    /// <summary>
    /// Copies the settings folder from the earlier name to the new one, once -
    /// only while the new one doesn't exist yet.
    /// </summary>
    public static bool CopyEarlierFolder(string from, string to)
    {
        if (Directory.Exists(to) || !Directory.Exists(from)) return false;
        // Files are copied into a side folder and moved into place in one step, so `to` never
        // exists half-filled. A side folder left by an interrupted run is deleted first.
        var pending = to + ".copying";
        if (Directory.Exists(pending)) Directory.Delete(pending, true);
        foreach (var src in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var dst = Path.Combine(pending, Path.GetRelativePath(from, src));
            Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
            File.Copy(src, dst);
        }
        // Creates the folder even when from had no files, so the move still has something to move.
        Directory.CreateDirectory(pending);
        Directory.Move(pending, to);
        return true;
    }

    /// <summary>
    /// The settings file before the rename, so a subscriber's license and
    /// profiles aren't left behind.
    /// </summary>
    static string OldFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GI275Hub", "settings.json");

    /// <summary>
    /// Reads the Hub's settings, falling back to the settings file from before the rename.
    /// </summary>
    public static AppSettings Load()
    {
        // Runs before the path is picked, so a copied settings.json is found at FilePath.
        try { CopyEarlierFolder(EarlierFolder, Folder); }
        catch { /* the new folder counts as set up once it already exists */ }
        // The new file comes first, and the GI275Hub one is used only when it is missing.
        var path = File.Exists(FilePath) ? FilePath : OldFilePath;
        try
        {
            if (File.Exists(path))
                return (JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), Json) ?? new()).WithNewRules();
        }
        catch
        {
            // If the file doesn't read, start clean, with a copy of it kept as settings.json.bad:
            // the next Save writes over settings.json.
            try { File.Copy(path, FilePath + ".bad", true); } catch { }
        }
        // Nothing is written here. Defaults reach disk at the next Save.
        return new AppSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }

    public BoardSettings For(string serial)
    {
        var b = Boards.FirstOrDefault(x => x.Serial == serial);
        if (b == null)
        {
            // The name counts boards already known, so the third board gets "GI 275 #3".
            b = new BoardSettings { Serial = serial, Name = $"GI 275 #{Boards.Count + 1}" };
            Boards.Add(b);
        }
        return b;
    }

    /// <summary>
    /// Puts any default rule this build ships, and the settings file doesn't
    /// have, at the front. A rule the file already has (by Contains) is left
    /// exactly as the pilot tuned it.
    /// </summary>
    AppSettings WithNewRules()
    {
        var defaults = new AppSettings().ProfileRules;
        // The list from the file replaces the default one wholesale, hence this merge. The match
        // ignores case, and a new default goes in front, so it outranks the pilot's rules.
        var added = defaults.Where(d => ProfileRules.All(r => !r.Contains.Equals(d.Contains, StringComparison.OrdinalIgnoreCase))).ToList();
        ProfileRules.InsertRange(0, added);
        return this;
    }

    /// <summary>
    /// The profile that fits this aircraft. First matching a
    /// <see cref="ProfileRule.Contains"/>; else a generic one from its own
    /// engine type (<see cref="GenericProfile"/>) - unless
    /// <see cref="GenericForUnknown"/> is off. Else
    /// <see cref="FallbackProfile"/>.
    /// </summary>
    public string ProfileFor(string aircraftTitle, float engineType = float.NaN, bool helicopter = false, float engines = float.NaN)
    {
        foreach (var rule in ProfileRules)
            if (rule.Contains.Length > 0 && aircraftTitle.Contains(rule.Contains, StringComparison.OrdinalIgnoreCase))
                return rule.Profile;
        // With GenericForUnknown off, or no generic fit, this falls to FallbackProfile.
        return (GenericForUnknown ? GenericProfile(engineType, helicopter, engines) : null) ?? FallbackProfile;
    }

    // Every profile the Hub knows.
    public static readonly string[] Profiles =
    {
        "c172sp", "c152", "c182t", "tsio520", "pa28", "sr22", "da40ng", "g36", "be58", "pa34",
        "da62", "sf50", "cj4", "r22", "r66", "407", "h125", "cabri", "uh1h", "s76c",
        "gen-piston", "gen-twin", "gen-turboprop", "gen-jet", "gen-heli",
    };
}

/// <summary>A shared document, kept together with its revision.</summary>
public sealed class SharedDoc
{
    /// <summary>
    /// Stored with its data so both are saved and loaded together.
    /// </summary>
    public int Rev { get; set; }
    public System.Text.Json.Nodes.JsonObject Data { get; set; } = new();
}
