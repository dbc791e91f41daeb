/*
 * Translates one decoded panel command and its integer argument into a SimAction, which holds an
 * event name, a uint value and a readable label, or into null when there is nothing to send. Map
 * is the single entry point. For stepped controls it reads the current value through the pending
 * settings and falls back to the snapshot. It then computes the new target and records it with
 * pending.Sent, so that quick repeated steps build on the last requested value. Sync commands and
 * state checks read the snapshot directly. Some commands send an empty event name with SetVar set,
 * which writes a sim variable instead of firing an event.
 */
using Torlania.Protocol;

namespace Torlania.Sim;

/// Decoded command -> SimConnect event, with the current value taken from the
/// pending settings (see PendingSettings) before the sim snapshot.
public static class CommandMapper
{
    /// <summary>
    /// Multiplier from inHg to the KOHLSMAN_SET value. For example, 30.00 inHg gives
    /// round(16254.672) = 16255.
    /// </summary>
    const double InHgToMb16 = 541.8224;

    /// <summary>
    /// Row order matters because Radio picks a row from the command's offset divided by 3. Rows 0
    /// and 1 are COM and rows 2 and 3 are NAV, which is why the NAV name uses index - 1.
    /// </summary>
    static readonly (int FreqId, bool Com, string SetEvent, string SwapEvent)[] Radios =
    {
        (Ids.Com1Sby, true, "COM_STBY_RADIO_SET_HZ", "COM_STBY_RADIO_SWAP"),
        (Ids.Com2Sby, true, "COM2_STBY_RADIO_SET_HZ", "COM2_RADIO_SWAP"),
        (Ids.Nav1Sby, false, "NAV1_STBY_SET_HZ", "NAV1_RADIO_SWAP"),
        (Ids.Nav2Sby, false, "NAV2_STBY_SET_HZ", "NAV2_RADIO_SWAP"),
    };

    /// knob-panel switch -> (sim id of its state, toggle event, label)
    static readonly Dictionary<SwitchBit, (int SimId, string Event, string Label)> Switches = new()
    {
        [SwitchBit.Battery] = (Ids.Battery, "TOGGLE_MASTER_BATTERY", "master BAT"),
        [SwitchBit.Alternator] = (Ids.Alternator, "TOGGLE_MASTER_ALTERNATOR", "master ALT"),
        [SwitchBit.FuelPump] = (Ids.FuelPump, "TOGGLE_ELECT_FUEL_PUMP1", "fuel pump"),
        [SwitchBit.Beacon] = (Ids.LightBeacon, "TOGGLE_BEACON_LIGHTS", "beacon"),
        [SwitchBit.Landing] = (Ids.LightLanding, "LANDING_LIGHTS_TOGGLE", "landing light"),
        [SwitchBit.Taxi] = (Ids.LightTaxi, "TOGGLE_TAXI_LIGHTS", "taxi light"),
        [SwitchBit.Nav] = (Ids.LightNav, "TOGGLE_NAV_LIGHTS", "nav lights"),
        [SwitchBit.Strobe] = (Ids.LightStrobe, "STROBES_TOGGLE", "strobes"),
        [SwitchBit.PitotHeat] = (Ids.PitotHeat, "PITOT_HEAT_TOGGLE", "pitot heat"),
        [SwitchBit.Avionics] = (Ids.AvionicsSwitch, "TOGGLE_AVIONICS_MASTER", "avionics"),
        [SwitchBit.ParkingBrake] = (Ids.ParkingBrake, "PARKING_BRAKES", "parking brake"),
        [SwitchBit.CarbHeat] = (Ids.CarbHeat, "ANTI_ICE_TOGGLE_ENG1", "carb heat"),
        [SwitchBit.Gen1] = (Ids.Alternator, "TOGGLE_ALTERNATOR1", "L GEN"),
        [SwitchBit.Gen2] = (Ids.Alternator2, "TOGGLE_ALTERNATOR2", "R GEN"),
    };

