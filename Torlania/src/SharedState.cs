using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Torlania.Protocol;

namespace Torlania;

// The crew's last agreed state of each shared document. Each document keeps its
// own revision.
//
// Patches are closed: unknown documents carry no authority, unknown fields are not
// stored, and declared domains are checked. The catalogues below are the whole
// vocabulary a writer may send; a field outside them is unauthored, not client state.
public sealed class SharedState
{
    // Raised once per real change, from whichever thread applied it.
    public event Action? Changed;

    private const int PanelLighting = 1;
    private const int Efis = 2;
    private const int Preferences = 3;
    private const int Switches = 4;
    private const int Identity = 5;
    private const int Navigator = 6;
    private const int CheckList = 7;
    private const int FlightPlan = 8;
    private const int Stickers = 9;

    private readonly object gate = new();
    private readonly Dictionary<int, SharedDoc> docs = new();

    public Dictionary<int, SharedDoc> Saved { get; private set; } = new();

    public SharedState(Dictionary<int, SharedDoc>? saved = null)
    {
        // Keep only known documents, passing each saved one through the same
        // merge every shared patch uses.
        foreach (var (doc, stored) in saved ?? new Dictionary<int, SharedDoc>())
        {
            if (!SharedDocs.Known.Contains(doc)) continue;
            var data = new JsonObject();
            Merge(doc, data, stored.Data);
            // A restored document starts at revision 1 or more, so it reads as agreed, unlike a
            // never-set document at 0. Merging into an empty object drops saved fields that fail
            // today's checks.
            docs[doc] = new SharedDoc { Rev = Math.Max(1, stored.Rev), Data = data };
        }
        Saved = Copy();
    }

    // ---- authoritative reads ---------------------------------------------

    public int Rev(int doc) { lock (gate) return docs.TryGetValue(doc, out var d) ? d.Rev : 0; }

    /// <summary>
    /// A document never set reads as revision 0 with an empty object.
    /// </summary>
    public (int Rev, byte[] Json) Get(int doc)
    {
        lock (gate)
            return docs.TryGetValue(doc, out var d)
                ? (d.Rev, Encoding.UTF8.GetBytes(d.Data.ToJsonString()))
                : (0, "{}"u8.ToArray());
    }

    public double? Number(int doc, string field)
    {
        lock (gate) return docs.TryGetValue(doc, out var d) ? Num(d.Data[field]) : null;
    }

    // Apply another crew member's broadcast. Missing, malformed, oversized, or
    // unvalidated state is ignored. Returns the fields changed, so the UI can
    // redraw only those.
    public List<string> Apply(int doc, byte[] json)
    {
        JsonObject? obj;
        // The byte limit is applied before parsing, so oversized input is never parsed. JSON that
        // is not an object, including a literal null, is ignored.
        try { obj = json.Length <= SharedDocs.MaxBytes(doc) ? JsonNode.Parse(json) as JsonObject : null; }
        catch (System.Text.Json.JsonException) { obj = null; }
        return obj is not null ? Apply(doc, obj) : new();
    }

    // Apply a patch, checked field by field. Returns the fields changed; a patch
    // that would make the document too large is reverted whole.
    private static readonly Regex NavigatorField = new("^(gns|axis|g1k)_[a-z0-9_]{1,40}$");
    private static readonly Regex StickerField = new("^[A-Za-z0-9]{1,32}(:[A-Za-z0-9+]{0,96})?(:[a-z0-9]{1,8})?$");
    private static readonly Regex StickerText = new("^[A-Za-z0-9%/;.\\-_!~*'()]*$");

    public List<string> Apply(int doc, JsonObject patch)
    {
        List<string> changed;
        lock (gate)
        {
            if (!SharedDocs.Known.Contains(doc)) return new();
            var before = docs.TryGetValue(doc, out var old) ? old : new SharedDoc();
            // Merge edits before.Data in place, and for an existing document that object is the
            // stored one, so this clone is the only copy of the prior state.
            var rollback = (JsonObject)before.Data.DeepClone();
            changed = Merge(doc, before.Data, patch);
            // The size check runs on the merged document; on overflow the stored object is put
            // back from the clone, so a too-large patch leaves no partial change and no new
            // revision.
            if (changed.Count > 0 && Encoding.UTF8.GetByteCount(before.Data.ToJsonString()) > SharedDocs.MaxBytes(doc))
            { before.Data = rollback; return new(); }
            // Once any part of the lighting document is set, it always carries a mode.
            if (doc == PanelLighting && changed.Count > 0 && before.Data["mode"] is null) before.Data["mode"] = 0;
            // Only a real change advances the revision and replaces the snapshot.
            if (changed.Count == 0) return changed;
            before.Rev++;
            docs[doc] = before;
            // Saved is a new deep copy each time, so a caller holding an earlier snapshot never
            // sees later in-place merges.
            Saved = Copy();
        }
        // Raised after the lock is released, so handlers do not run while holding gate.
        Changed?.Invoke();
        return changed;
    }

