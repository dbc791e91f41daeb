/*
 * These are view models for the hub's sections. CockpitSection reads each value from the hub's
 * shared state on demand. Each setter or command sends the hub a partial JSON object for one
 * shared document. It contains only the fields being changed. Refresh raises change notices for
 * the bound properties, so a view re-reads them after the shared state moves. The other three
 * sections only supply a title, a glyph, the HUB group and the main view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Input;
using Torlania;
using Torlania.Protocol;

namespace BririVik;

/// <summary>The cockpit: every setting the Torlania apps share, in one place. Phones and tablets
/// follow what's set here.</summary>
public sealed class CockpitSection : Section
{
    public MainVM Main { get; }
    public override string Title => "Cockpit";
    public override string Glyph => "\uE82F";
    public override string Group => "HUB";

    /// <summary>
    /// The hub is both where the shared state is read from and where this class sends every write.
    /// </summary>
    private readonly HubService hub;
    private SharedState Shared => hub.Shared;

    /// <summary>The dropdown options.</summary>
    public string[] LightModes { get; } = { "Day", "Night", "Auto" };
    public string[] NeedleLevels { get; } = { "Off", "Light", "Normal", "Strong" };
    public string[] DistUnits { get; } = { "nm", "km" };
    public string[] AltUnits { get; } = { "ft", "m" };
    public string[] TempUnits { get; } = { "c", "f" };
    public string[] BaroUnits { get; } = { "inHg", "hPa" };

    public CockpitSection(MainVM main, HubService hub)
    {
        Main = main;
        this.hub = hub;

        // Wipe every checklist item everywhere
        ResetChecklistsCommand = new Relay(() =>
        {
            // Every known checklist key is set to null in one object, so a single share clears
            // them all. If there are no keys, an empty object is shared.
            var clear = new JsonObject();
            foreach (var key in Shared.Fields(SharedDocs.Checklist))
                clear[key] = null;   // null clears the item
            hub.Share(SharedDocs.Checklist, clear);
        });

        // Replace the flight plan with a blank one
        ClearPlanCommand = new Relay(() => hub.Share(SharedDocs.FlightPlan, new JsonObject
        {
            ["plan"] = new JsonObject { ["p"] = new JsonArray(), ["s"] = string.Empty },
            ["leg"] = new JsonObject { ["a"] = 0 },
        }));
    }

    // Lighting (0..1 when shared; percent here)

    /// <summary>Day, Night or Auto for every Torlania screen.</summary>
    public string LightMode
    {
        // The shared mode number is truncated and clamped to 0..2, so any value maps to a dropdown
        // entry: 5 shows Auto and -1 shows Day.
        get => LightModes[Math.Clamp((int)Shared.Lighting("mode"), 0, 2)];
        set
        {
            // Text that is not one of LightModes is ignored and nothing is shared.
            int i = Array.IndexOf(LightModes, value);
            if (i >= 0)
                hub.Share(SharedDocs.Lighting, new JsonObject { ["mode"] = i });
        }
    }

    /// <summary>
    /// Lighting is stored as 0..1 and shown as whole percent, so 0.42 reads as 42.
    /// </summary>
    private double Get(string field) => Math.Round(Shared.Lighting(field) * 100);
    /// <summary>
    /// The percent is clamped to 0..100, rounded and scaled back. 73.6 is shared as 0.74 and 150 as
    /// 1.0.
    /// </summary>
    private void Set(string field, double pct) => hub.Share(SharedDocs.Lighting,
        new JsonObject { [field] = Math.Round(Math.Clamp(pct, 0, 100)) / 100.0 });

    public double Flood { get => Get("flood"); set => Set("flood", value); }
    public double Backlight { get => Get("backlight"); set => Set("backlight", value); }
    public double Display { get => Get("display"); set => Set("display", value); }
    public double Glare { get => Get("glare"); set => Set("glare", value); }
    public double Instruments { get => Get("instruments"); set => Set("instruments", value); }

    /// <summary>How visibly the old-style instrument needles swing on every display.</summary>
    public string Needles
    {
        // An unset needles value reads as Off. Stored values outside 0..3 are clamped to the
        // nearest level.
        get => NeedleLevels[Math.Clamp((int)(Shared.Number(SharedDocs.Instruments, "needles") ?? 0), 0, 3)];
        set
        {
            int i = Array.IndexOf(NeedleLevels, value);
            if (i >= 0)
                hub.Share(SharedDocs.Instruments, new JsonObject { ["needles"] = i });
        }
    }

    // The VFR squawk code and automatic ground mode

    /// <summary>Four digits, 1200 when unset.</summary>
    public string VfrCode
    {
        // An unset code reads as 1200. The format pads to four digits, so 7 shows as "0007".
        get => ((int)(Shared.Number(SharedDocs.Transponder, "vfr") ?? 1200)).ToString("0000");
        set
        {
            // Text that is not a code from 0 to 9999 leaves the shared code unchanged.
            if (int.TryParse(value.Trim(), out int code) && code is >= 0 and <= 9999)
                hub.Share(SharedDocs.Transponder, new JsonObject { ["vfr"] = code });
            // The notice is raised even when the text was rejected, so the edit box snaps back to
            // the shared code.
            Raise(nameof(VfrCode));
        }
    }
    public bool AutoGround
    {
        // Automatic ground mode counts as on until someone shares a value for it.
        get => Shared.Switch(SharedDocs.Transponder, "autoGround") ?? true;
        set => hub.Share(SharedDocs.Transponder, new JsonObject { ["autoGround"] = value });
    }

    // Units shared between boards

    private string Unit(string field, string fallback) => Shared.Text(SharedDocs.Units, field) ?? fallback;
    /// <summary>
    /// Unit text is shared exactly as given. It is not checked against the option arrays, and any
    /// missing field falls back to the default passed to Unit.
    /// </summary>
    private void SetUnit(string field, string value) => hub.Share(SharedDocs.Units,
        new JsonObject { [field] = value });

    public string Dist { get => Unit("dist", "nm"); set => SetUnit("dist", value); }
    public string Alt { get => Unit("alt", "ft"); set => SetUnit("alt", value); }
    public string Temp { get => Unit("temp", "c"); set => SetUnit("temp", value); }
    public string Baro { get => Unit("baro", "inHg"); set => SetUnit("baro", value); }

    // The flight plan

    /// <summary>The waypoint trail.</summary>
    public string PlanRoute
    {
        get
        {
            var plan = Shared.Plan();
            // With no plan, or a plan with no waypoints, the placeholder text is shown instead of
            // the joined names.
            return plan is { WaypointNames.Count: > 0 } ? string.Join("  ›  ", plan.Value.WaypointNames) : "No flight plan shared yet";
        }
    }

    /// <summary>The waypoint count and the leg in progress.</summary>
    public string PlanLeg
    {
        get
        {
            var plan = Shared.Plan();
            // A leg line appears only for two or more waypoints. The target is the name at the
            // plan's LegIndex.
            return plan is { WaypointNames.Count: > 1 }
                ? $"{plan.Value.WaypointNames.Count} waypoints  ·  active leg to {plan.Value.WaypointNames[plan.Value.LegIndex]}" : "";
        }
    }
    public bool HasPlan => Shared.Plan() is { WaypointNames: { Count: > 0 } };
    public ICommand ClearPlanCommand { get; }

    // Checklist progress per list
    public string ChecklistText
    {
        get
        {
            // Only items whose shared switch is exactly true count as done. False or non-switch
            // values are skipped.
            var done = Shared.Fields(SharedDocs.Checklist).Where(k => Shared.Switch(SharedDocs.Checklist, k) == true).ToList();
            if (done.Count == 0) return "Nothing checked";
            // One line per list
            return string.Join("\n", done.GroupBy(k => k.Split('/')[0]).OrderBy(g => g.Key)
                .Select(g => $"{(g.Key == "gns-user" ? "GNS lists" : g.Key)}  ·  {g.Count()} checked"));
        }
    }
    /// <summary>
    /// This counts every checklist field, checked or not, so it stays true after items are
    /// unchecked but not cleared.
    /// </summary>
    public bool HasChecks => Shared.Fields(SharedDocs.Checklist).Count > 0;

    /// <summary>Wipes every checklist item, everywhere.</summary>
    public ICommand ResetChecklistsCommand { get; }

    /// <summary>
    /// The boards sentence is appended only when MainVM.ShowBoards is true.
    /// </summary>
    public string LightingNote => "Every phone and tablet follows what's set here and on the others, unless it's turned off in its Settings (Shared with the cockpit)." +
        (MainVM.ShowBoards ? " The boards keep their own brightness." : "");

    /// <summary>Whether the lighting has been set yet.</summary>
    public string LightingState => Shared.Rev(SharedDocs.Lighting) == 0
        ? "Not set yet: the apps keep their own until it's set here or on one of them"
        : "The same on every phone and tablet that follows it";

    /// <summary>The remote boards connected right now.</summary>
    public IEnumerable<BoardVM> Devices => Main.Instruments.Where(b => b.IsRemote);
    /// <summary>
    /// Passed straight through from the main view model.
    /// </summary>
    public bool NoDevices => Main.NoDevices;

    /// <summary>Re-reads every shared value.</summary>
    public void Refresh()
    {
        // Every bound shared property must be in this list. One left out would keep showing its
        // old value after the shared state changes.
        foreach (var property in new[] { nameof(LightMode), nameof(Flood), nameof(Backlight), nameof(Display),
            nameof(Glare), nameof(Instruments), nameof(LightingState), nameof(Devices), nameof(NoDevices),
            nameof(VfrCode), nameof(AutoGround), nameof(Needles), nameof(Dist), nameof(Alt), nameof(Temp), nameof(Baro), nameof(ChecklistText), nameof(HasChecks), nameof(PlanRoute), nameof(PlanLeg), nameof(HasPlan) })
            Raise(property);
    }
}

/// <summary>
/// A fixed HUB navigation entry that exposes the main view model for its view's bindings.
/// </summary>
public sealed class SimulatorSection : Section
{
    public MainVM Main { get; }
    public override string Title => "Simulator";
    public override string Glyph => "\uE709";
    public override string Group => "HUB";
    public SimulatorSection(MainVM main) => Main = main;
}

/// <summary>
/// Like SimulatorSection, it only names the entry and hands its view the main view model.
/// </summary>
public sealed class ProSection : Section
{
    public MainVM Main { get; }
    public override string Title => "Account and Pro";
    public override string Glyph => "\uE735";
    public override string Group => "HUB";
    public ProSection(MainVM main) => Main = main;
}

/// <summary>
/// The hub's own settings entry. Its view binds through Main, like the other plain sections.
/// </summary>
public sealed class HubSection : Section
{
    public MainVM Main { get; }
    public override string Title => "This Hub";
    public override string Glyph => "\uE713";
    public override string Group => "HUB";
    public HubSection(MainVM main) => Main = main;
}