    /// <summary>
    /// Frequencies are handled in kHz. For example, 121500 splits into mhz 121 and khz 500. The
    /// result is sent in Hz, and the target is recorded in pending except after a swap.
    /// </summary>
    private static SimAction? Radio(Command cmd, int delta, Func<int, float> get, PendingSettings? pending)
    {
        // Each radio owns three consecutive commands starting at Com1Whole: part 0 steps MHz,
        // part 1 steps kHz and part 2 swaps. The index picks the Radios row.
        int index = ((byte)cmd - (byte)Command.Com1Whole) / 3, part = ((byte)cmd - (byte)Command.Com1Whole) % 3;
        var (freqId, com, setEvent, swapEvent) = Radios[index];
        // Index 0 gives COM1 and index 3 gives NAV2, because NAV rows start at index 2.
        string name = com ? $"COM{index + 1}" : $"NAV{index - 1}";
        if (part == 2)
        {
            // After a swap the standby slot holds a different frequency, so any pending standby
            // value is dropped and the next tune reads the sim again.
            pending?.Forget(freqId);
            return new SimAction(swapEvent, 0, name + " swap");
        }

        float v = get(freqId);
        // An unknown standby frequency sends nothing rather than stepping from a guess.
        if (float.IsNaN(v)) return null;

        int v_khz = (int)Math.Round(v);
        // For example, 118.975 MHz arrives as 118975, which gives mhz 118 and khz 975.
        int mhz = v_khz / 1000, khz = v_khz % 1000;
        int baseMhz = com ? 118 : 108, topMhz = com ? 136 : 117;
        // COM steps of 25 kHz and NAV steps of 50 kHz also snap an off-grid kHz value to the
        // nearest step before stepping.
        int step = com ? 25 : 50; // NAV standby kHz only moves in 50 kHz

        // Wraps MHz within baseMhz to topMhz inclusive (19 COM values, 10 NAV values). The second
        // modulo keeps a negative remainder positive, so COM 118 with delta -1 gives ((0 - 1) % 19
        // + 19) % 19 = 18, which is 136.
        if (part == 0) mhz = baseMhz + ((mhz - baseMhz + delta) % (topMhz - baseMhz + 1) + (topMhz - baseMhz + 1)) % (topMhz - baseMhz + 1);
        else khz = (((int)Math.Round(khz / (double)step) * step + delta * step) % 1000 + 1000) % 1000;

        // The kHz wrap never carries into MHz. For example, COM 121.975 stepped up gives (39*25 +
        // 25) % 1000 = 0, so next is 121000, not 122000.
        int next = mhz * 1000 + khz;
        // Recording the new standby value lets a second knob click before the sim reports build on
        // 121.000 instead of the stale value.
        pending?.Sent(freqId, next);
        // The set event takes Hz, so 121000 kHz becomes 121000000. The label shows "121.000".
        return new SimAction(setEvent, (uint)(next * 1000), $"{name} standby {next / 1000.0:0.000}");
    }

    /// <summary>
    /// C# % keeps the dividend's sign, so -10 stays -10 and the correction makes it 350.
    /// </summary>
    private static double Wrap360(double d) { d %= 360.0; return d < 0 ? d + 360.0 : d; }

    /// Whole degrees 1-360: north is 360, not 0
    private static uint Deg(double d) { var n = (uint)Math.Round(Wrap360(d)); return n == 0 ? 360u : n; }

