/*
 * Converts between X-Plane datarefs and commands and the program's own snapshot and action model,
 * all through static members with no state kept between calls. Build runs once to fill Datarefs,
 * the poll plan: the flight-critical paths at 20 Hz first, then everything else at 5 Hz.
 * ToInstrument reads a dictionary of dataref values keyed by those same paths and fills
 * SimSnapshot.Values with X-Plane-specific unit conversions, using NaN wherever a path is absent.
 * It also derives turn rate, autopilot and audio bit masks, and per-engine gauges. Identify turns
 * the Names strings into the aircraft title and identity texts. Translate works the other way,
 * turning one SimAction into an ordered list of XpOut commands or dataref sets, and returns an
 * empty list when nothing applies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torlania.Sim;

/// <summary>
/// X-Plane source binding (SimSource "xplane"). X-Plane has no event/action names, so the
/// adapter's two halves are static:
///   • <see cref="Datarefs"/> — the poll plan (dataref → poll rate),
///   • <see cref="ToInstrument"/> — cached dataref values → our SI/English SimSnapshot
///     (its OWN unit conversions),
///   • <see cref="Translate"/> — an instrument SimAction → the dataref writes / XPLMCommand
///     names it implies.
/// </summary>
public static class XPlaneMapping
{
    // Unit conversions, X-Plane's base everywhere (m/s, metres, Pascals, Newtons, Watts).
    private const float MsToKt = 1.943844f, MToFt = 3.28084f;

    /// <summary>kg → US gal of fuel for the fuel tank datarefs (they're mass in kg).</summary>
    public const float KgPerGal = 2.72155f;

    /// <summary>
    /// Divisors used in ToInstrument: X-Plane thrust in newtons becomes pounds-force, and engine
    /// power in watts becomes horsepower.
    /// </summary>
    private const float NewtonsPerLbf = 4.44822f, WattsPerHp = 745.7f;

    /// <summary>
    /// These paths are shared by the poll plan in Build, the readers in ToInstrument and the
    /// writers in Translate, so one edit keeps all three in step.
    /// </summary>
    public const string FuelSelectorRef = "sim/cockpit2/fuel/fuel_tank_selector";
    public const string FuelShutoffRef = "sim/cockpit2/fuel/firewall_closed_left";
    public const string RotorRef = "sim/flightmodel2/engines/prop_rotation_speed_rad_sec[0]";
    public const string PropRef = "sim/cockpit2/engine/actuators/prop_ratio[0]";
    public const string CowlRef = "sim/cockpit2/engine/actuators/cowl_flap_ratio[0]";
    public const string ThrottleRef = "sim/cockpit2/engine/actuators/throttle_ratio[0]";

    // Poll rates: the flight-critical set at 20, everything else at 5.
    public static readonly (string Path, int Hz)[] Datarefs = Build();
    /// <summary>
    /// Identify reads the strings by position, so this order fixes the meaning of each index: 0 the
    /// UI name, 1 the description, 2 the ICAO code, 3 the tail number. Max is the number paired
    /// with each path; nothing shown here reads it.
    /// </summary>
    public static readonly (string Path, int Max)[] Names = new[]
    {
        ("sim/aircraft/view/acf_ui_name", 40), ("sim/aircraft/view/acf_descrip", 48),
        ("sim/aircraft/view/acf_ICAO", 8), ("sim/aircraft/view/acf_tailnum", 12),
    };

    /// <summary>
    /// Plain Celsius to Fahrenheit, e.g. 100 → 212 and 0 → 32.
    /// </summary>
    private static float CToF(float c) => c * 9f / 5f + 32f;

    // A usable °C reading: present and nonzero.
    private static bool Cel(float cel, out float c)
    {
        // The out value is the raw input whatever the result, but callers use it only when this
        // returns true. Because zero counts as missing, a genuine 0 °C reading falls back to the
        // other source.
        c = cel;
        return !float.IsNaN(cel) && cel != 0f;
    }

    /// <summary>Rotor RPM as percent of the airframe's redline; NaN off helicopters.</summary>
    public static float RotorPct(float radSec, float redline, bool heli)
    {
        // A result is given only for a helicopter with a positive redline and a present speed. A
        // NaN redline fails !(redline > 0f) and yields NaN. Example: 40 rad/s against a 42 rad/s
        // redline → 95.2 %.
        if (!heli || !(redline > 0f) || float.IsNaN(radSec))
        {
            return float.NaN;
        }
        return radSec / redline * 100f;
    }

    /// <summary>°C → °F, unless the aircraft's declared maximum shows it already reports °F.</summary>
    public static float TempF(float v, float max, float fAbove)
    {
        // NaN passes straight through, so a missing reading stays missing.
        if (float.IsNaN(v))
        {
            return v;
        }
        // A missing maximum, or one at or below fAbove, means the value is taken as °C and
        // converted. Example with fAbove 300: v 90 and max 250 → 194 °F, while v 390 and max 500
        // is returned unchanged as °F.
        return float.IsNaN(max) || !(max > fAbove) ? CToF(v) : v;
    }

    /// <summary>The aircraft name strings (see <see cref="Names"/>) → title and identity texts.</summary>
    public static void Identify(SimSnapshot s, string[] names)
    {
        // Indexes past the end of a short or empty array read as "", so every later test sees an
        // empty string instead of throwing.
        string N(int i) => i >= names.Length ? "" : names[i];

        // Only the non-empty strings among name, description and ICAO code are joined, so "C172",
        // "", "C172" gives "C172 C172" with no double space.
        s.AircraftTitle = string.Join(" ", new[] { N(0), N(1), N(2) }.Where(t => t.Length > 0));
        // The UI name wins, and the description is used only when the name is empty.
        var b = N(0).Length > 0 ? N(0) : N(1);
        if (b.Length > 0)
        {
            // Names longer than 60 characters are cut to their first 60. When both sources are
            // empty, the AircraftName entry is left untouched.
            s.Texts[Ids.AircraftName] = b.Length > 60 ? b.Substring(0, 60) : b;
        }
        var c = N(2).Length;
        // Only a code of 2 to 8 characters is accepted as the model, upper-cased, so a 1-character
        // or overlong field leaves AircraftModel as it was.
        if (c >= 2 && c <= 8)
        {
            s.Texts[Ids.AircraftModel] = N(2).ToUpperInvariant();
        }
        if (N(3).Length > 0)
        {
            // The tail number is stored as it comes, with no case change or length limit.
            s.Texts[Ids.AtcId] = N(3);
        }
    }

    /// <summary>
    /// Builds the poll plan once, for the static Datarefs field. Entries keep list order, with
    /// every 20 Hz core path ahead of the 5 Hz ones.
    /// </summary>
    private static (string Path, int Hz)[] Build()
    {
        string[] core =
        {
            "sim/flightmodel/position/theta", "sim/flightmodel/position/phi",
            "sim/flightmodel/position/Q", "sim/flightmodel/position/R",
            "sim/cockpit2/gauges/indicators/slip_deg",
            "sim/cockpit2/gauges/indicators/airspeed_kts_pilot",
            "sim/flightmodel/position/true_airspeed", "sim/flightmodel/position/groundspeed",
            "sim/cockpit2/gauges/indicators/altitude_ft_pilot",
            "sim/flightmodel/position/vh_ind_fpm",
            "sim/cockpit2/gauges/indicators/heading_AHARS_deg_mag_pilot",
            "sim/flightmodel/position/mag_psi",
            "sim/cockpit2/gauges/indicators/heading_vacuum_deg_mag_pilot",
            "sim/cockpit2/gauges/indicators/ground_track_mag_pilot",
            "sim/cockpit2/gauges/indicators/turn_rate_heading_deg_pilot",
            "sim/cockpit2/radios/indicators/hsi_hdef_dots_pilot",
            "sim/cockpit2/radios/indicators/hsi_vdef_dots_pilot",
            "sim/cockpit2/radios/indicators/nav1_hdef_dots_pilot",
            "sim/cockpit2/radios/indicators/nav2_hdef_dots_pilot",
            "sim/cockpit2/radios/indicators/gps_hdef_dots_pilot",
            "sim/cockpit2/autopilot/flight_director_pitch_deg",
            "sim/cockpit2/autopilot/flight_director_roll_deg",
            "sim/cockpit2/gauges/indicators/compass_heading_deg_mag",
            "sim/flightmodel2/misc/AoA_angle_degrees",
            "sim/flightmodel/position/latitude", "sim/flightmodel/position/longitude",
            "sim/cockpit2/radios/indicators/adf1_relative_bearing_deg",
        };
        // The slower set: dials, radios, switches, engine and aircraft constants. Paths read
        // through the shared Ref constants are listed here too, so they are polled.
        var slow = new List<string>
        {
            "sim/cockpit2/gauges/actuators/barometer_setting_in_hg_pilot",
            "sim/cockpit2/autopilot/heading_dial_deg_mag_pilot",
            "sim/cockpit2/autopilot/altitude_dial_ft",
            "sim/cockpit2/autopilot/airspeed_dial_kts_mach",
            "sim/cockpit2/autopilot/vvi_dial_fpm",
            "sim/cockpit2/radios/actuators/HSI_source_select_pilot",
            "sim/cockpit2/radios/actuators/hsi_obs_deg_mag_pilot",
            "sim/cockpit2/radios/indicators/hsi_flag_from_to_pilot",
            "sim/cockpit2/radios/indicators/hsi_flag_glideslope_pilot",
            "sim/cockpit2/radios/indicators/hsi_dme_distance_nm_pilot",
            "sim/cockpit2/autopilot/flight_director_mode",
            "sim/cockpit2/radios/actuators/nav1_obs_deg_mag_pilot",
            "sim/cockpit2/radios/actuators/nav2_obs_deg_mag_pilot",
            "sim/cockpit2/radios/indicators/nav1_flag_from_to_pilot",
            "sim/cockpit2/radios/indicators/nav2_flag_from_to_pilot",
            "sim/cockpit2/radios/indicators/nav1_bearing_deg_mag",
            "sim/cockpit2/radios/indicators/nav2_bearing_deg_mag",
            "sim/cockpit2/radios/indicators/nav1_has_dme",
            "sim/cockpit2/radios/indicators/nav2_has_dme",
            "sim/cockpit2/radios/indicators/nav1_dme_distance_nm",
            "sim/cockpit2/radios/indicators/nav2_dme_distance_nm",
            "sim/cockpit2/radios/actuators/com1_frequency_hz_833",
            "sim/cockpit2/radios/actuators/com1_standby_frequency_hz_833",
            "sim/cockpit2/radios/actuators/com2_frequency_hz_833",
            "sim/cockpit2/radios/actuators/com2_standby_frequency_hz_833",
            "sim/cockpit2/radios/actuators/nav1_frequency_hz", // NAV is 10 kHz units
            "sim/cockpit2/radios/actuators/nav1_standby_frequency_hz",
            "sim/cockpit2/radios/actuators/nav2_frequency_hz",
            "sim/cockpit2/radios/actuators/nav2_standby_frequency_hz",
            "sim/cockpit2/radios/actuators/adf1_frequency_hz",
            "sim/cockpit2/radios/actuators/adf1_standby_frequency_hz",
            "sim/cockpit2/radios/actuators/transponder_code",
            "sim/cockpit2/radios/actuators/transponder_mode",
            "sim/cockpit2/radios/indicators/transponder_id",
            "sim/cockpit2/radios/actuators/audio_com_selection",
            "sim/cockpit2/radios/actuators/audio_selection_com1",
            "sim/cockpit2/radios/actuators/audio_selection_com2",
            "sim/cockpit2/radios/actuators/audio_selection_nav1",
            "sim/cockpit2/radios/actuators/audio_selection_nav2",
            "sim/cockpit2/radios/actuators/audio_dme_enabled",
            "sim/cockpit2/radios/actuators/audio_selection_adf1",
            "sim/cockpit2/radios/actuators/audio_marker_enabled",
            "sim/cockpit2/radios/indicators/outer_marker_lit",
            "sim/cockpit2/radios/indicators/middle_marker_lit",
            "sim/cockpit2/radios/indicators/inner_marker_lit",
            "sim/cockpit2/autopilot/servos_on", // AP engaged
            "sim/cockpit2/switches/yaw_damper_on",
            "sim/cockpit2/autopilot/heading_status",
            "sim/cockpit2/autopilot/nav_status",
            "sim/cockpit2/autopilot/approach_status",
            "sim/cockpit2/autopilot/backcourse_status",
            "sim/cockpit2/autopilot/altitude_hold_status",
            "sim/cockpit2/autopilot/vvi_status",
            "sim/cockpit2/autopilot/speed_status",
            "sim/cockpit2/autopilot/glideslope_status",
            "sim/cockpit2/autopilot/roll_status",
            "sim/aircraft/engine/acf_num_engines",
            "sim/cockpit2/fuel/fuel_quantity[0]",
            "sim/cockpit2/fuel/fuel_quantity[1]",
            "sim/cockpit/misc/vacuum",
            "sim/cockpit2/electrical/bus_volts[0]",
            "sim/cockpit2/electrical/battery_amps[0]",
            "sim/cockpit2/electrical/battery_on[0]",
            "sim/cockpit2/switches/avionics_power_on",
            "sim/cockpit2/switches/beacon_on",
            "sim/cockpit2/switches/navigation_lights_on",
            "sim/cockpit2/switches/strobe_lights_on",
            "sim/cockpit2/switches/landing_lights_on",
            "sim/cockpit2/switches/taxi_light_on",
            "sim/cockpit2/controls/parking_brake_ratio",
            "sim/cockpit2/engine/actuators/fuel_pump_on[0]",
            "sim/cockpit2/engine/actuators/mixture_ratio[0]",
            FuelSelectorRef, FuelShutoffRef, PropRef, CowlRef,
            "sim/cockpit2/engine/actuators/ignition_key[0]",
            "sim/cockpit2/ice/ice_pitot_heat_on_pilot",
            "sim/cockpit2/engine/actuators/carb_heat_ratio[0]",
            "sim/cockpit2/electrical/generator_on[0]",
            "sim/cockpit2/electrical/generator_on[1]",
            "sim/flightmodel2/misc/door_open_ratio[0]",
            "sim/flightmodel2/misc/door_open_ratio[1]",
            "sim/flightmodel2/misc/door_open_ratio[2]",
            "sim/flightmodel2/misc/canopy_open_ratio",
            "sim/time/zulu_time_sec", "sim/time/local_time_sec", "sim/time/local_date_days",
            "sim/cockpit2/controls/gear_handle_down",
            "sim/aircraft/gear/acf_gear_retract",
            "sim/flightmodel2/gear/deploy_ratio[0]",
            "sim/flightmodel2/gear/deploy_ratio[1]",
            "sim/flightmodel2/gear/deploy_ratio[2]",
            "sim/cockpit2/controls/flap_handle_deploy_ratio",
            "sim/aircraft/controls/acf_flap_detents",
            "sim/flightmodel2/wing/flap1_deg[0]",
            "sim/cockpit2/controls/elevator_trim",
            "sim/cockpit2/controls/rudder_trim",
            "sim/cockpit2/controls/aileron_trim",
            "sim/cockpit2/temperature/outside_air_temp_degc",
            "sim/flightmodel/failures/onground_any",
            "sim/flightmodel/position/elevation",
            "sim/flightmodel2/position/pressure_altitude",
            "sim/flightmodel/position/magnetic_variation",
            "sim/cockpit2/gauges/indicators/wind_heading_deg_mag",
            "sim/cockpit2/gauges/indicators/wind_speed_kts",
            "sim/aircraft/overflow/acf_stall_warn_alpha",
            "sim/aircraft/prop/acf_en_type[0]",
            "sim/aircraft2/metadata/is_helicopter",
            "sim/aircraft/engine/acf_max_CHT",
            "sim/aircraft/engine/acf_max_EGT",
            "sim/aircraft/engine/acf_max_OILT",
            "sim/time/hobbs_time",
            "sim/aircraft/view/acf_Vso", "sim/aircraft/view/acf_Vs", "sim/aircraft/view/acf_Vno",
            "sim/aircraft/controls/acf_trq_max_eng",
            "sim/cockpit2/electrical/battery_amps[1]",
            "sim/cockpit2/electrical/generator_amps[0]",
            "sim/cockpit2/electrical/generator_amps[1]",
            "sim/cockpit2/pressurization/indicators/pressure_diffential_psi",
            "sim/cockpit2/pressurization/indicators/cabin_vvi_fpm",
            "sim/cockpit2/pressurization/indicators/cabin_altitude_ft",
            "sim/flightmodel/engine/POINT_thrust[0]",
            "sim/flightmodel/engine/ENGN_power[0]",
            ThrottleRef, RotorRef,
            "sim/aircraft/controls/acf_RSC_redline_prp",
            "sim/cockpit2/transmissions/indicators/oil_pressure",
            "sim/cockpit2/transmissions/indicators/oil_temperature",
            "sim/cockpit2/gauges/indicators/radio_altimeter_height_ft_pilot",
            "sim/flightmodel/forces/vx_acf_axis", "sim/flightmodel/forces/vz_acf_axis",
            "sim/cockpit2/engine/actuators/governor_on[0]",
            "sim/cockpit2/switches/clutch_ratio",
            "sim/cockpit2/switches/rotor_brake_ratio",
            "sim/cockpit2/annunciators/chip_detect", "sim/cockpit2/annunciators/low_rotor",
            "sim/cockpit2/annunciators/high_rotor",
            "sim/cockpit2/engine/indicators/carburetor_temperature_C[0]",
        };
        // the per-engine arrays, engines 0 and 1
        foreach (var e in new[] { 0, 1 })
        {
            // The same per-engine gauge paths are added for engine index 0 and then 1. These are
            // the paths Piston and Turbine in ToInstrument compose with {e}.
            slow.AddRange(new[]
            {
                $"sim/cockpit2/engine/indicators/engine_speed_rpm[{e}]",
                $"sim/cockpit2/engine/indicators/MPR_in_hg[{e}]",
                $"sim/cockpit2/engine/indicators/CHT_deg_C[{e}]",
                $"sim/cockpit2/engine/indicators/EGT_deg_C[{e}]",
                $"sim/cockpit2/engine/indicators/oil_pressure_psi[{e}]",
                $"sim/cockpit2/engine/indicators/oil_temperature_deg_C[{e}]",
                $"sim/cockpit2/engine/indicators/fuel_pressure_psi[{e}]",
                $"sim/cockpit2/engine/indicators/fuel_flow_kg_sec[{e}]",
                $"sim/flightmodel/engine/ENGN_running[{e}]",
                $"sim/cockpit2/engine/indicators/N1_percent[{e}]",
                $"sim/cockpit2/engine/indicators/N2_percent[{e}]",
                $"sim/cockpit2/engine/indicators/ITT_deg_C[{e}]",
                $"sim/cockpit2/engine/indicators/torque_n_mtr[{e}]",
                $"sim/cockpit2/engine/indicators/prop_speed_rpm[{e}]",
                $"sim/flightmodel2/engines/CHT_deg_cel[{e}]",
                $"sim/flightmodel2/engines/EGT_deg_cel[{e}]",
                $"sim/flightmodel2/engines/ITT_deg_cel[{e}]",
            });
        }
        // Core paths get 20 and slow paths 5. Concat keeps core first. A path listed in both sets
        // would appear twice with its two rates.
        return core.Select(p => (p, 20))
            .Concat(slow.Select(p => (p, 5))).ToArray();
    }

    /// <summary>
    /// The argument is in kHz. A localizer is an odd tenth of a MHz between 108.10 and 111.95 MHz,
    /// with or without 50 kHz: 109300 and 109350 → 1093, which is odd, so true; 109200 → 1092,
    /// which is even, so false.
    /// </summary>
    public static bool IsLocalizer(float khz) => khz >= 108100f && khz <= 111950f && (int)(khz / 100f) % 2 == 1;

    // X-Plane transponder_mode → the MSFS transponder state.
    public static float XpdrModeToMsfs(float xp) => xp switch
    {
        0 => 0, 1 => 1, 2 => 3, 3 => 4, 4 => 2, 5 => 4, _ => float.NaN
    };

    // the MSFS transponder state, back onto the X-Plane enum.
    public static int XpdrModeFromMsfs(uint msfs) => msfs switch
    {
        0 => 0, 1 => 1, 2 => 4, 3 => 2, _ => 3
    };

    /// <summary>
    /// Wraps any angle into 0–360 and keeps NaN. The double modulo handles negatives: -30 % 360 =
    /// -30, +360 = 330, % 360 = 330. Likewise 370 → 10.
    /// </summary>
    private static float Deg(float v) => float.IsNaN(v) ? v : ((v % 360f) + 360f) % 360f;

    /// <summary>Cached X-Plane dataref values → our SI/English SimSnapshot — every conversion
    /// X-Plane wants, in one place.</summary>
    public static void ToInstrument(IReadOnlyDictionary<string, float> r, SimSnapshot s)
    {
        // Every value below is written into this shared map, and several later lines read back
        // entries written earlier, so the order of the assignments matters.
        var o = s.Values;
        o[Ids.Pitch] = N("sim/flightmodel/position/theta");
        o[Ids.Roll] = N("sim/flightmodel/position/phi");
        // Slip degrees are scaled by 1/8 and clamped to ±1. For example 4° → 0.5 and 12° → 1.
        o[Ids.Slip] = Math.Clamp(N("sim/cockpit2/gauges/indicators/slip_deg") / 8f, -1, 1);
        o[Ids.Ias] = N("sim/cockpit2/gauges/indicators/airspeed_kts_pilot");
        // True airspeed and groundspeed arrive in m/s. 50 m/s × 1.943844 ≈ 97.2 kt. A missing
        // value stays NaN through the multiply.
        o[Ids.Tas] = N("sim/flightmodel/position/true_airspeed") * MsToKt;
        o[Ids.Gs] = N("sim/flightmodel/position/groundspeed") * MsToKt;
        o[Ids.Alt] = N("sim/cockpit2/gauges/indicators/altitude_ft_pilot");
        o[Ids.Vs] = N("sim/flightmodel/position/vh_ind_fpm");
        o[Ids.Baro] = N("sim/cockpit2/gauges/actuators/barometer_setting_in_hg_pilot"); // inHg
        // display heading: AHARS, else the magnetic heading
        var gyro = N("sim/cockpit2/gauges/indicators/heading_AHARS_deg_mag_pilot");
        // Only when the AHARS heading is absent does the magnetic psi stand in, normalised through
        // Deg. A present AHARS value is used unchanged.
        o[Ids.Hdg] = float.IsNaN(gyro) ? Deg(N("sim/flightmodel/position/mag_psi")) : gyro;
        o[Ids.DgHdg] = N("sim/cockpit2/gauges/indicators/heading_vacuum_deg_mag_pilot");
        // Needs the converted groundspeed, so it must stay after the o[Ids.Gs] assignment.
        o[Ids.Trk] = MsfsMapping.Track(N("sim/cockpit2/gauges/indicators/ground_track_mag_pilot"), o[Ids.Gs]);
        o[Ids.SelHdg] = N("sim/cockpit2/autopilot/heading_dial_deg_mag_pilot");
        o[Ids.SelAlt] = N("sim/cockpit2/autopilot/altitude_dial_ft");
        o[Ids.SelSpd] = N("sim/cockpit2/autopilot/airspeed_dial_kts_mach");
        // Passes the body rates Q and R, bank phi and pitch theta, plus the turn-rate needle as
        // the fallback used by TurnRate when any attitude value is missing.
        o[Ids.TurnRate] = TurnRate(N("sim/flightmodel/position/Q"), N("sim/flightmodel/position/R"),
            N("sim/flightmodel/position/phi"), N("sim/flightmodel/position/theta"),
            N("sim/cockpit2/gauges/indicators/turn_rate_heading_deg_pilot"));

        // ─── HSI ─────────────────────────────────────────────────────────
        var gps = N("sim/cockpit2/radios/actuators/HSI_source_select_pilot") == 2f;
        var fromTo = N("sim/cockpit2/radios/indicators/hsi_flag_from_to_pilot");
        // HSI source 2 is treated as GPS throughout this class; any other value, missing included,
        // counts as the NAV path here.
        o[Ids.NavSrc] = !gps ? 1 : 0;                                     // navMode
        // nav1_frequency_hz holds 10 kHz units, so ×10 gives kHz: 10930 → 109300. IsLocalizer and
        // o[Ids.Nav1] both work on that scale.
        var nav1Khz = N("sim/cockpit2/radios/actuators/nav1_frequency_hz") * 10f;
        // A localizer is flagged only off GPS and only from NAV1's frequency, whatever receiver
        // the HSI otherwise follows.
        o[Ids.NavIsLoc] = !gps && IsLocalizer(nav1Khz) ? 1 : 0;
        // A missing flag or a 0 flag both mark the HSI as invalid; 1 or 2 mark it valid.
        o[Ids.NavValid] = float.IsNaN(fromTo) || fromTo == 0f ? 0 : 1;
        o[Ids.Crs] = N("sim/cockpit2/radios/actuators/hsi_obs_deg_mag_pilot"); // course
        o[Ids.Cdi] = N("sim/cockpit2/radios/indicators/hsi_hdef_dots_pilot"); // lateralCdi
        o[Ids.ToFrom] = fromTo; // toFrom
        // Valid only when the glideslope flag reads exactly 0. A missing flag is NaN, which is not
        // 0, so it gives 0.
        o[Ids.GsValid] = N("sim/cockpit2/radios/indicators/hsi_flag_glideslope_pilot") == 0 ? 1 : 0; // gsValid
        o[Ids.GsDev] = N("sim/cockpit2/radios/indicators/hsi_vdef_dots_pilot"); // gsCdi
        o[Ids.Dist] = N("sim/cockpit2/radios/indicators/hsi_dme_distance_nm_pilot"); // dme
        // X-Plane gives no ETE here, so it is always NaN.
        o[Ids.Ete] = float.NaN;

        // ─── Flight director ─────────────────────────────────────────────
        // FD "in use" = mode != 0
        o[Ids.FdOn] = N("sim/cockpit2/autopilot/flight_director_mode") >= 1 ? 1 : 0;
        o[Ids.FdPitch] = N("sim/cockpit2/autopilot/flight_director_pitch_deg");
        o[Ids.FdRoll] = N("sim/cockpit2/autopilot/flight_director_roll_deg");

        // 1 only when engine 0 is not running and the aircraft is not on the ground. Missing
        // datarefs read as false, so if both are absent Glide is 1.
        o[Ids.Glide] = Nf("sim/flightmodel/engine/ENGN_running[0]")
            || Nf("sim/flightmodel/failures/onground_any") ? 0 : 1;
        var numEng = N("sim/aircraft/engine/acf_num_engines");
        // A missing engine count gives false, so engine 1 gauges are blanked in Piston and Turbine
        // and the second tach is NaN.
        var twin = !float.IsNaN(numEng) && numEng >= 2;
        o[Ids.Engines] = numEng; // the actual engine count
        var eType = N("sim/aircraft/prop/acf_en_type[0]");
        // Engine type codes are folded into the snapshot's scale exactly as listed: 0 or 1 → 0, 2
        // or 8 → 5, 4 or 5 → 1, and any other code or a missing one → NaN.
        o[Ids.EngineType] = float.IsNaN(eType) ? float.NaN : (int)eType switch
        {
            0 or 1 => 0, 2 or 8 => 5, 4 or 5 => 1, _ => float.NaN
        };
        // NaN >= 1 is false, so a missing flag means not a helicopter. Every HeliOnly value and
        // RotorPct then give NaN.
        var heli = N("sim/aircraft2/metadata/is_helicopter") >= 1;
        o[Ids.Helicopter] = heli ? 1 : 0;
        // Design speeds outside 1–1000 exclusive, or missing ones, become NaN through Sane. Vr has
        // no source and is always NaN.
        o[Ids.DesignVs0] = Sane("sim/aircraft/view/acf_Vso");
        o[Ids.DesignVs1] = Sane("sim/aircraft/view/acf_Vs");
        o[Ids.DesignVc] = Sane("sim/aircraft/view/acf_Vno");
        o[Ids.DesignVr] = float.NaN;
        // Piston and Turbine read twin and, for Turbine, trqMax. Both locals must be assigned
        // before these calls.
        Piston(0, Ids.Man, Ids.Rpm, Ids.ChtAll, Ids.EgtAll, Ids.OilP, Ids.OilT, Ids.FuelP, Ids.FuelF);
        Piston(1, Ids.Man2, Ids.Rpm2, Ids.ChtAll2, Ids.EgtAll2, Ids.OilP2, Ids.OilT2, Ids.FuelP2, Ids.FuelF2);
        o[Ids.Tit] = float.NaN;
        // Torque is reported as a percentage of this maximum. A zero, negative or missing maximum
        // makes both torque outputs NaN.
        var trqMax = N("sim/aircraft/controls/acf_trq_max_eng");
        Turbine(0, Ids.N1, Ids.N2, Ids.Itt, Ids.Torque, Ids.PropRpm);
        Turbine(1, Ids.N1_2, Ids.N2_2, Ids.Itt2, Ids.Torque2, Ids.PropRpm2);
        // Uses the same rotor speed path that Build polls through RotorRef. Redline and helicopter
        // flag decide whether a percentage is produced at all.
        o[Ids.RotorRpm] = RotorPct(N(RotorRef), N("sim/aircraft/controls/acf_RSC_redline_prp"), heli);
        // Runs after both Piston and Turbine have written their values, so it sees this frame's
        // engine gauges.
        s.JetOnPistonPlaces();
        o[Ids.Vac] = N("sim/cockpit/misc/vacuum"); // inHg
        // fuel: XP quantities are KILOGRAMS, our snapshot US GALLONS
        o[Ids.FuelL] = N("sim/cockpit2/fuel/fuel_quantity[0]") / KgPerGal;
        o[Ids.FuelR] = N("sim/cockpit2/fuel/fuel_quantity[1]") / KgPerGal;
        o[Ids.Amps] = N("sim/cockpit2/electrical/battery_amps[0]");
        o[Ids.Volts] = N("sim/cockpit2/electrical/bus_volts[0]");
        o[Ids.Amps2] = N("sim/cockpit2/electrical/battery_amps[1]");
        o[Ids.GenAmps1] = N("sim/cockpit2/electrical/generator_amps[0]");
        o[Ids.GenAmps2] = N("sim/cockpit2/electrical/generator_amps[1]");
        o[Ids.CabinDiff] = N("sim/cockpit2/pressurization/indicators/pressure_diffential_psi");
        o[Ids.CabinRate] = N("sim/cockpit2/pressurization/indicators/cabin_vvi_fpm"); // fpm
        o[Ids.CabinAlt] = N("sim/cockpit2/pressurization/indicators/cabin_altitude_ft");
        // Example: 4448.22 N / 4.44822 = 1000 lb.
        o[Ids.Thrust] = N("sim/flightmodel/engine/POINT_thrust[0]") / NewtonsPerLbf; // lb
        // Example: 74570 W / 745.7 = 100 hp.
        o[Ids.EnginePower] = N("sim/flightmodel/engine/ENGN_power[0]") / WattsPerHp; // watts → horsepower
        o[Ids.Coolant] = float.NaN;
        o[Ids.Throttle] = Math.Clamp(N(ThrottleRef), 0, 1);
        // All transmission and rotor-system values below go through HeliOnly, which returns NaN on
        // fixed-wing aircraft whatever X-Plane reports.
        o[Ids.XmsnOilP] = HeliOnly(N("sim/cockpit2/transmissions/indicators/oil_pressure"));
        // Transmission oil temperature uses the engine oil maximum with a 160 threshold to decide
        // whether the value is already °F.
        o[Ids.XmsnOilT] = HeliOnly(TempF(N("sim/cockpit2/transmissions/indicators/oil_temperature"),
            N("sim/aircraft/engine/acf_max_OILT"), 160));
        o[Ids.RadioAlt] = N("sim/cockpit2/gauges/indicators/radio_altimeter_height_ft_pilot");
        // vz is negated so that a positive result means forward, then converted to knots; vx is
        // only converted.
        o[Ids.BodyFwd] = -N("sim/flightmodel/forces/vz_acf_axis") * MsToKt;
        o[Ids.BodyRight] = N("sim/flightmodel/forces/vx_acf_axis") * MsToKt;
        o[Ids.Collective] = HeliOnly(Math.Clamp(N(PropRef), 0, 1));
        o[Ids.Governor] = HeliOnly(Nf("sim/cockpit2/engine/actuators/governor_on[0]") ? 1 : 0);
        o[Ids.Clutch] = HeliOnly(Math.Clamp(N("sim/cockpit2/switches/clutch_ratio"), 0, 1));
        o[Ids.RotorBrake] = HeliOnly(Math.Clamp(N("sim/cockpit2/switches/rotor_brake_ratio"), 0, 1));
        o[Ids.Chip] = HeliOnly(Nf("sim/cockpit2/annunciators/chip_detect") ? 1 : 0);
        // Bit-style sum: low rotor gives 1 and high rotor adds 2, so both lit gives 3.
        o[Ids.RotorWarn] = HeliOnly((Nf("sim/cockpit2/annunciators/low_rotor") ? 1 : 0)
            + (Nf("sim/cockpit2/annunciators/high_rotor") ? 2 : 0));
        o[Ids.CarbTemp] = N("sim/cockpit2/engine/indicators/carburetor_temperature_C[0]");
        o[Ids.Com1] = N("sim/cockpit2/radios/actuators/com1_frequency_hz_833");
        o[Ids.Com1Sby] = N("sim/cockpit2/radios/actuators/com1_standby_frequency_hz_833");
        o[Ids.Com2] = N("sim/cockpit2/radios/actuators/com2_frequency_hz_833");
        o[Ids.Com2Sby] = N("sim/cockpit2/radios/actuators/com2_standby_frequency_hz_833");
        // Reuses the ×10 kHz value computed for the localizer test, so Nav1 and NavIsLoc agree.
        o[Ids.Nav1] = nav1Khz;
        // Standby and NAV2 frequencies use the same 10 kHz scaling: 11050 × 10 → 110500.
        o[Ids.Nav1Sby] = N("sim/cockpit2/radios/actuators/nav1_standby_frequency_hz") * 10f;
        o[Ids.Nav2] = N("sim/cockpit2/radios/actuators/nav2_frequency_hz") * 10f;
        o[Ids.Nav2Sby] = N("sim/cockpit2/radios/actuators/nav2_standby_frequency_hz") * 10f;
        o[Ids.Lat] = N("sim/flightmodel/position/latitude"); o[Ids.Lon] = N("sim/flightmodel/position/longitude");
        o[Ids.PlanActive] = 0;
        // No flight plan data comes from X-Plane here, so the plan is marked inactive and every
        // waypoint field is NaN.
        foreach (var i in new[] { Ids.WpNextLat, Ids.WpNextLon, Ids.WpPrevLat, Ids.WpPrevLon, Ids.Dtk, Ids.WpDist, Ids.WpEte }) { o[i] = float.NaN; }
        o[Ids.ZuluTime] = N("sim/time/zulu_time_sec");
        // The day count from local_date_days is shifted by one, so day 0 becomes 1. A missing
        // value stays NaN.
        o[Ids.ZuluDay] = N("sim/time/local_date_days") + 1;
        o[Ids.LocalTime] = N("sim/time/local_time_sec");

        // ─── gear & flaps ────────────────────────────────────────────────
        o[Ids.GearHandle] = Nf("sim/cockpit2/controls/gear_handle_down") ? 1 : 0;
        o[Ids.GearNose] = N("sim/flightmodel2/gear/deploy_ratio[0]");
        o[Ids.GearLeft] = N("sim/flightmodel2/gear/deploy_ratio[1]");
        o[Ids.GearRight] = N("sim/flightmodel2/gear/deploy_ratio[2]");
        o[Ids.GearRetractable] = Nf("sim/aircraft/gear/acf_gear_retract") ? 1 : 0;
        var detents = N("sim/aircraft/controls/acf_flap_detents");
        o[Ids.FlapsPositions] = detents;
        // The handle ratio is scaled by the detent count and rounded. Math.Round rounds halves to
        // even, so 0.5 × 3 = 1.5 → 2 and 0.5 × 5 = 2.5 → 2. A missing detent count gives NaN.
        o[Ids.FlapsIndex] = (float)Math.Round(N("sim/cockpit2/controls/flap_handle_deploy_ratio") * detents);
        o[Ids.FlapsAngle] = N("sim/flightmodel2/wing/flap1_deg[0]");

        // ─── trims ───────────────────────────────────────────────────────
        o[Ids.ElevTrim] = N("sim/cockpit2/controls/elevator_trim");
        o[Ids.RudderTrim] = N("sim/cockpit2/controls/rudder_trim");
        o[Ids.AileronTrim] = N("sim/cockpit2/controls/aileron_trim");

        // ─── NAV1 / NAV2 ─────────────────────────────────────────────────
        foreach (var (n, hdef, flag, valid, obs, hasDme, dme, obsCopy, bearing) in new[]
                 {
                     (1, Ids.Nav1Cdi, Ids.Nav1ToFrom, Ids.Nav1Valid, Ids.Nav1Obs, Ids.Nav1HasDme, Ids.Nav1Dme, MsfsMapping.NavObsId, MsfsMapping.NavRadialId),
                     (2, Ids.Nav2Cdi, Ids.Nav2ToFrom, Ids.Nav2Valid, Ids.Nav2Obs, Ids.Nav2HasDme, Ids.Nav2Dme, MsfsMapping.Nav2ObsId, MsfsMapping.Nav2RadialId),
                 })
        {
            // The same block runs for NAV1 and NAV2, with n composed into the dataref paths and
            // the tuple giving each receiver's target ids.
            var navFlag = N($"sim/cockpit2/radios/indicators/nav{n}_flag_from_to_pilot");
            o[hdef] = N($"sim/cockpit2/radios/indicators/nav{n}_hdef_dots_pilot");
            o[flag] = navFlag;
            o[valid] = float.IsNaN(navFlag) || navFlag == 0f ? 0 : 1;
            // The OBS course goes to both the receiver's own id and the MsfsMapping OBS id in one
            // chained assignment.
            o[obs] = o[obsCopy] = N($"sim/cockpit2/radios/actuators/nav{n}_obs_deg_mag_pilot");
            var dmeOn = Nf($"sim/cockpit2/radios/indicators/nav{n}_has_dme");
            o[hasDme] = dmeOn ? 1 : 0;
            // Distance is published only when the receiver reports DME; otherwise it is NaN even
            // if a distance value is cached.
            o[dme] = dmeOn ? N($"sim/cockpit2/radios/indicators/nav{n}_dme_distance_nm") : float.NaN;
            // The bearing is turned by 180° and wrapped, e.g. 90 → 270 and 200 → 20.
            o[bearing] = Deg(N($"sim/cockpit2/radios/indicators/nav{n}_bearing_deg_mag") + 180f);
        }
        o[Ids.GpsCdi] = N("sim/cockpit2/radios/indicators/gps_hdef_dots_pilot");

        // ─── fixed extras ────────────────────────────────────────────────
        o[Ids.Oat] = N("sim/cockpit2/temperature/outside_air_temp_degc");
        o[Ids.OnGround] = Nf("sim/flightmodel/failures/onground_any") ? 1 : 0;
        var tt = N("sim/time/hobbs_time");
        // Hobbs seconds to hours, e.g. 7200 → 2. Negative or missing gives NaN.
        o[Ids.TachHours] = tt >= 0 ? tt / 3600f : float.NaN; // s → h
        // The second tach shows the same hobbs hours, but only on twins.
        o[Ids.TachHours2] = twin && tt >= 0 ? tt / 3600f : float.NaN;
        // Elevation comes in metres: 1000 m × 3.28084 ≈ 3281 ft.
        o[Ids.TrueAlt] = N("sim/flightmodel/position/elevation") * MToFt; // m → ft
        o[Ids.PressAlt] = N("sim/flightmodel2/position/pressure_altitude");
        o[Ids.XpdrCode] = N("sim/cockpit2/radios/actuators/transponder_code");
        // X-Plane mode codes are remapped through XpdrModeToMsfs. Codes outside 0–5, or a missing
        // code, give NaN.
        o[Ids.XpdrMode] = XpdrModeToMsfs(N("sim/cockpit2/radios/actuators/transponder_mode"));
        o[Ids.XpdrIdent] = Nf("sim/cockpit2/radios/indicators/transponder_id") ? 1 : 0;
        var audio = N("sim/cockpit2/radios/actuators/audio_com_selection");
        // Audio selection 6 marks COM1 as the mic (1), 7 marks COM2 (2), and anything else,
        // missing included, gives 0. These match the values COM1/COM2_TRANSMIT_SELECT write in
        // Translate.
        o[Ids.ComMic] = audio == 6 ? 1 : audio == 7 ? 2 : 0;
        o[Ids.Com1Receive] = Nf("sim/cockpit2/radios/actuators/audio_selection_com1") ? 1 : 0;
        o[Ids.Com2Receive] = Nf("sim/cockpit2/radios/actuators/audio_selection_com2") ? 1 : 0;

        // ─── autopilot annunciators ──────────────────────────────────────
        var ap = 0;
        // Each Bit call ORs one flag into the captured local ap, so every call must come before ap
        // is stored in ApModes.
        Bit(ApBit.Ap, Nf("sim/cockpit2/autopilot/servos_on"));
        Bit(ApBit.Fd, N("sim/cockpit2/autopilot/flight_director_mode") >= 1f);
        Bit(ApBit.Yd, Nf("sim/cockpit2/switches/yaw_damper_on"));
        Bit(ApBit.Hdg, ApStatus("heading_status"));
        Bit(ApBit.Nav, ApStatus("nav_status"));
        Bit(ApBit.Apr, ApStatus("approach_status"));
        Bit(ApBit.Bc, ApStatus("backcourse_status"));
        Bit(ApBit.Alt, ApStatus("altitude_hold_status"));
        Bit(ApBit.Vs, ApStatus("vvi_status"));
        Bit(ApBit.Flc, ApStatus("speed_status"));
        Bit(ApBit.Lvl, ApStatus("roll_status"));
        Bit(ApBit.Gs, ApStatus("glideslope_status"));
        // The mask is the OR of 1 << each lit ApBit, e.g. bits 0 and 3 lit → 9.
        o[Ids.ApModes] = ap;
        o[Ids.ApVs] = N("sim/cockpit2/autopilot/vvi_dial_fpm");
        // Only one marker is reported, checked outer, middle, inner in that order, so if several
        // are lit the outer wins.
        o[Ids.Marker] = Nf("sim/cockpit2/radios/indicators/outer_marker_lit") ? 1
            : Nf("sim/cockpit2/radios/indicators/middle_marker_lit") ? 2
            : Nf("sim/cockpit2/radios/indicators/inner_marker_lit") ? 3 : 0;

        // ─── audio panel ─────────────────────────────────────────────────
        var listen = 0;
        foreach (var (bit, name) in new[]
                 {
                     (AudioBit.Nav1, "audio_selection_nav1"), (AudioBit.Nav2, "audio_selection_nav2"),
                     (AudioBit.Dme, "audio_dme_enabled"), (AudioBit.Adf, "audio_selection_adf1"),
                     (AudioBit.Mkr, "audio_marker_enabled"),
                 })
        {
            // All the audio switches share one path prefix. Each one that is on sets its AudioBit
            // in listen, the same way Bit builds ap.
            if (Nf("sim/cockpit2/radios/actuators/" + name))
            {
                listen |= 1 << (int)bit;
            }
        }
        o[Ids.AudioKeys] = listen;

        // ─── ADF, compass, wind ──────────────────────────────────────────
        o[Ids.AdfActive] = N("sim/cockpit2/radios/actuators/adf1_frequency_hz");
        o[Ids.AdfStby] = N("sim/cockpit2/radios/actuators/adf1_standby_frequency_hz");
        o[Ids.AdfBearing] = N("sim/cockpit2/radios/indicators/adf1_relative_bearing_deg");
        // Depends on AdfActive being written on the line before. A zero or missing frequency
        // counts as invalid.
        o[Ids.AdfValid] = o[Ids.AdfActive] > 0f ? 1 : 0;
        o[Ids.Compass] = N("sim/cockpit2/gauges/indicators/compass_heading_deg_mag");
        o[Ids.Aoa] = N("sim/flightmodel2/misc/AoA_angle_degrees");
        o[Ids.StallAoa] = N("sim/aircraft/overflow/acf_stall_warn_alpha");
        // The sign of X-Plane's magnetic variation is flipped before it is stored and before it is
        // applied to the wind.
        var magVar = -N("sim/flightmodel/position/magnetic_variation");
        o[Ids.MagVar] = magVar;
        // The wind heading is shifted by the flipped variation and wrapped. For example, a wind of
        // 350 with a dataref variation of -10 gives magVar 10 → 360 → 0.
        o[Ids.WindDir] = Deg(N("sim/cockpit2/gauges/indicators/wind_heading_deg_mag") + magVar);
        o[Ids.WindSpd] = N("sim/cockpit2/gauges/indicators/wind_speed_kts");

        // ─── switches ────────────────────────────────────────────────────
        o[Ids.Battery] = Nf("sim/cockpit2/electrical/battery_on[0]") ? 1 : 0;
        o[Ids.AvionicsSwitch] = Nf("sim/cockpit2/switches/avionics_power_on") ? 1 : 0;
        // Reuses the bus voltage in o[Ids.Volts] while avionics power is on, and gives 0 when it is off.
        o[Ids.AvionicsBus] = Nf("sim/cockpit2/switches/avionics_power_on") ? o[Ids.Volts] : 0f;
        o[Ids.LightBeacon] = Nf("sim/cockpit2/switches/beacon_on") ? 1 : 0;
        o[Ids.LightNav] = Nf("sim/cockpit2/switches/navigation_lights_on") ? 1 : 0;
        o[Ids.LightStrobe] = Nf("sim/cockpit2/switches/strobe_lights_on") ? 1 : 0;
        o[Ids.LightLanding] = Nf("sim/cockpit2/switches/landing_lights_on") ? 1 : 0;
        o[Ids.LightTaxi] = Nf("sim/cockpit2/switches/taxi_light_on") ? 1 : 0;
        // The parking brake reads as set only above half travel. Carb heat uses the same 0.5
        // cut-off.
        o[Ids.ParkingBrake] = N("sim/cockpit2/controls/parking_brake_ratio") > 0.5f ? 1 : 0;
        o[Ids.FuelPump] = Nf("sim/cockpit2/engine/actuators/fuel_pump_on[0]") ? 1 : 0;
        o[Ids.Mixture] = Math.Clamp(N("sim/cockpit2/engine/actuators/mixture_ratio[0]"), 0, 1);
        // Selector positions 0, 1, 3 and 4 become 0, 1, 3 and 2. Any other value becomes NaN.
        o[Ids.FuelSelector] = FuelSelectorFromXp(N(FuelSelectorRef));
        o[Ids.FuelShutoff] = Nf(FuelShutoffRef) ? 1 : 0;
        o[Ids.PropLever] = Math.Clamp(N(PropRef), 0, 1);
        o[Ids.CowlFlaps] = Math.Clamp(N(CowlRef), 0, 1);
        // The ignition key position is clamped to 0–4; 4 is the value MAGNETO1_START writes in
        // Translate.
        o[Ids.Magnetos] = Math.Clamp(N("sim/cockpit2/engine/actuators/ignition_key[0]"), 0, 4);
        o[Ids.PitotHeat] = Nf("sim/cockpit2/ice/ice_pitot_heat_on_pilot") ? 1 : 0;
        o[Ids.CarbHeat] = N("sim/cockpit2/engine/actuators/carb_heat_ratio[0]") > 0.5f ? 1 : 0;
        o[Ids.Alternator] = Nf("sim/cockpit2/electrical/generator_on[0]") ? 1 : 0;
        o[Ids.Alternator2] = Nf("sim/cockpit2/electrical/generator_on[1]") ? 1 : 0;

        // doors: 1 = a cabin door or the canopy open, +2 = the baggage door open
        var door = N("sim/flightmodel2/misc/door_open_ratio[0]");
        // NaN only when door 0 itself is missing. Otherwise, for example, door 0 at 0.5 and door 2
        // at 0.1 give 1 + 2 = 3. Openings up to 0.05 count as closed.
        o[Ids.Doors] = float.IsNaN(door) ? float.NaN
            : (door > 0.05f || N("sim/flightmodel2/misc/door_open_ratio[1]") > 0.05f
               || N("sim/flightmodel2/misc/canopy_open_ratio") > 0.05f ? 1 : 0)
              + (N("sim/flightmodel2/misc/door_open_ratio[2]") > 0.05f ? 2 : 0);

        // Every reader goes through here, and a path absent from the cache gives NaN rather than
        // an exception.
        float N(string p) => r.TryGetValue(p, out var v) ? v : float.NaN;

        // On means present and nonzero, so both a missing path and an exact 0 read as off.
        bool Nf(string p)
        {
            var v = N(p);
            return !float.IsNaN(v) && v != 0f;
        }

        // a V-speed only when it is plausible
        float Sane(string p)
        {
            var v = N(p);
            // Strict bounds: exactly 1 or 1000 are rejected, as is NaN.
            return v > 1f && v < 1000f ? v : float.NaN;
        }

        // Captures heli, which is set earlier in ToInstrument, so this must only be called after
        // that assignment.
        float HeliOnly(float v) => heli ? v : float.NaN;

        // Any status of 1 or more counts as active. The prefix is added here, so callers pass only
        // the last path segment.
        bool ApStatus(string p) => N("sim/cockpit2/autopilot/" + p) >= 1f;

        // Adds nothing when off, so the mask only ever gains bits.
        void Bit(ApBit b, bool on)
        {
            if (on)
            {
                ap |= 1 << (int)b;
            }
        }

        // piston gauges; engine 1 only on twins
        void Piston(int e, int man, int rpm, int cht, int egt, int oilP, int oilT, int fuelP, int fuelF)
        {
            // Engine 0 is always read; engine 1 only on twins. The non-short-circuit | gives the
            // same result as || for these two bools.
            var on = e == 0 | twin;
            // When the engine is off, every indicator read becomes NaN without touching the cache.
            float Eng(string name) => on ? N($"sim/cockpit2/engine/indicators/{name}[{e}]") : float.NaN;

            o[man] = Eng("MPR_in_hg");
            o[rpm] = Eng("engine_speed_rpm");
            float c;
            // The flightmodel2 CHT is preferred when present and nonzero, and always converted to
            // °F. Otherwise the indicator value is converted unless the aircraft's maximum CHT is
            // above 300, in which case it is kept as °F.
            o[cht] = Cel(on ? N($"sim/flightmodel2/engines/CHT_deg_cel[{e}]") : float.NaN, out c)
                ? CToF(c)
                : TempF(Eng("CHT_deg_C"), N("sim/aircraft/engine/acf_max_CHT"), 300f);
            o[egt] = Cel(on ? N($"sim/flightmodel2/engines/EGT_deg_cel[{e}]") : float.NaN, out c)
                ? CToF(c)
                : TempF(Eng("EGT_deg_C"), N("sim/aircraft/engine/acf_max_EGT"), 1100f);
            o[oilP] = Eng("oil_pressure_psi");
            // Oil temperature has only the indicator source, with 160 as the °F threshold on the
            // maximum oil temperature.
            o[oilT] = TempF(Eng("oil_temperature_deg_C"), N("sim/aircraft/engine/acf_max_OILT"), 160f);
            o[fuelP] = Eng("fuel_pressure_psi");
            // Example: 0.01 kg/s × 3600 = 36 kg/h, / 2.72155 ≈ 13.2 gal/h.
            o[fuelF] = Eng("fuel_flow_kg_sec") * 3600f / KgPerGal; // kg/s → gal/h
        }

        // turbine gauges; engine 1 only on twins
        void Turbine(int e, int n1, int n2, int itt, int trq, int prop)
        {
            var on = e == 0 | twin;
            float Eng(string name) => on ? N($"sim/cockpit2/engine/indicators/{name}[{e}]") : float.NaN;

            o[n1] = Eng("N1_percent");
            o[n2] = Eng("N2_percent");
            // ITT prefers the flightmodel2 reading and keeps it in °C, unlike CHT and EGT, which
            // Piston converts to °F. It falls back to the indicator's ITT_deg_C.
            o[itt] = Cel(on ? N($"sim/flightmodel2/engines/ITT_deg_cel[{e}]") : float.NaN, out var c)
                ? c
                : Eng("ITT_deg_C");
            // Torque as a percentage of the aircraft's maximum: 900 N·m against a 1200 N·m max →
            // 75 %.
            o[trq] = trqMax > 0f ? Eng("torque_n_mtr") / trqMax * 100f : float.NaN;
            o[prop] = Eng("prop_speed_rpm");
        }
    }

    // X-Plane fuel tank selector → MSFS's fuel selector: OFF 0 · LEFT 1 · ALL 2 · RIGHT 3.
    public static float FuelSelectorFromXp(float v) => float.IsNaN(v) ? float.NaN
        : (int)Math.Round(v) switch { 0 => 0, 1 => 1, 3 => 3, 4 => 2, _ => float.NaN };

    /// <summary>TURN RATE (deg/s) from X-Plane's body rates; falls back to the turn-rate needle
    /// when the attitude values are missing.</summary>
    public static float TurnRate(float q, float r, float phi, float theta, float needle)
    {
        // If any attitude value is missing, the needle reading is divided by ten, e.g. 30 → 3. If
        // the needle is missing too, the result is NaN.
        if (float.IsNaN(q) || float.IsNaN(r) || float.IsNaN(phi) || float.IsNaN(theta))
        {
            return float.IsNaN(needle) ? float.NaN : needle / 10f;
        }
        // Body rates and angles are combined in double precision, with degrees converted to
        // radians here.
        const double D = Math.PI / 180.0;
        var p = phi * D;
        var c = Math.Cos(theta * D);
        // Heading rate from the Euler kinematics, (q·sin φ + r·cos φ)/cos θ. Near ±90° pitch,
        // where cos θ < 0.1, the raw yaw rate r is returned instead of dividing by a tiny number.
        // Example: q 0, r 3, φ 0, θ 0 → 3.
        return c < 0.1 ? r : (float)((q * Math.Sin(p) + r * Math.Cos(p)) / c);
    }

    /// <summary>One resolved write: an XPLMCommandOnce (<see cref="Command"/>) or a dataref set
    /// (<see cref="Dataref"/>); <see cref="Hold"/> true/false = the command's BEGIN/END.</summary>
    public sealed record XpOut(string? Command, string? Dataref = null, float Value = 0,
        bool? Hold = null);

    /// <summary>
    /// A command-only entry: Dataref null and Hold null, which the XpOut summary treats as a single
    /// XPLMCommandOnce.
    /// </summary>
    private static XpOut Cmd(string c) => new(c);
    /// <summary>
    /// A dataref write: Command null and Hold null.
    /// </summary>
    private static XpOut Set(string dataref, float v) => new(null, dataref, v);

    /// <summary>instrument action → the X-Plane writes/commands it implies. Empty list = cannot
    /// drive it on this sim.</summary>
    public static List<XpOut> Translate(SimAction a, IReadOnlyDictionary<string, float> raw)
    {
        // Unlike N in ToInstrument, a missing path reads as 0 here, so toggles and comparisons
        // treat an unknown state as off or zero.
        float Raw(string p) => raw.TryGetValue(p, out var v) ? v : 0f; // pre-write value
        // Writes 1 when the cached value is 0 or missing, otherwise 0, so the direction depends on
        // the value cached before the write.
        XpOut Toggle(string p) => Set(p, Raw(p) == 0 ? 1 : 0);
        // Signed reading of the event data, used where values can be negative (the VS dial and the
        // trims). Other arms use the unsigned a.Data.
        var d = (int)a.Data; // signed view of the event data
        // The transponder SimVar is checked before the general SetVar handling, so it is never
        // caught by the empty-list return below.
        if (a.SetVar == "TRANSPONDER STATE:1")
        {
            return [Set("sim/cockpit2/radios/actuators/transponder_mode", XpdrModeFromMsfs(a.Data))];
        }
        // Any SetVar beginning with "FUEL TANK" is handled here. Unknown tank names return empty,
        // and a known one writes that tank index's mass in kg: 10 gal × 2.72155 ≈ 27.2 kg.
        if (a.SetVar != null && a.SetVar.StartsWith("FUEL TANK"))
        {
            // The tank's position in MsfsMapping.TankVars is used directly as the m_fuel array
            // index.
            var ti = Array.IndexOf(MsfsMapping.TankVars, a.SetVar);
            return ti < 0 ? [] : [Set($"sim/flightmodel/weight/m_fuel[{ti}]", a.Data * KgPerGal)];
        }
        // Past the two handled SetVar forms, any SetVar ends here, so events are matched only for
        // actions with no SetVar.
        if (a.SetVar != null)
        {
            return []; // unknown/un-modelled SetVar: nothing reaches X-Plane on this key
        }
        // List order is the order the writes are produced. The barometer takes a.Data / 16 /
        // 33.8639, so 16208 → 1013 → 29.91 inHg. COM Hz / 1000 gives 121500000 → 121500; NAV Hz /
        // 10000 gives 110500000 → 11050. Axis values / 16383 map 8191 → 0.5, and the signed trims
        // reach -1. VOR1_SET also moves the HSI course when the HSI source is 0, and VOR2_SET when
        // it is 1. Gyro drift repeats its command max(1, Data) times. Magneto positions release
        // the held starter before setting the key. Unknown events return an empty list.
        return a.Event switch
        {
            // ─── instrumentation ─────────────────────────────────────────
            "KOHLSMAN_SET" => [Set("sim/cockpit2/gauges/actuators/barometer_setting_in_hg_pilot", a.Data / 16f / 33.8639f)],
            "HEADING_BUG_SET" => [Set("sim/cockpit2/autopilot/heading_dial_deg_mag_pilot", a.Data)],
            "HEADING_BUG_SYNC" => [Cmd("sim/instruments/DG_sync_mag"), Set("sim/cockpit2/autopilot/heading_dial_deg_mag_pilot", a.Data)],
            "AP_ALT_VAR_SET_ENGLISH" => [Set("sim/cockpit2/autopilot/altitude_dial_ft", a.Data)],
            "AP_SPD_VAR_SET" => [Set("sim/cockpit2/autopilot/airspeed_dial_kts_mach", a.Data)],
            "AP_VS_VAR_SET_ENGLISH" => [Set("sim/cockpit2/autopilot/vvi_dial_fpm", d)],

            // ─── NAV / GPS ───────────────────────────────────────────────
            // the HSI course follows the OBS of the NAV receiver it shows
            "VOR1_SET" => Raw("sim/cockpit2/radios/actuators/HSI_source_select_pilot") != 0
                ? [Set("sim/cockpit2/radios/actuators/nav1_obs_deg_mag_pilot", a.Data)]
                : [Set("sim/cockpit2/radios/actuators/nav1_obs_deg_mag_pilot", a.Data),
                   Set("sim/cockpit2/radios/actuators/hsi_obs_deg_mag_pilot", a.Data)],
            "VOR2_SET" => Raw("sim/cockpit2/radios/actuators/HSI_source_select_pilot") != 1
                ? [Set("sim/cockpit2/radios/actuators/nav2_obs_deg_mag_pilot", a.Data)]
                : [Set("sim/cockpit2/radios/actuators/nav2_obs_deg_mag_pilot", a.Data),
                   Set("sim/cockpit2/radios/actuators/hsi_obs_deg_mag_pilot", a.Data)],

            // ─── radios ──────────────────────────────────────────────────
            "COM_STBY_RADIO_SET_HZ" => [Set("sim/cockpit2/radios/actuators/com1_standby_frequency_hz_833", a.Data / 1000f)],
            "COM2_STBY_RADIO_SET_HZ" => [Set("sim/cockpit2/radios/actuators/com2_standby_frequency_hz_833", a.Data / 1000f)],
            "NAV1_STBY_SET_HZ" => [Set("sim/cockpit2/radios/actuators/nav1_standby_frequency_hz", a.Data / 10000f)], // NAV is 10 kHz units
            "NAV2_STBY_SET_HZ" => [Set("sim/cockpit2/radios/actuators/nav2_standby_frequency_hz", a.Data / 10000f)], // NAV is 10 kHz units
            "COM_STBY_RADIO_SWAP" => [Cmd("sim/radios/com1_standy_flip")],
            "COM2_RADIO_SWAP" => [Cmd("sim/radios/com2_standy_flip")],
            "NAV1_RADIO_SWAP" => [Cmd("sim/radios/nav1_standy_flip")],
            "NAV2_RADIO_SWAP" => [Cmd("sim/radios/nav2_standy_flip")],
            "ADF1_RADIO_SWAP" => [Cmd("sim/radios/adf1_standy_flip")],
            "ADF_STBY_SET" => [Set("sim/cockpit2/radios/actuators/adf1_standby_frequency_hz", FromBcd(a.Data) / 1000f)],
            "GPS_OBS_SET" => [Set("sim/cockpit2/radios/actuators/gps_course_degtm", a.Data % 360)],

            // ─── Annunciator test ────────────────────────────────────────
            "ANNUNCIATOR_TEST" => [new XpOut("sim/annunciator/test_all_annunciators", null, 0f, a.Data != 0)],

            // ─── heading gyro ────────────────────────────────────────────
            "GYRO_DRIFT_INC" => Enumerable.Repeat(Cmd("sim/instruments/DG_sync_up"), (int)Math.Max(1u, a.Data)).ToList(),
            "GYRO_DRIFT_DEC" => Enumerable.Repeat(Cmd("sim/instruments/DG_sync_down"), (int)Math.Max(1u, a.Data)).ToList(),
            "HEADING_GYRO_SET" => [Cmd("sim/instruments/DG_sync_mag")],

            // ─── fuel selector (X-Plane: 0 off · 1 left · 3 right · 4 both) ─
            "FUEL_SELECTOR_OFF" => [Set(FuelSelectorRef, 0f)],
            "FUEL_SELECTOR_LEFT" => [Set(FuelSelectorRef, 1f)],
            "FUEL_SELECTOR_ALL" => [Set(FuelSelectorRef, 4f)],
            "FUEL_SELECTOR_RIGHT" => [Set(FuelSelectorRef, 3f)],

            // ─── switches ────────────────────────────────────────────────
            "TOGGLE_MASTER_BATTERY" => [Set("sim/cockpit2/electrical/battery_on[0]", a.Data)],
            "TOGGLE_MASTER_ALTERNATOR" => [Set("sim/cockpit2/electrical/generator_on[0]", a.Data)],
            "TOGGLE_ALTERNATOR1" => [Set("sim/cockpit2/electrical/generator_on[0]", a.Data)],
            "TOGGLE_ALTERNATOR2" => [Set("sim/cockpit2/electrical/generator_on[1]", a.Data)],
            "TOGGLE_ELECT_FUEL_PUMP1" => [Set("sim/cockpit2/engine/actuators/fuel_pump_on[0]", a.Data)],
            "TOGGLE_BEACON_LIGHTS" => [Set("sim/cockpit2/switches/beacon_on", a.Data)],
            "LANDING_LIGHTS_TOGGLE" => [Set("sim/cockpit2/switches/landing_lights_on", a.Data)],
            "TOGGLE_TAXI_LIGHTS" => [Set("sim/cockpit2/switches/taxi_light_on", a.Data)],
            "TOGGLE_NAV_LIGHTS" => [Set("sim/cockpit2/switches/navigation_lights_on", a.Data)],
            "STROBES_TOGGLE" => [Set("sim/cockpit2/switches/strobe_lights_on", a.Data)],
            "PITOT_HEAT_TOGGLE" => [Set("sim/cockpit2/ice/ice_pitot_heat_on_pilot", a.Data)],
            "TOGGLE_AVIONICS_MASTER" => [Set("sim/cockpit2/switches/avionics_power_on", a.Data)],
            "PARKING_BRAKES" => [Set("sim/cockpit2/controls/parking_brake_ratio", a.Data)],
            "ANTI_ICE_TOGGLE_ENG1" => [Set("sim/cockpit2/engine/actuators/carb_heat_ratio[0]", a.Data)],

            // ─── engine start ────────────────────────────────────────────
            // leaving START releases the held starter command first
            "MAGNETO1_OFF" or "MAGNETO1_RIGHT" or "MAGNETO1_LEFT" or "MAGNETO1_BOTH" =>
                [new XpOut("sim/starters/engage_starter_1", null, 0f, false),
                 Set("sim/cockpit2/engine/actuators/ignition_key[0]", a.Data)],
            "MAGNETO1_START" => [Set("sim/cockpit2/engine/actuators/ignition_key[0]", 4f),
                                 new XpOut("sim/starters/engage_starter_1", null, 0f, true)],
            "ENGINE_MASTER_1_SET" => [Set("sim/cockpit2/engine/actuators/mixture_ratio[0]", a.Data != 0 ? 1 : 0)],
            "SET_STARTER1_HELD" => [new XpOut("sim/starters/engage_starter_1", null, 0f, a.Data != 0)],
            "TOGGLE_FUEL_VALVE_ENG1" => [Cmd(Raw(FuelShutoffRef) != 0 ? "sim/fuel/fuel_firewall_valve_lft_open" : "sim/fuel/fuel_firewall_valve_lft_closed")],

            // ─── controls (axis values are 0..16383) ─────────────────────
            "GEAR_TOGGLE" => [Cmd("sim/flight_controls/landing_gear_toggle")],
            "FLAPS_SET" => [Set("sim/cockpit2/controls/flap_ratio", a.Data / 16383f)],
            "ELEVATOR_TRIM_SET" => [Set("sim/cockpit2/controls/elevator_trim", d / 16383f)],
            "RUDDER_TRIM_SET" => [Set("sim/cockpit2/controls/rudder_trim", d / 16383f)],
            "PROP_PITCH1_SET" => [Set(PropRef, a.Data / 16383f)],
            "COWLFLAP1_SET" => [Set(CowlRef, a.Data / 16383f)],
            "THROTTLE1_SET" => [Set(ThrottleRef, a.Data / 16383f)],

            // ─── transponder ─────────────────────────────────────────────
            "XPNDR_SET" => [Set("sim/cockpit2/radios/actuators/transponder_code", MsfsMapping.XpdrDigits((int)a.Data))],
            "XPNDR_IDENT_ON" => [Cmd("sim/transponder/transponder_ident")],

            // ─── audio panel ─────────────────────────────────────────────
            "COM1_TRANSMIT_SELECT" => [Set("sim/cockpit2/radios/actuators/audio_com_selection", 6)],
            "COM2_TRANSMIT_SELECT" => [Set("sim/cockpit2/radios/actuators/audio_com_selection", 7)],
            "COM1_RECEIVE_SELECT" => [Set("sim/cockpit2/radios/actuators/audio_selection_com1", a.Data)],
            "COM2_RECEIVE_SELECT" => [Set("sim/cockpit2/radios/actuators/audio_selection_com2", a.Data)],

            // ─── autopilot ───────────────────────────────────────────────
            "AP_MASTER" => [Cmd("sim/autopilot/servos_toggle")],
            "TOGGLE_FLIGHT_DIRECTOR" => [Cmd("sim/autopilot/fdir_toggle")],
            "YAW_DAMPER_TOGGLE" => [Cmd("sim/systems/yaw_damper_toggle")],
            "AP_PANEL_HEADING_HOLD" => [Cmd("sim/autopilot/heading")],
            "AP_NAV1_HOLD" => [Cmd("sim/autopilot/NAV")],
            "AP_APR_HOLD" => [Cmd("sim/autopilot/approach")],
            "AP_BC_HOLD" => [Cmd("sim/autopilot/back_course")],
            "AP_ALT_HOLD" => [Cmd("sim/autopilot/altitude_hold")],
            "AP_PANEL_VS_HOLD" => [Cmd("sim/autopilot/vertical_speed")],
            "FLIGHT_LEVEL_CHANGE" => [Cmd("sim/autopilot/level_change")],
            "AP_WING_LEVELER" => [Cmd("sim/autopilot/wing_leveler")],
            "AP_PITCH_REF_INC_UP" => [Cmd("sim/autopilot/nose_up")],
            "AP_PITCH_REF_INC_DN" => [Cmd("sim/autopilot/nose_down")],

            // ─── ident audio toggles ─────────────────────────────────────
            "RADIO_VOR1_IDENT_TOGGLE" => [Toggle("sim/cockpit2/radios/actuators/audio_selection_nav1")],
            "RADIO_VOR2_IDENT_TOGGLE" => [Toggle("sim/cockpit2/radios/actuators/audio_selection_nav2")],
            "RADIO_DME1_IDENT_TOGGLE" => [Toggle("sim/cockpit2/radios/actuators/audio_dme_enabled")],
            "RADIO_ADF_IDENT_TOGGLE" => [Toggle("sim/cockpit2/radios/actuators/audio_selection_adf1")],
            "MARKER_SOUND_TOGGLE" => [Toggle("sim/cockpit2/radios/actuators/audio_marker_enabled")],
            "TOGGLE_GPS_DRIVES_NAV1" => [Set("sim/cockpit2/radios/actuators/HSI_source_select_pilot",
                Raw("sim/cockpit2/radios/actuators/HSI_source_select_pilot") == 2f ? 0 : 2)],
            _ => [],
        };
    }

    /// <summary>Packed BCD (eight nibbles) → its decimal value.</summary>
    public static long FromBcd(uint bcd)
    {
        // value collects the decimal result, and scale is the power of ten for the current nibble.
        long value = 0, scale = 1;
        // Exactly eight nibbles are read, covering all 32 bits of the uint.
        for (var i = 0; i < 8; i++)
        {
            // The low nibble is added at its decimal weight. A nibble above 9 is not rejected and
            // adds its own value, so 0xA → 10.
            value += (bcd & 15u) * scale;
            // Shifts the next nibble down into the low four bits.
            bcd >>= 4;
            // The next nibble weighs ten times more. After eight rounds scale reaches 10^8, which
            // fits easily in a long.
            scale *= 10;
        }
        // Example: 0x1234 → 4 + 30 + 200 + 1000 = 1234. In ADF_STBY_SET, 0x3500 → 3500, then /
        // 1000 → 3.5.
        return value;
    }
}