    // The closed JSON vocabulary. Each document has its own grammar and never
    // borrows another document's meaning merely because the two have one value.
    private static List<string> Merge(int doc, JsonObject data, JsonObject patch)
    {
        var changed = new List<string>();
        foreach (var (field, node) in patch)
        {
            // A JSON null deletes the field. Any other value that fails its check is skipped, and
            // the stored value stays.
            var value = node is null ? null : Check(doc, field, node);
            if (node is not null && value is null) continue; // unchecked value: leave it untouched
            // Equal values count as no change, so resending the same patch, or deleting a field
            // that is absent, bumps no revision and raises no event.
            if (!JsonNode.DeepEquals(data[field], value))
            {
                if (value is null) data.Remove(field); else data[field] = value;
                changed.Add(field);
            }
        }
        return changed;
    }

    /// <summary>
    /// Returns the value to store, or null to reject it. vfr must be a whole number 0..7777 whose
    /// digits are all 0..7, so 7700 passes and 7800 fails. Dimmer levels are clamped and rounded to
    /// four places, so 1.5 stores 1 and 0.123456 stores 0.1235. Checklist field names need at least
    /// two slashes.
    /// </summary>
    private static JsonNode? Check(int doc, string field, JsonNode node) => doc switch
    {
        // Panel lighting: a mode and dimmer levels clamped to 0..1.
        PanelLighting => field switch
        {
            "mode" => Num(node) is 0 or 1 or 2 ? JsonValue.Create((int)Num(node)!) : null,
            "flood" or "backlight" or "display" or "glare" or "instruments"
                => Num(node) is { } n ? JsonValue.Create(Math.Round(Math.Clamp(n, 0, 1), 4)) : null,
            _ => null
        },
        Efis => field switch
        {
            "vfr" => Num(node) is { } n && n == Math.Floor(n) && n >= 0 && n <= 7777
                     && !((int)n).ToString().Any(ch => ch > '7') ? JsonValue.Create((int)n) : null,
            "autoGround" => Bool(node),
            _ => null
        },
        Preferences => field switch
        {
            "dist" => OneOf(node, "nm", "km"),
            "alt" => OneOf(node, "ft", "m"),
            "temp" => OneOf(node, "c", "f"),
            "baro" => OneOf(node, "inHg", "hPa"),
            _ => null
        },
        Switches => field switch
        {
            "inhibitTerrain" or "inhibitTraffic" or "inhibitAural" or "inhibitAirspace" or "failAhrs" or "failAdc"
            or "failPfd" or "failMfd" or "alertsMuted" => Bool(node),
            "needles" => Num(node) is 0 or 1 or 2 or 3 ? JsonValue.Create((int)Num(node)!) : null,
            _ => null
        },
        Identity => field == "tail" ? Str(node, 12)
            : field == "useAs" && node is JsonObject o && o.Count <= 64 && o.All(e => e.Key.Length <= 128 && Str(e.Value, 16) != null) ? o.DeepClone() : null,
        CheckList => field.Length <= 96 && field.Count(ch => ch == '/') >= 2 && !field.Any(char.IsControl)
            ? Bool(node) : null,
        FlightPlan => field switch
        {
            "plan" => node is JsonObject p && p["p"] is JsonArray a && a.Count <= 255 && a.All(w => w is JsonObject) ? p.DeepClone() : null,
            "leg" => node is JsonObject l && Num(l["a"]) is { } leg && leg == Math.Floor(leg) && leg >= 0
                     && leg <= 254 && (l["d"] is null || l["d"] is JsonArray { Count: 2 } d0
                     && Num(d0[0]) is { } a0 && Num(d0[1]) is { } b0 && Math.Abs(a0) <= 90 && Math.Abs(b0) <= 180)
                     ? l.DeepClone() : null,
            _ => null
        },
        Stickers => StickerField.IsMatch(field) && Str(node, 4000) is { } w && StickerText.IsMatch(w.GetValue<string>()) ? w : null,
        // Navigator fields hold a short list of short strings, a switch, a finite
        // number or a text.
        Navigator => NavigatorField.IsMatch(field) ? node switch
        {
            JsonArray bits => bits.Count <= 16 && bits.All(x => Str(x, 16) != null) ? bits.DeepClone() : null,
            _ => Bool(node) ?? (Num(node) is { } n ? JsonValue.Create(n) : Str(node, 8192))
        } : null,
        _ => null
    };