    /// <summary>
    /// The meaning of delta depends on the command. It can be a step count, an absolute value
    /// (weight, fuel, code, course), an encoded switch position, or an enum value. A null result
    /// means the value is unknown, the argument is out of range, or the control is already in the
    /// wanted state.
    /// </summary>
    public static SimAction? Map(Command cmd, int delta, SimSnapshot s, PendingSettings? pending = null)
    {
        // Pending is asked for a base value given the snapshot reading. When there is no pending
        // object, or it yields null, the snapshot value is used.
        float Current(int id) => pending?.Base(id, s.Get(id)) ?? s.Get(id);
        // Records the requested target before returning the action. This keeps bookkeeping and
        // sending together for the simple cases.
        SimAction? Req(int id, double v, SimAction a) { pending?.Sent(id, v); return a; }

        switch (cmd)
        {
            case Command.Baro:
                {
                    float cur = Current(Ids.Baro);
                    if (float.IsNaN(cur)) return null;
                    // Each step is 0.01 inHg, rounded to two decimals to avoid float drift. For
                    // example, 29.92 with delta +1 gives 29.93, which is sent as 16217.
                    double v = Math.Round(cur + delta * 0.01, 2);
                    return Req(Ids.Baro, v, new("KOHLSMAN_SET", (uint)Math.Round(v * InHgToMb16), $"baro {v:0.00} inHg"));
                }
            // Standard pressure uses a fixed event value and records 29.92 so later steps start
            // from it.
            case Command.BaroStd: return Req(Ids.Baro, 29.92, new("KOHLSMAN_SET", 16212, "baro 29.92 inHg"));
            case Command.HdgBug:
                {
                    float cur = Current(Ids.SelHdg);
                    if (float.IsNaN(cur)) return null;
                    // The current bug is rounded first and then wrapped into 1-360. For example,
                    // 358 with delta +5 gives 363, which becomes 3.
                    uint v = Deg(Math.Round(cur) + delta);
                    return Req(Ids.SelHdg, v, new("HEADING_BUG_SET", v, $"heading bug {v:000}°"));
                }
            case Command.HdgSync:
                {
                    // Sync uses the actual heading from the snapshot, not any pending value. A
                    // heading of 0.4 becomes 360.
                    float hdg = s.Get(Ids.Hdg);
                    if (float.IsNaN(hdg)) return null;
                    uint v = Deg(hdg);
                    return Req(Ids.SelHdg, v, new("HEADING_BUG_SYNC", v, $"heading gyro synced, heading bug to heading {v:000}°"));
                }
            case Command.AltSel:
                {
                    float cur = Current(Ids.SelAlt);
                    if (float.IsNaN(cur)) return null;
                    // The altitude snaps to the nearest hundred before stepping 100 ft, with a
                    // floor of 0. For example, 4930 with delta +1 gives 4900 + 100 = 5000.
                    double v = Math.Max(0, Math.Round(cur / 100.0) * 100 + delta * 100);
                    return Req(Ids.SelAlt, v, new("AP_ALT_VAR_SET_ENGLISH", (uint)v, $"altitude {v:0} ft"));
                }
            case Command.AltSync:
                {
                    // Uses the aircraft's current altitude from the snapshot, rounded to 100 ft
                    // and never below 0.
                    float cur = s.Get(Ids.Alt);
                    if (float.IsNaN(cur)) return null;
                    double v = Math.Max(0, Math.Round(cur / 100.0) * 100);
                    return Req(Ids.SelAlt, v, new("AP_ALT_VAR_SET_ENGLISH", (uint)v, $"altitude to current {v:0} ft"));
                }
            case Command.SpdSel:
                {
                    float cur = Current(Ids.SelSpd);
                    if (float.IsNaN(cur)) return null;
                    // Whole-knot steps, never below 0.
                    double v = Math.Max(0, Math.Round(cur) + delta);
                    return Req(Ids.SelSpd, v, new("AP_SPD_VAR_SET", (uint)v, $"speed {v:0} kt"));
                }
            case Command.SpdSync:
                {
                    float ias = s.Get(Ids.Ias);
                    if (float.IsNaN(ias)) return null;
                    // Copies the indicated airspeed, rounded, into the selected speed.
                    double v = Math.Max(0, Math.Round(ias));
                    return Req(Ids.SelSpd, v, new("AP_SPD_VAR_SET", (uint)v, $"speed to current {v:0} kt"));
                }
            case Command.Crs:
                {
                    float cur = Current(MsfsMapping.NavObsId);
                    if (float.IsNaN(cur)) return null;
                    // The NAV1 OBS is stepped in whole degrees and wraps like the heading bug.
                    uint v = Deg(Math.Round(cur) + delta);
                    return Req(MsfsMapping.NavObsId, v, new("VOR1_SET", v, $"course {v:000}°"));
                }
            case Command.CrsSync:
                {
                    float radial = s.Get(MsfsMapping.NavRadialId);
                    if (float.IsNaN(radial)) return null;
                    // Sets the course 180° from the NAV1 radial, e.g. 90 gives 270 and 180
                    // gives 360.
                    uint v = Deg(radial + 180);
                    return Req(MsfsMapping.NavObsId, v, new("VOR1_SET", v, $"course centered {v:000}°"));
                }
            // Cases are tried in order, so this catches only commands below Com1Whole that no
            // case above matched.
            case < Command.Com1Whole:
                return new("TOGGLE_GPS_DRIVES_NAV1", 0, "CDI: next navigation source");
            case >= Command.Com1Whole and <= Command.Nav2Swap:
                // Current is passed in so the radio steps also start from pending standby values.
                return Radio(cmd, delta, Current, pending);
            case Command.Crs2:
                {
                    float cur = Current(MsfsMapping.Nav2ObsId);
                    if (float.IsNaN(cur)) return null;
                    // Same stepping as NAV1, applied to the NAV2 OBS id.
                    uint w = Deg(Math.Round(cur) + delta);
                    return Req(MsfsMapping.Nav2ObsId, w, new("VOR2_SET", w, $"NAV2 course {w:000}°"));
                }
            case Command.Crs2Sync:
                {
                    float radial = s.Get(MsfsMapping.Nav2RadialId);
                    if (float.IsNaN(radial)) return null;
                    // Same reciprocal rule as NAV1. For example, 200 gives 380, which becomes 20.
                    uint v = Deg(radial + 180);
                    return Req(MsfsMapping.Nav2ObsId, v, new("VOR2_SET", v, $"NAV2 course centered {v:000}°"));
                }
            case >= Command.PayloadSet0 and <= Command.PayloadSet9:
            case >= Command.PayloadSet10 and <= Command.PayloadSet12:
                {
                    // Maps both enum ranges onto one 0-based station index: PayloadSet0-9 give 0-9
                    // and PayloadSet10-12 give 10-12. The sim variable index is station + 1.
                    int station = cmd <= Command.PayloadSet9 ? cmd - Command.PayloadSet0 : 10 + (cmd - Command.PayloadSet10);
                    // Here delta is the absolute weight, not a step, clamped to 0-5000 lb. For
                    // example, PayloadSet10 with 9000 sets station 11 to 5000 lb.
                    int lb = Math.Clamp(delta, 0, 5000);
                    pending?.Sent(Ids.WbStation(station), lb);
                    // The empty event name goes with SetVar, so the weight is written to the
                    // indexed sim variable in pounds.
                    return new SimAction("", (uint)lb, $"payload station {station + 1}: {lb} lb") { SetVar = $"PAYLOAD STATION WEIGHT:{station + 1}", SetUnits = "pounds" };
                }
            case >= Command.FuelSet0 and <= Command.FuelSet6:
                {
                    // Here delta is the absolute fuel quantity, clamped to 0-2000 gal. The tank
                    // index selects both the pending id offset from Tank0 and the TankVars entry.
                    int tank = cmd - Command.FuelSet0;
                    int gal = Math.Clamp(delta, 0, 2000);
                    pending?.Sent(Ids.Tank0 + tank, gal);
                    return new SimAction("", (uint)gal, $"fuel tank {tank + 1}: {gal} gal") { SetVar = MsfsMapping.TankVars[tank], SetUnits = "gallons" };
                }
            // Here delta is the absolute course. Deg maps 0 to 360 and 370 to 10.
            case Command.GpsObs: { uint v = Deg(delta); return new("GPS_OBS_SET", v, $"GPS OBS course {v:000}°"); }
            // Zero turns OBS mode off and any other value turns it on.
            case Command.GpsObsMode: return delta == 0 ? new("GPS_OBS_OFF", 0, "GPS OBS off") : new("GPS_OBS_ON", 0, "GPS OBS on");
            case Command.DgTurn:
                if (delta == 0) return null;
                // The sign picks the drift direction and the magnitude is capped at 90. For
                // example, -120 sends GYRO_DRIFT_DEC with 90.
                return new((delta > 0 ? "GYRO_DRIFT_INC" : "GYRO_DRIFT_DEC"), (uint)Math.Min(Math.Abs(delta), 90), $"heading gyro {delta:+0;-0}°");
            case Command.DgSync: return new("HEADING_GYRO_SET", 0, "heading gyro set to the compass");
            case Command.FuelSelect:
                // Only selector positions 0-3 are mapped. Any other delta sends nothing.
                return delta switch
                {
                    0 => new("FUEL_SELECTOR_OFF", 0, "fuel selector OFF"),
                    1 => new("FUEL_SELECTOR_LEFT", 0, "fuel selector LEFT"),
                    2 => new("FUEL_SELECTOR_ALL", 0, "fuel selector BOTH"),
                    3 => new("FUEL_SELECTOR_RIGHT", 0, "fuel selector RIGHT"),
                    _ => null,
                };
            case Command.FuelShutoff:
                {
                    // Only toggles when the valve isn't already in the wanted state
                    float shutoff = s.Get(Ids.FuelShutoff);
                    // A NaN state fails the first test, so with the valve state unknown the toggle
                    // is always sent.
                    return !float.IsNaN(shutoff) && (shutoff != 0) == (delta != 0)
                        ? null
                        : new SimAction("TOGGLE_FUEL_VALVE_ENG1", 0, delta != 0 ? "fuel shutoff pulled" : "fuel shutoff pushed in");
                }
            case Command.Switch:
                {
                    // Here delta is the switch bit times 2 plus 1 for on. For example, 7 means bit
                    // value 3, on. Only bits from 0 to Gen2 are accepted.
                    if (delta < 0 || delta / 2 > (int)SwitchBit.Gen2) return null;
                    var b = (SwitchBit)(delta / 2);
                    bool on = delta % 2 == 1;
                    // Gen1 and master ALT share Ids.Alternator, so both check the same sim state.
                    var (simId, evt, label) = Switches[b];
                    float cur = s.Get(simId);
                    // The toggle is skipped when the snapshot already matches the wanted state.
                    // When the state is unknown (NaN), the toggle is sent.
                    return !float.IsNaN(cur) && (cur != 0) == on ? null : new SimAction(evt, (uint)(on ? 1 : 0), $"{label} {(on ? "on" : "off")}");
                }
            case Command.Magnetos:
                // Delta values 0-4 select the magneto position and are also sent as the event
                // value.
                return delta switch
                {
                    0 => new SimAction("MAGNETO1_OFF", 0, "magnetos OFF"),
                    1 => new("MAGNETO1_RIGHT", 1, "magnetos R"),
                    2 => new("MAGNETO1_LEFT", 2, "magnetos L"),
                    3 => new("MAGNETO1_BOTH", 3, "magnetos BOTH"),
                    4 => new("MAGNETO1_START", 4, "magnetos START"),
                    _ => null,
                };
            // Any nonzero delta means on or held, and zero means off or released. The same rule
            // applies to the starter and the annunciator test.
            case Command.EngineMaster: return new("ENGINE_MASTER_1_SET", (uint)(delta != 0 ? 1 : 0), delta != 0 ? "engine master on" : "engine master off");
            case Command.Starter: return new("SET_STARTER1_HELD", (uint)(delta != 0 ? 1 : 0), delta != 0 ? "starter" : "starter released");
            case Command.AnnunTest: return new("ANNUNCIATOR_TEST", (uint)(delta != 0 ? 1 : 0), delta != 0 ? "annunciator test" : "annunciator test released");
            case Command.GearToggle: return new("GEAR_TOGGLE", 0, "gear lever");
            case Command.Flaps:
                {
                    // Whole notches, sent as a position of 0-16383
                    float n = Current(Ids.FlapsIndex), max = s.Get(Ids.FlapsPositions);
                    // A count below 1 or an unknown value means no usable flap positions, so
                    // nothing is sent.
                    if (float.IsNaN(n) || float.IsNaN(max) || max < 1) return null;
                    double v = Math.Clamp(Math.Round(n) + delta, 0, max);
                    pending?.Sent(Ids.FlapsIndex, v);
                    // Notches are scaled onto 0-16383. For example, with 4 positions, notch 2 plus
                    // 1 gives 3/4 * 16383, which rounds to 12287.
                    return new("FLAPS_SET", (uint)Math.Round(v / max * 16383.0), $"flaps {v:0} of {max:0}");
                }
            case Command.ElevTrim:
                {
                    float pos = Current(Ids.ElevTrim);
                    if (float.IsNaN(pos)) return null;
                    // Trim is kept as a fraction in -1..1 and stepped in whole percent. For
                    // example, -0.05 with delta -1 gives -0.06.
                    double v = Math.Clamp(Math.Round(pos * 100) + delta, -100, 100) / 100.0;
                    pending?.Sent(Ids.ElevTrim, v);
                    // The cast goes through int so that a negative trim, such as -0.06 giving
                    // -983, is carried in the uint as a negative int's bits in an unchecked
                    // context.
                    return new("ELEVATOR_TRIM_SET", (uint)(int)Math.Round(v * 16383.0), $"elevator trim {v * 100:+0;-0;0} %");
                }
            case Command.RudderTrim:
                {
                    float pos = Current(Ids.RudderTrim);
                    if (float.IsNaN(pos)) return null;
                    double v = Math.Clamp(Math.Round(pos * 100) + delta, -100, 100) / 100.0;
                    pending?.Sent(Ids.RudderTrim, v);
                    // Same percent stepping and signed encoding as the elevator trim.
                    return new("RUDDER_TRIM_SET", (uint)(int)Math.Round(v * 16383.0), $"rudder trim {v * 100:+0;-0;0} %");
                }
            // Propeller and cowl flaps share the same handling
            case Command.PropLever or Command.CowlFlaps:
                {
                    bool prop = cmd == Command.PropLever;
                    int id = prop ? Ids.PropLever : Ids.CowlFlaps;
                    float frac = Current(id);
                    if (float.IsNaN(frac)) return null;
                    // The lever is a fraction 0-1 stepped in whole percent and clamped. For
                    // example, 0.995 rounds to 100, so with delta +1 it stays at 1.0.
                    double v = Math.Clamp(Math.Round(frac * 100) + delta, 0, 100) / 100.0;
                    pending?.Sent(id, v);
                    string evt = prop ? "PROP_PITCH1_SET" : "COWLFLAP1_SET";
                    uint sim = (uint)Math.Round(v * 16383.0);
                    return new SimAction(evt, sim, $"{(prop ? "propeller" : "cowl flaps")} {v * 100:0} %");
                }
            case Command.Throttle:
                {
                    float frac = Current(Ids.Throttle);
                    if (float.IsNaN(frac)) return null;
                    // Same percent stepping as the propeller lever, scaled to 0-16383.
                    double v = Math.Clamp(Math.Round(frac * 100) + delta, 0, 100) / 100.0;
                    pending?.Sent(Ids.Throttle, v);
                    return new("THROTTLE1_SET", (uint)Math.Round(v * 16383.0), $"throttle {v * 100:0} %");
                }
            case Command.XpdrCode:
                {
                    // The sim takes the code as BCD; the pending value stays a plain 0-7777
                    uint? bcd = MsfsMapping.XpdrBco(delta);
                    // When MsfsMapping.XpdrBco returns null, nothing is sent and nothing is
                    // recorded in pending.
                    return bcd == null ? null : Req(Ids.XpdrCode, delta, new SimAction("XPNDR_SET", bcd.Value, $"transponder {delta:0000}"));
                }
            // The transponder mode is written as a sim variable, not sent as an event
            case Command.XpdrMode when delta is >= 0 and <= 4:
                pending?.Sent(Ids.XpdrMode, delta);
                // The label array is indexed by the checked delta, so 4 reads "ALT".
                return new SimAction("", (uint)delta, "transponder " + new[] { "OFF", "STBY", "TEST", "ON", "ALT" }[delta]) { SetVar = "TRANSPONDER STATE:1" };
            case Command.XpdrIdent: return new("XPNDR_IDENT_ON", 0, "transponder IDENT");
            case Command.ComMic:
                // Delta 1 or 2 picks the transmitting radio. Any other value sends nothing.
                return delta switch
                {
                    1 => new SimAction("COM1_TRANSMIT_SELECT", 0, "MIC: COM1"),
                    2 => new("COM2_TRANSMIT_SELECT", 0, "MIC: COM2"),
                    _ => null,
                };
            case Command.ComMon: // magnitude picks the radio, sign is the switch state
                {
                    int n = Math.Abs(delta);
                    // For example, -2 sends COM2_RECEIVE_SELECT with value 0, labelled "COM2 not
                    // heard". Magnitudes other than 1 or 2 send nothing.
                    return n is 1 or 2 ? new SimAction(n == 1 ? "COM1_RECEIVE_SELECT" : "COM2_RECEIVE_SELECT", (uint)(delta > 0 ? 1 : 0), $"COM{n} {(delta > 0 ? "heard" : "not heard")}") : null;
                }
            case Command.ApKey:
                {
                    // Here delta is an ApBit value. Unmapped values yield a null event, and the
                    // method then returns null.
                    var (evt, label) = (ApBit)delta switch
                    {
                        ApBit.Ap => ("AP_MASTER", "AP"),
                        ApBit.Fd => ("TOGGLE_FLIGHT_DIRECTOR", "FD"),
                        ApBit.Yd => ("YAW_DAMPER_TOGGLE", "YD"),
                        ApBit.Hdg => ("AP_PANEL_HEADING_HOLD", "HDG"),
                        ApBit.Nav => ("AP_NAV1_HOLD", "NAV"),
                        ApBit.Apr => ("AP_APR_HOLD", "APR"),
                        ApBit.Bc => ("AP_BC_HOLD", "BC"),
                        ApBit.Alt => ("AP_ALT_HOLD", "ALT"),
                        ApBit.Vs => ("AP_PANEL_VS_HOLD", "VS"),
                        ApBit.Flc => ("FLIGHT_LEVEL_CHANGE", "FLC"),
                        ApBit.Lvl => ("AP_WING_LEVELER", "LVL"),
                        _ => ((string?)null, ""),
                    };
                    return evt != null ? new SimAction(evt, 0, "autopilot " + label) : null;
                }
            case Command.ApWheel:
                {
                    // What the wheel adjusts = the held mode (VS wins over IAS)
                    int held = (int)(Current(Ids.ApModes) is float hm && !float.IsNaN(hm) ? hm : 0);
                    // This bit is checked first, so when both mode bits are set the wheel adjusts
                    // vertical speed.
                    if ((held & 0x100) != 0)
                    {
                        float cur = Current(Ids.ApVs);
                        if (float.IsNaN(cur)) return null;
                        // The vertical speed snaps to 100 fpm and steps 100 fpm, clamped to ±3000.
                        // For example, 480 with delta +1 gives 500 + 100 = 600.
                        double v = Math.Clamp(Math.Round(cur / 100.0) * 100 + delta * 100, -3000, 3000);
                        return Req(Ids.ApVs, v, new("AP_VS_VAR_SET_ENGLISH", (uint)(int)v, $"vertical speed {v:+0;-0;0} fpm"));
                    }
                    if ((held & 0x200) != 0)
                    {
                        float cur = Current(Ids.SelSpd);
                        if (float.IsNaN(cur)) return null;
                        // The delta is subtracted, so rolling the wheel up lowers the target
                        // speed. For example, 120 with delta +1 gives 119.
                        double v = Math.Max(0, Math.Round(cur) - delta);
                        return Req(Ids.SelSpd, v, new("AP_SPD_VAR_SET", (uint)v, $"speed {v:0} kt"));
                    }
                    // With neither mode held, only the sign matters. A delta of zero takes the
                    // pitch-down event.
                    return delta > 0 ? new SimAction("AP_PITCH_REF_INC_UP", 0, "pitch up") : new SimAction("AP_PITCH_REF_INC_DN", 0, "pitch down");
                }
            case Command.AudioKey:
                // Here delta is an AudioBit value. Unmapped values send nothing.
                return (AudioBit)delta switch
                {
                    AudioBit.Nav1 => new SimAction("RADIO_VOR1_IDENT_TOGGLE", 0, "audio NAV1"),
                    AudioBit.Nav2 => new("RADIO_VOR2_IDENT_TOGGLE", 0, "audio NAV2"),
                    AudioBit.Dme => new("RADIO_DME1_IDENT_TOGGLE", 0, "audio DME"),
                    AudioBit.Adf => new("RADIO_ADF_IDENT_TOGGLE", 0, "audio ADF"),
                    AudioBit.Mkr => new("MARKER_SOUND_TOGGLE", 0, "audio MKR"),
                    AudioBit.Spkr => new("TOGGLE_SPEAKER", 0, "speaker"),
                    _ => null,
                };
            case Command.AdfTune:
                {
                    // 1 kHz steps, wrapping within 190-1799 kHz
                    float cur = Current(Ids.AdfStby);
                    if (float.IsNaN(cur)) return null;
                    // The range holds 1610 values. 1799 with delta +1 wraps to 190, and 190 with
                    // delta -1 gives ((-1 % 1610) + 1610) % 1610 = 1609, which is 1799.
                    int khz = (int)(190 + (((int)Math.Round(cur) - 190 + delta) % 1610 + 1610) % 1610);
                    pending?.Sent(Ids.AdfStby, khz);
                    // The kHz value is converted to Hz and then encoded by MsfsMapping.BcdHz for
                    // the event value.
                    return new SimAction("ADF_STBY_SET", MsfsMapping.BcdHz(khz * 1000L), $"ADF standby {khz} kHz");
                }
            case Command.AdfSwap: return new("ADF1_RADIO_SWAP", 0, "ADF swap");
            // Commands not matched by any case send nothing.
            default: return null;
        }
    }
}