    /// <summary>
    /// Only JSON true and false count; the string "true" is rejected.
    /// </summary>
    private static JsonNode? Bool(JsonNode? n) => n is JsonValue v && v.GetValueKind() is
        System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
        ? JsonValue.Create(v.GetValueKind() == System.Text.Json.JsonValueKind.True) : null;

    /// <summary>
    /// Length is counted in UTF-16 characters, not bytes.
    /// </summary>
    private static JsonNode? Str(JsonNode? n, int max) => n is JsonValue v
        && v.GetValueKind() == System.Text.Json.JsonValueKind.String && v.GetValue<string>() is { Length: var l } s
        && l <= max ? JsonValue.Create(s) : null;

    private static JsonNode? OneOf(JsonNode? n, params string[] values)
    {
        var s = Str(n, 16);
        return s is not null && values.Contains(s.GetValue<string>()) ? s : null;
    }

    // The active flight plan: WaypointNames lists the fixes in order and
    // LegIndex is the active leg, clamped to the list.
    public (List<string> WaypointNames, int LegIndex)? Plan()
    {
        lock (gate)
        {
            if (!docs.TryGetValue(FlightPlan, out var d) || d.Data["plan"]?["p"] is not JsonArray points)
                return null;
            // A waypoint with no string "i" is shown as "?".
            var names = points.Select(w => w?["i"] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? v.GetValue<string>() : "?").ToList();
            // Without an agreed leg, the first leg after the origin is active.
            var leg = d.Data["leg"]?["a"] is { } r && Num(r) is { } v2 ? (int)v2 : names.Count > 1 ? 1 : 0;
            // Clamps to the list, so leg 5 on a three-fix plan becomes 2. The Math.Max keeps the
            // bounds ordered when the list is empty, where Math.Clamp would otherwise throw.
            return (names, Math.Clamp(leg, 0, Math.Max(0, names.Count - 1)));
        }
    }

    // The fields one document currently holds.
    public List<string> Fields(int doc)
    {
        lock (gate)
            return docs.TryGetValue(doc, out var d)
                ? d.Data.Select(e => e.Key).ToList()
                : new();
    }

    // One stored text value; null when never set.
    public string? Text(int doc, string field)
    {
        lock (gate)
            return docs.TryGetValue(doc, out var d) && d.Data[field] is JsonValue v
                && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;
    }

    // One stored switch state, null when never agreed.
    public bool? Switch(int doc, string field)
    {
        lock (gate)
            return docs.TryGetValue(doc, out var d) && d.Data[field] is JsonValue v
                && v.GetValueKind() is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
                ? v.GetValueKind() == System.Text.Json.JsonValueKind.True : null;
    }

    /// <summary>
    /// Parses the JSON number text with the invariant culture. Values that overflow, such as 1e400,
    /// come out infinite and are rejected.
    /// </summary>
    private static double? Num(JsonNode? n) => n is JsonValue v
        && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
        && double.TryParse(v.ToJsonString(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var x) && double.IsFinite(x) ? x : null;

    private Dictionary<int, SharedDoc> Copy() =>
        docs.ToDictionary(e => e.Key, e => new SharedDoc { Rev = e.Value.Rev, Data = (JsonObject)e.Value.Data.DeepClone() });

    // ---- shared panel lighting -----------------------------------------------

    // Lighting commands with their panel address, JSON field and default level.
    private static readonly (Command Cmd, int Address, string Field, float Start)[] Light =
    {
        (Command.LightMode,        Ids.LightMode, "mode", 0),
        (Command.LightFlood,       Ids.LightFlood, "flood", 1f),
        (Command.LightBacklight,   Ids.LightBacklight, "backlight", 0.8f),
        (Command.LightDisplay,     Ids.LightDisplay, "display", 1f),
        (Command.LightGlare,       Ids.LightGlare, "glare", 0),
        (Command.LightInstruments, Ids.LightInstruments, "instruments", 0.35f),
    };

    // The fields that carry a level (every step lighting field except the mode).
    public static readonly string[] Dimmers = { "flood", "backlight", "display", "glare", "instruments" };

    // Whether a command is one of the lighting controls.
    public static bool HandlesLighting(Command c) => Light.Any(l => l.Cmd == c);

    public List<string> ApplyLighting(Command c, int value)
    {
        // An unknown command yields the default tuple, whose null field marks it as not a lighting
        // control.
        var (_, _, field, _) = Light.FirstOrDefault(x => x.Cmd == c);
        if (field is null) return new();
        // The local control applies the same patch every crewmate receives.
        JsonObject patch = new() { [field] = c == Command.LightMode ? value : Math.Clamp(value, 0, 100) / 100.0 };
        // The mode value goes through as sent, and Check rejects anything but 0, 1 or 2. Dimmer
        // percents are clamped and then scaled, so 35 becomes 0.35 and 150 becomes 1.
        return Apply(PanelLighting, patch);
    }

    // The crew's current level for one dimmer field, in the 0..1 domain the
    // strip reports; defaults are only the moment before anyone has set a value.
    public double Lighting(string field) =>
        Number(PanelLighting, field) ?? Light.FirstOrDefault(l => l.Field == field).Start;

    // Every lighting slider's current level by its panel address; none before
    // anyone has agreed a panel.
    public List<(int Address, float Value)> LightingValues()
    {
        // Revision 0 means no one has set the lighting document yet.
        if (Rev(PanelLighting) == 0) return new();
        // Fields not yet set fall back to their Start defaults.
        return Light.Select(l => (l.Address, (float)(Number(PanelLighting, l.Field) ?? l.Start))).ToList();
    }

    // What a document has agreed, for the status strip's record of a change.
    public string Describe(int doc, IEnumerable<string> fields)
    {
        switch (doc)
        {
            case FlightPlan:
                if (Plan() is { } p)
                {
                    var part = new List<string>();
                    if (fields.Contains("plan"))
                        part.Add(p.WaypointNames.Count == 0 ? "flight plan cleared"
                            : $"flight plan {p.WaypointNames[0]} to {p.WaypointNames[^1]}, {p.WaypointNames.Count} waypoints");
                    // LegIndex is already clamped, so this index stays in range.
                    if (fields.Contains("leg") && p.WaypointNames.Count > 0)
                        part.Add($"active leg to {p.WaypointNames[p.LegIndex]}");
                    return string.Join(", ", part);
                }
                // No plan document, or one without a point list, reads as cleared.
                return "flight plan cleared";
            case Stickers:
                {
                    var names = fields.ToList();
                    return names.Count == 1 ? "stickers on " + names[0] : $"stickers on {names.Count} instruments";
                }
            case CheckList:
                {
                    var items = fields.ToList();
                    // A removed tick reads null from Switch and is reported as unchecked.
                    return items.Count == 1 ? $"checklist {items[0]} {Switch(doc, items[0]) switch { true => "checked", false => "unticked", null => "unchecked" }}" : $"checklist, {items.Count} items";
                }
            case PanelLighting:
                // Any mode other than 1 or 2, including an unset one, reads as day. An unset
                // dimmer shows 0 %, not its default.
                return "panel lighting " + string.Join(", ", fields.Select(f => f == "mode"
                    ? Number(doc, f) switch { 1 => "night", 2 => "auto", _ => "day" }
                    : $"{f} {Math.Round((Number(doc, f) ?? 0) * 100)} %"));
            default:
                string V(string f)
                {
                    lock (gate)
                    {
                        // An absent document or field reads as "none".
                        string r = docs.TryGetValue(doc, out var d) ? d.Data[f]?.ToJsonString() ?? "none" : "none";
                        // Values longer than 24 characters are cut to 21 plus "...", so a
                        // 30-character value shows as 24. Quotes are trimmed only from values
                        // short enough to be kept whole.
                        return r.Length > 24 ? r[..21] + "..." : r.Trim('"');
                    }
                }

                string F(string f) => f + " " + V(f);

                return SharedDocs.Name(doc) + " " + string.Join(", ", fields.Select(F));
        }
    }
}
