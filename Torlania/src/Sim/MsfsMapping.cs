/*
 * Turns one sample of simulator variables into the instrument value map of a SimSnapshot. Vars
 * lists each variable's name and units in the order the sample array is read, and the enum V names
 * each position; the static constructor stops the class from loading if the two differ in length.
 * ToInstrument reads that array by V and converts signs, scales and units. It packs flags into bit
 * masks and writes NaN where a value has no meaning, such as flight-plan legs with no active plan
 * or a second engine on a single-engine aircraft. The other tables and helpers read further
 * variables by value id, pick a bus voltage, build a door mask, and convert transponder codes and
 * frequencies between decimal and one-digit-per-nibble form.
 */
namespace Torlania.Sim;

public static class MsfsMapping
{
    // Value ids outside the instrument table for the NAV radial and OBS pairs.
    public const int NavRadialId = 1000;
    public const int NavObsId = 1001;
    /// <summary>
    /// ToInstrument writes the NAV2 pair near its end, from NAV OBS:2 and NAV RADIAL:2; the NAV2
    /// OBS is also written under Ids.Nav2Obs.
    /// </summary>
    public const int Nav2ObsId = 1002;
    public const int Nav2RadialId = 1003;

    // GPS groundspeed below this discards Track.
    public const float MinTrackKt = 3f;

    // Aux slot, ident var and optional type var per tuned station.
    public static readonly (int Slot, string Ident, string? Type)[] Stations =
    {
        (Ids.Com1Station, "COM ACTIVE FREQ IDENT:1", "COM ACTIVE FREQ TYPE:1"),
        (Ids.Com2Station, "COM ACTIVE FREQ IDENT:2", "COM ACTIVE FREQ TYPE:2"),
        (Ids.Nav1Station, "NAV IDENT:1", null),
        (Ids.Nav2Station, "NAV IDENT:2", null),
    };

    // Index in this array is the V value; keep the two in step.
    public static readonly Var[] Vars =
    {
        // --- Attitude / speeds ---
        new("ATTITUDE INDICATOR PITCH DEGREES", "degrees"),
        new("ATTITUDE INDICATOR BANK DEGREES", "degrees"),
        new("TURN COORDINATOR BALL", "position"),
        new("AIRSPEED INDICATED", "knots"),
        new("AIRSPEED TRUE", "knots"),
        new("GPS GROUND SPEED", "knots"),
        // --- Altitude / direction ---
        new("INDICATED ALTITUDE", "feet"),
        new("VERTICAL SPEED", "feet per minute"),
        new("KOHLSMAN SETTING HG", "inHg"),
        new("HEADING INDICATOR", "degrees"),  // magnetic
        new("GPS GROUND MAGNETIC TRACK", "degrees"),
        // --- Autopilot targets ---
        new("AUTOPILOT HEADING LOCK DIR", "degrees"),
        new("AUTOPILOT ALTITUDE LOCK VAR", "feet"),
        new("AUTOPILOT AIRSPEED HOLD VAR", "knots"),
        // --- Navigation: mode flags for nav/OBS source selection ---
        new("GPS DRIVES NAV1", "bool"),
        new("NAV HAS LOCALIZER:1", "bool"),
        new("HSI CDI NEEDLE VALID", "bool"),
        new("NAV OBS:1", "degrees"),
        // --- HSI display ---
        new("GPS WP DESIRED TRACK", "degrees"),
        new("HSI CDI NEEDLE", "number"),
        new("HSI TF FLAGS", "enum"),
        new("HSI GSI NEEDLE VALID", "bool"),
        new("HSI GSI NEEDLE", "number"),
        new("HSI DISTANCE", "nautical miles"),
        new("GPS WP ETE", "seconds"),
        // --- Flight director bars ---
        new("AUTOPILOT FLIGHT DIRECTOR ACTIVE", "bool"),
        new("AUTOPILOT FLIGHT DIRECTOR PITCH", "degrees"),
        new("AUTOPILOT FLIGHT DIRECTOR BANK", "degrees"),
        // --- Engine / suction / fuel / electrical / nav radial ---
        new("GENERAL ENG COMBUSTION:1", "bool"),
        new("SIM ON GROUND", "bool"),
        new("RECIP ENG MANIFOLD PRESSURE:1", "inHg"),
        new("GENERAL ENG RPM:1", "rpm"),
        new("RECIP ENG CYLINDER HEAD TEMPERATURE:1", "fahrenheit"),
        new("GENERAL ENG EXHAUST GAS TEMPERATURE:1", "fahrenheit"),
        new("GENERAL ENG OIL PRESSURE:1", "psi"),
        new("GENERAL ENG OIL TEMPERATURE:1", "fahrenheit"),
        new("GENERAL ENG FUEL PRESSURE:1", "psi"),
        new("ENG FUEL FLOW GPH:1", "gallons per hour"),
        new("SUCTION PRESSURE", "inHg"),
        new("FUEL TANK LEFT MAIN QUANTITY", "gallons"),
        new("FUEL TANK RIGHT MAIN QUANTITY", "gallons"),
        new("ELECTRICAL BATTERY LOAD:1", "amperes"),
        new("ELECTRICAL MAIN BUS VOLTAGE", "volts"),
        new("NAV RADIAL:1", "degrees"),
        new("RECIP ENG TURBINE INLET TEMPERATURE:1", "fahrenheit"),
        new("TURN INDICATOR RATE", "degrees per second"),
        // --- Radios / position / flight plan / time ---
        new("COM ACTIVE FREQUENCY:1", "MHz"),
        new("COM STANDBY FREQUENCY:1", "MHz"),
        new("COM ACTIVE FREQUENCY:2", "MHz"),
        new("COM STANDBY FREQUENCY:2", "MHz"),
        new("NAV ACTIVE FREQUENCY:1", "MHz"),
        new("NAV STANDBY FREQUENCY:1", "MHz"),
        new("NAV ACTIVE FREQUENCY:2", "MHz"),
        new("NAV STANDBY FREQUENCY:2", "MHz"),
        new("PLANE LATITUDE", "degrees"),
        new("PLANE LONGITUDE", "degrees"),
        new("GPS WP NEXT LAT", "degrees"),
        new("GPS WP NEXT LON", "degrees"),
        new("GPS WP PREV LAT", "degrees"),
        new("GPS WP PREV LON", "degrees"),
        new("GPS IS ACTIVE FLIGHT PLAN", "bool"),
        new("GPS WP DISTANCE", "nautical miles"),
        new("ZULU TIME", "seconds"),
        new("ZULU DAY OF YEAR", "number"),
        // --- Configuration ---
        new("GEAR HANDLE POSITION", "bool"),
        new("GEAR CENTER POSITION", "percent over 100"),
        new("GEAR LEFT POSITION", "percent over 100"),
        new("GEAR RIGHT POSITION", "percent over 100"),
        new("IS GEAR RETRACTABLE", "bool"),
        new("FLAPS HANDLE INDEX", "number"),
        new("FLAPS NUM HANDLE POSITIONS", "number"),
        new("TRAILING EDGE FLAPS LEFT ANGLE", "degrees"),
        new("ELEVATOR TRIM PCT", "percent over 100"),
        new("RUDDER TRIM PCT", "percent over 100"),
        new("AILERON TRIM PCT", "percent over 100"),
        new("NAV CDI:1", "number"),
        new("NAV TOFROM:1", "enum"),
        new("NAV HAS NAV:1", "bool"),
        new("NAV CDI:2", "number"),
        new("NAV TOFROM:2", "enum"),
        new("NAV HAS NAV:2", "bool"),
        new("NAV OBS:2", "degrees"),
        new("NAV HAS DME:1", "bool"),
        new("NAV DME:1", "nautical miles"),
        new("NAV HAS DME:2", "bool"),
        new("NAV DME:2", "nautical miles"),
        new("AMBIENT TEMPERATURE", "celsius"),
        new("LOCAL TIME", "seconds"),
        new("GENERAL ENG ELAPSED TIME:1", "hours"),
        new("PLANE ALTITUDE", "feet"),
        new("TRANSPONDER CODE:1", "number"),
        new("TRANSPONDER STATE:1", "number"),
        new("TRANSPONDER IDENT:1", "bool"),
        new("COM TRANSMIT:1", "bool"),
        new("COM TRANSMIT:2", "bool"),
        new("COM RECEIVE:1", "bool"),
        new("COM RECEIVE:2", "bool"),
        new("PRESSURE ALTITUDE", "feet"),
        new("AUTOPILOT MASTER", "bool"),
        new("AUTOPILOT YAW DAMPER", "bool"),
        new("AUTOPILOT HEADING LOCK", "bool"),
        new("AUTOPILOT NAV1 LOCK", "bool"),
        new("AUTOPILOT APPROACH HOLD", "bool"),
        new("AUTOPILOT BACKCOURSE HOLD", "bool"),
        new("AUTOPILOT ALTITUDE LOCK", "bool"),
        new("AUTOPILOT VERTICAL HOLD", "bool"),
        new("AUTOPILOT FLIGHT LEVEL CHANGE", "bool"),
        new("AUTOPILOT WING LEVELER", "bool"),
        new("AUTOPILOT GLIDESLOPE HOLD", "bool"),
        new("AUTOPILOT VERTICAL HOLD VAR", "feet per minute"),
        new("MARKER BEACON STATE", "number"),
        new("NAV SOUND:1", "bool"),
        new("NAV SOUND:2", "bool"),
        new("DME SOUND", "bool"),
        new("ADF SOUND:1", "bool"),
        new("MARKER SOUND", "bool"),
        new("SPEAKER ACTIVE", "bool"),
        new("ADF ACTIVE FREQUENCY:1", "kilohertz"),
        new("ADF STANDBY FREQUENCY:1", "kilohertz"),
        new("ADF RADIAL:1", "degrees"),
        new("ADF SIGNAL:1", "number"),
        new("NAV RADIAL:2", "degrees"),
        new("GPS CDI NEEDLE", "number"),
        // --- Second engine ---
        new("RECIP ENG MANIFOLD PRESSURE:2", "inHg"),
        new("GENERAL ENG RPM:2", "rpm"),
        new("RECIP ENG CYLINDER HEAD TEMPERATURE:2", "fahrenheit"),
        new("GENERAL ENG EXHAUST GAS TEMPERATURE:2", "fahrenheit"),
        new("GENERAL ENG OIL PRESSURE:2", "psi"),
        new("GENERAL ENG OIL TEMPERATURE:2", "fahrenheit"),
        new("GENERAL ENG FUEL PRESSURE:2", "psi"),
        new("ENG FUEL FLOW GPH:2", "gallons per hour"),
        new("GENERAL ENG ELAPSED TIME:2", "hours"),
        new("NUMBER OF ENGINES", "number"),
        // --- Attitude ancillaries / wind / mag var ---
        new("WISKEY COMPASS INDICATION DEGREES", "degrees"),
        new("INCIDENCE ALPHA", "degrees"),
        new("STALL ALPHA", "degrees"),
        new("MAGVAR", "degrees"),
        new("AMBIENT WIND DIRECTION", "degrees"),
        new("AMBIENT WIND VELOCITY", "knots"),
        // --- Weight & balance ---
        new("PAYLOAD STATION COUNT", "number"),
        new("PAYLOAD STATION WEIGHT:1",  "pounds"),
        new("PAYLOAD STATION WEIGHT:2",  "pounds"),
        new("PAYLOAD STATION WEIGHT:3",  "pounds"),
        new("PAYLOAD STATION WEIGHT:4",  "pounds"),
        new("PAYLOAD STATION WEIGHT:5",  "pounds"),
        new("PAYLOAD STATION WEIGHT:6",  "pounds"),
        new("PAYLOAD STATION WEIGHT:7",  "pounds"),
        new("PAYLOAD STATION WEIGHT:8",  "pounds"),
        new("PAYLOAD STATION WEIGHT:9",  "pounds"),
        new("PAYLOAD STATION WEIGHT:10", "pounds"),
        new("PAYLOAD STATION WEIGHT:11", "pounds"),
        new("PAYLOAD STATION WEIGHT:12", "pounds"),
        new("PAYLOAD STATION WEIGHT:13", "pounds"),
        new("TOTAL WEIGHT", "pounds"),
        new("EMPTY WEIGHT", "pounds"),
        new("MAX GROSS WEIGHT", "pounds"),
        new("CG PERCENT", "percent"),
        new("CG FWD LIMIT", "percent"),
        new("CG AFT LIMIT", "percent"),
        new("FUEL WEIGHT PER GALLON", "pounds"),
        // --- Fuel tanks ---
        new("FUEL TANK LEFT MAIN QUANTITY", "gallons"),
        new("FUEL TANK RIGHT MAIN QUANTITY", "gallons"),
        new("FUEL TANK LEFT AUX QUANTITY", "gallons"),
        new("FUEL TANK RIGHT AUX QUANTITY", "gallons"),
        new("FUEL TANK CENTER QUANTITY", "gallons"),
        new("FUEL TANK LEFT TIP QUANTITY", "gallons"),
        new("FUEL TANK RIGHT TIP QUANTITY", "gallons"),
        // --- Fuel tank capacities ---
        new("FUEL TANK LEFT MAIN CAPACITY", "gallons"),
        new("FUEL TANK RIGHT MAIN CAPACITY", "gallons"),
        new("FUEL TANK LEFT AUX CAPACITY", "gallons"),
        new("FUEL TANK RIGHT AUX CAPACITY", "gallons"),
        new("FUEL TANK CENTER CAPACITY", "gallons"),
        new("FUEL TANK LEFT TIP CAPACITY", "gallons"),
        new("FUEL TANK RIGHT TIP CAPACITY", "gallons"),
        // --- Cockpit switches (booleans → 0/1) ---
        new("ELECTRICAL MASTER BATTERY", "bool"),
        new("AVIONICS MASTER SWITCH", "bool"),
        new("ELECTRICAL AVIONICS BUS VOLTAGE", "volts"),
        new("LIGHT PANEL", "bool"),
        new("LIGHT BEACON", "bool"),
        new("LIGHT NAV", "bool"),
        new("LIGHT STROBE", "bool"),
        new("LIGHT LANDING", "bool"),
        new("LIGHT TAXI", "bool"),
        new("BRAKE PARKING POSITION", "bool"),
        new("GENERAL ENG FUEL PUMP SWITCH:1", "bool"),
        new("GENERAL ENG MIXTURE LEVER POSITION:1", "percent"),
        new("RECIP ENG LEFT MAGNETO:1", "bool"),
        new("RECIP ENG RIGHT MAGNETO:1", "bool"),
        new("GENERAL ENG STARTER:1", "bool"),
        new("PITOT HEAT", "bool"),
        new("GENERAL ENG ANTI ICE POSITION:1", "bool"),
        new("GENERAL ENG MASTER ALTERNATOR:1", "bool"),
        new("GENERAL ENG MASTER ALTERNATOR:2", "bool"),
        // --- Cabin exits: open fraction + type ---
        new("EXIT OPEN:0", "percent over 100"),
        new("EXIT TYPE:0", "enum"),
        new("EXIT OPEN:1", "percent over 100"),
        new("EXIT TYPE:1", "enum"),
        new("EXIT OPEN:2", "percent over 100"),
        new("EXIT TYPE:2", "enum"),
        new("EXIT OPEN:3", "percent over 100"),
        new("EXIT TYPE:3", "enum"),
        new("CANOPY OPEN", "percent over 100"),
    };

    // Fuel tank quantity vars in tank order.
    public static readonly string[] TankVars =
    {
        "FUEL TANK LEFT MAIN QUANTITY",
        "FUEL TANK RIGHT MAIN QUANTITY",
        "FUEL TANK LEFT AUX QUANTITY",
        "FUEL TANK RIGHT AUX QUANTITY",
        "FUEL TANK CENTER QUANTITY",
        "FUEL TANK LEFT TIP QUANTITY",
        "FUEL TANK RIGHT TIP QUANTITY",
    };

    // Extra bus voltages for BusVolts; the battery comes last.
    public static readonly string[] BusVoltVars =
    {
        "BUS VOLTAGE:1", "BUS VOLTAGE:2", "BUS VOLTAGE:3", "BUS VOLTAGE:4",
        "ELECTRICAL GENALT BUS VOLTAGE:1",
        "ELECTRICAL BATTERY VOLTAGE",
    };

    // Extra vars outside Vars, keyed by their value id.
    public static readonly (string Name, string Units, int Id)[] SystemVars =
    {
        ("ELECTRICAL BATTERY LOAD:2", "amperes", Ids.Amps2),
        ("ELECTRICAL GENALT BUS AMPS:1", "amperes", Ids.GenAmps1),
        ("ELECTRICAL GENALT BUS AMPS:2", "amperes", Ids.GenAmps2),
        ("PRESSURIZATION PRESSURE DIFFERENTIAL", "psi", Ids.CabinDiff),
        ("PRESSURIZATION CABIN ALTITUDE RATE", "feet per minute", Ids.CabinRate),
        ("PRESSURIZATION CABIN ALTITUDE", "feet", Ids.CabinAlt),
        ("TURB ENG JET THRUST:1", "pounds", Ids.Thrust),
        ("RECIP ENG BRAKE POWER:1", "ft lb per second", Ids.EnginePower),
        ("RECIP ENG RADIATOR TEMPERATURE:1", "celsius", Ids.Coolant),
        ("GENERAL ENG THROTTLE LEVER POSITION:1", "percent", Ids.Throttle),
    };

    // Rotorcraft vars, keyed by their value id.
    public static readonly (string Name, string Units, int Id)[] HeliVars =
    {
        ("ENG TRANSMISSION PRESSURE:1", "psi", Ids.XmsnOilP),
        ("ENG TRANSMISSION TEMPERATURE:1", "fahrenheit", Ids.XmsnOilT),
        ("RADIO HEIGHT", "feet", Ids.RadioAlt),
        ("VELOCITY BODY Z", "knots", Ids.BodyFwd),
        ("VELOCITY BODY X", "knots", Ids.BodyRight),
        ("COLLECTIVE POSITION", "percent over 100", Ids.Collective),
        ("ROTOR GOV SWITCH POS:1", "bool", Ids.Governor),
        ("ROTOR CLUTCH ACTIVE", "bool", Ids.Clutch),
        ("ROTOR BRAKE HANDLE POS", "percent over 100", Ids.RotorBrake),
        ("ROTOR CHIP DETECTED", "bool", Ids.Chip),
        ("RECIP CARBURETOR TEMPERATURE:1", "celsius", Ids.CarbTemp),
    };

    /// <summary>
    /// Runs once, before the first use of any static member. Count is the last member of V, so its
    /// value equals the number of members before it. Adding a Var without a matching enum member,
    /// or the reverse, makes the first access to the class throw.
    /// </summary>
    static MsfsMapping()
    {
        // Only the lengths are compared, so the order of Vars and V is kept in step by hand. A
        // swapped pair of entries would pass this check. Duplicate names are allowed: FUEL TANK
        // LEFT MAIN QUANTITY has one entry for FuelL and another for Tank0.
        if (Vars.Length != (int)V.Count)
            throw new InvalidOperationException("MsfsMapping: variable list out of sync");
    }

    // Track is meaningless below MinTrackKt of groundspeed.
    public static float Track(float trk, float gs) => gs >= MinTrackKt ? trk : float.NaN;

    // Copies one sample, indexed by V, into the snapshot's value map.
    public static void ToInstrument(double[] r, SimSnapshot s)
    {
        // Every write below goes into this map by integer id. Most ids come from Ids, and four
        // come from the constants at the top of this class.
        var v = s.Values;
        // Read once so that P, WpEte and the PlanActive slot all agree within one sample.
        bool plan = r[(int)V.PlanActive] != 0;
        // Only narrows to float; a NaN in the sample stays NaN.
        float F(V x) => (float)r[(int)x];
        // Any non-zero reading counts as on. Because NaN != 0 is true, a NaN reading also counts
        // as on.
        bool B(V x) => r[(int)x] != 0;
        // Turns a MHz reading into an integer-valued kHz float. Rounding removes binary fraction
        // noise, so 118.025 MHz gives 118025 rather than 118024.99…
        float KHz(V x) => (float)Math.Round(r[(int)x] * 1000.0);
        float P(V x) => plan ? F(x) : float.NaN;   // flight-plan leg slots
        // Bit ORs 1 << (int)t into ap when the flag is on. The mask is assembled in the autopilot
        // section and stored as a float.
        int ap = 0;
        void Bit(ApBit t, bool on) { if (on) ap |= 1 << (int)t; }

        // Pitch, bank and the flight director bars are negated to the display convention.
        v[Ids.Pitch] = -F(V.Pitch); v[Ids.Roll] = -F(V.Bank);
        // Divides the ball reading by 127, so 127 gives 1, -63.5 gives -0.5 and 0 gives 0.
        v[Ids.Slip] = F(V.Ball) / 127f;
        v[Ids.Ias] = F(V.Ias); v[Ids.Tas] = F(V.Tas); v[Ids.Gs] = F(V.Gs);
        v[Ids.Alt] = F(V.Alt); v[Ids.Vs] = F(V.Vs); v[Ids.Baro] = F(V.Baro);
        // Both heading slots are fed from HEADING INDICATOR.
        v[Ids.Hdg] = F(V.Hdg); v[Ids.DgHdg] = F(V.Hdg);
        // Gated on this sample's GPS groundspeed. At 2 kt Trk is NaN; at exactly 3 kt the track
        // passes, because the test is >=.
        v[Ids.Trk] = Track(F(V.Trk), F(V.Gs));
        v[Ids.SelHdg] = F(V.SelHdg); v[Ids.SelAlt] = F(V.SelAlt); v[Ids.SelSpd] = F(V.SelSpd);
        bool gps = B(V.GpsDrivesNav1);
        // Source is 0 when GPS drives NAV1 and 1 otherwise.
        v[Ids.NavSrc] = gps ? 0 : 1;
        // || binds tighter than ?:, so the test is (gps || no localizer). The slot is 1 only when
        // NAV1 is not GPS-driven and has a localizer.
        v[Ids.NavIsLoc] = gps || !B(V.NavHasLoc) ? 0 : 1;
        v[Ids.NavValid] = B(V.CdiValid) ? 1 : 0;
        // The OBS follows the GPS desired track whenever GPS drives NAV1, with no flight-plan
        // gate, unlike the Dtk slot below.
        v[Ids.Crs] = gps ? F(V.GpsDtk) : F(V.NavObs);
        // A needle reading of 50.8 gives 1 and 127 gives 2.5. NAV1 CDI, NAV2 CDI and GPS CDI use
        // the same divisor.
        v[Ids.Cdi] = F(V.Cdi) / 50.8f;
        v[Ids.ToFrom] = F(V.ToFrom);
        v[Ids.GsValid] = B(V.GsiValid) ? 1 : 0;
        // A glideslope needle reading of 47.6 gives 1 and 119 gives 2.5.
        v[Ids.GsDev] = F(V.Gsi) / 47.6f;
        v[Ids.Dist] = F(V.HsiDist);
        // Gated on GPS driving NAV1, while the WpEte slot below is gated on an active flight plan.
        // Both are in minutes.
        v[Ids.Ete] = gps ? F(V.Ete) / 60f : float.NaN;
        // FdOn is also read again for the Fd bit of the autopilot mask.
        v[Ids.FdOn] = B(V.FdOn) ? 1 : 0;
        v[Ids.FdPitch] = -F(V.FdPitch); v[Ids.FdRoll] = -F(V.FdBank);
        // 1 only when the engine is not combusting and the aircraft is not on the ground. A NaN in
        // either flag counts as on through B and gives 0.
        v[Ids.Glide] = B(V.Combustion) || B(V.OnGround) ? 0 : 1;
        v[Ids.Man] = F(V.Man); v[Ids.Rpm] = F(V.Rpm);
        v[Ids.ChtAll] = F(V.Cht); v[Ids.EgtAll] = F(V.Egt);
        v[Ids.OilP] = F(V.OilP); v[Ids.OilT] = F(V.OilT);
        v[Ids.FuelP] = F(V.FuelP); v[Ids.FuelF] = F(V.FuelF);
        v[Ids.Vac] = F(V.Suction);
        v[Ids.FuelL] = F(V.FuelL); v[Ids.FuelR] = F(V.FuelR);
        // Battery load is negated, and SystemValue negates Amps2 to match.
        v[Ids.Amps] = -F(V.Amps); v[Ids.Volts] = F(V.Volts);
        v[Ids.Tit] = F(V.Tit);
        // NavRadialId and NavObsId are the ids from the top of this class, not Ids members. The
        // NAV1 OBS is written here as well as under Ids.Nav1Obs further down.
        v[Ids.TurnRate] = F(V.TurnRate); v[NavRadialId] = F(V.NavRadial); v[NavObsId] = F(V.NavObs);
        v[Ids.Com1] = KHz(V.Com1); v[Ids.Com1Sby] = KHz(V.Com1Sby);
        v[Ids.Com2] = KHz(V.Com2); v[Ids.Com2Sby] = KHz(V.Com2Sby);
        v[Ids.Nav1] = KHz(V.Nav1); v[Ids.Nav1Sby] = KHz(V.Nav1Sby);
        v[Ids.Nav2] = KHz(V.Nav2); v[Ids.Nav2Sby] = KHz(V.Nav2Sby);
        v[Ids.Lat] = F(V.Lat); v[Ids.Lon] = F(V.Lon);
        // Passes the unconverted doubles from r rather than the float values written to Lat
        // and Lon.
        v[Ids.LatFine] = Ids.Fine(r[(int)V.Lat]); v[Ids.LonFine] = Ids.Fine(r[(int)V.Lon]);
        // P returns NaN for every leg coordinate while no flight plan is active.
        v[Ids.WpNextLat] = P(V.WpNextLat); v[Ids.WpNextLon] = P(V.WpNextLon);
        v[Ids.WpPrevLat] = P(V.WpPrevLat); v[Ids.WpPrevLon] = P(V.WpPrevLon);
        v[Ids.PlanActive] = plan ? 1 : 0;
        // Unlike Crs above, Dtk is NaN without an active plan even when GPS drives NAV1.
        v[Ids.Dtk] = P(V.GpsDtk); v[Ids.WpDist] = P(V.WpDist);
        // Dividing seconds by 60 gives minutes: a 90 s ETE gives 1.5.
        v[Ids.WpEte] = plan ? F(V.Ete) / 60f : float.NaN;        // minutes
        v[Ids.ZuluTime] = F(V.ZuluTime); v[Ids.ZuluDay] = F(V.ZuluDay);
        v[Ids.GearHandle] = B(V.GearHandle) ? 1 : 0;
        v[Ids.GearNose] = F(V.GearNose); v[Ids.GearLeft] = F(V.GearLeft); v[Ids.GearRight] = F(V.GearRight);
        v[Ids.GearRetractable] = B(V.GearRetractable) ? 1 : 0;
        v[Ids.FlapsIndex] = F(V.FlapsIndex); v[Ids.FlapsPositions] = F(V.FlapsPositions);
        v[Ids.FlapsAngle] = F(V.FlapsAngle);
        v[Ids.ElevTrim] = F(V.ElevTrim); v[Ids.RudderTrim] = F(V.RudderTrim); v[Ids.AileronTrim] = F(V.AileronTrim);
        // Same scale as Cdi above, but always from NAV CDI:1, whatever drives the HSI.
        v[Ids.Nav1Cdi] = F(V.Nav1Cdi) / 50.8f;
        v[Ids.Nav1ToFrom] = F(V.Nav1ToFrom);
        v[Ids.Nav1Valid] = B(V.Nav1HasNav) ? 1 : 0;
        // Same source as NavObsId, and the same source Crs uses when GPS does not drive NAV1.
        v[Ids.Nav1Obs] = F(V.NavObs);
        v[Ids.Nav2Cdi] = F(V.Nav2Cdi) / 50.8f;
        v[Ids.Nav2ToFrom] = F(V.Nav2ToFrom); v[Ids.Nav2Valid] = B(V.Nav2HasNav) ? 1 : 0;
        v[Ids.Nav2Obs] = F(V.Nav2Obs);
        // The NAV2 OBS goes under two ids, Ids.Nav2Obs and Nav2ObsId.
        v[Nav2ObsId] = F(V.Nav2Obs);

        // DMEs: distance is NaN without the DME flag.
        bool dme1 = B(V.Nav1HasDme), dme2 = B(V.Nav2HasDme);
        // The distance is NaN whenever the DME flag is off, whatever distance the sample holds.
        v[Ids.Nav1HasDme] = dme1 ? 1 : 0; v[Ids.Nav1Dme] = dme1 ? F(V.Nav1Dme) : float.NaN;
        v[Ids.Nav2HasDme] = dme2 ? 1 : 0; v[Ids.Nav2Dme] = dme2 ? F(V.Nav2Dme) : float.NaN;

        v[Ids.Oat] = F(V.Oat);
        v[Ids.OnGround] = B(V.OnGround) ? 1 : 0;
        v[Ids.LocalTime] = F(V.LocalTime); v[Ids.TachHours] = F(V.EngineHours);
        v[Ids.TrueAlt] = F(V.TrueAlt);
        // Checked for NaN before the int cast, because casting NaN to int gives no meaningful
        // code.
        float code = F(V.XpdrCode);
        v[Ids.XpdrCode] = float.IsNaN(code) ? float.NaN : XpdrFromSim((int)code);
        v[Ids.XpdrMode] = F(V.XpdrState);
        v[Ids.XpdrIdent] = B(V.XpdrIdent) ? 1 : 0;
        // 1 if COM1 transmits, else 2 if COM2 does, else 0. COM1 wins when both flags are on.
        v[Ids.ComMic] = B(V.Com1Tx) ? 1 : B(V.Com2Tx) ? 2 : 0;
        v[Ids.Com1Receive] = B(V.Com1Rx) ? 1 : 0; v[Ids.Com2Receive] = B(V.Com2Rx) ? 1 : 0;
        v[Ids.PressAlt] = F(V.PressAlt);

        // Autopilot mode mask.
        ap = 0;
        // Each ApBit value is a shift count, so the mask has one bit per engaged mode. The Fd bit
        // comes from the same variable as the FdOn slot.
        Bit(ApBit.Ap, B(V.ApMaster));
        Bit(ApBit.Fd, B(V.FdOn)); Bit(ApBit.Yd, B(V.ApYd));
        Bit(ApBit.Hdg, B(V.ApHdg)); Bit(ApBit.Nav, B(V.ApNav)); Bit(ApBit.Apr, B(V.ApApr)); Bit(ApBit.Bc, B(V.ApBc));
        Bit(ApBit.Alt, B(V.ApAlt)); Bit(ApBit.Vs, B(V.ApVs)); Bit(ApBit.Flc, B(V.ApFlc)); Bit(ApBit.Lvl, B(V.ApLvl)); Bit(ApBit.Gs, B(V.ApGs));
        // The integer mask is stored as a float in the map.
        v[Ids.ApModes] = ap;
        v[Ids.ApVs] = F(V.ApVsVar);
        v[Ids.Marker] = F(V.Marker);

        // Audio mask.
        int aud = 0;
        // Pairs each AudioBit with its sample index. For example, only NAV1 and marker audio on
        // gives (1 << Nav1) | (1 << Mkr).
        foreach (var (bit, idx) in new[] { (AudioBit.Nav1, V.SndNav1), (AudioBit.Nav2, V.SndNav2), (AudioBit.Dme, V.SndDme),
            (AudioBit.Adf, V.SndAdf), (AudioBit.Mkr, V.SndMkr), (AudioBit.Spkr, V.SndSpkr) })
            if (B(idx)) aud |= 1 << (int)bit;
        v[Ids.AudioKeys] = aud;

        // ADF.
        v[Ids.AdfActive] = F(V.AdfActive); v[Ids.AdfStby] = F(V.AdfStby);
        v[Ids.AdfBearing] = F(V.AdfRadial);
        // NaN or zero signal compares false and gives 0, so the bearing is flagged invalid.
        v[Ids.AdfValid] = F(V.AdfSignal) > 0 ? 1 : 0;

        // Written under the id from the top of this class rather than an Ids member.
        v[Nav2RadialId] = F(V.Nav2Radial);
        // Same scale as the HSI CDI: 50.8 gives 1.
        v[Ids.GpsCdi] = F(V.GpsCdi) / 50.8f;

        // Second engine, NaN on single-engine aircraft.
        float n = F(V.Engines);
        v[Ids.Engines] = n;
        // A NaN or a count below 2 counts as single-engine. Every second-engine slot below then
        // gets NaN instead of the sample's reading.
        bool twin = !float.IsNaN(n) && n >= 2f;
        v[Ids.Man2] = twin ? F(V.Man2) : float.NaN;
        v[Ids.Rpm2] = twin ? F(V.Rpm2) : float.NaN;
        v[Ids.ChtAll2] = twin ? F(V.Cht2) : float.NaN; v[Ids.EgtAll2] = twin ? F(V.Egt2) : float.NaN;
        v[Ids.OilP2] = twin ? F(V.OilP2) : float.NaN; v[Ids.OilT2] = twin ? F(V.OilT2) : float.NaN;
        v[Ids.FuelP2] = twin ? F(V.FuelP2) : float.NaN; v[Ids.FuelF2] = twin ? F(V.FuelF2) : float.NaN;
        v[Ids.TachHours2] = twin ? F(V.EngineHours2) : float.NaN;
        // Runs after both engines' values are written, so it sees this sample's engine readings.
        s.JetOnPistonPlaces();
        v[Ids.Compass] = F(V.Compass); v[Ids.Aoa] = F(V.Aoa); v[Ids.StallAoa] = F(V.StallAoa);
        v[Ids.MagVar] = F(V.MagVar);
        v[Ids.WindDir] = F(V.WindDir); v[Ids.WindSpd] = F(V.WindSpd);

        // Weight & balance.
        v[Ids.WbStations] = F(V.WbStations);
        // Relies on WbStation0 through WbStation12 being consecutive in V and in Vars. Index i
        // reads PAYLOAD STATION WEIGHT:(i+1).
        for (int i = 0; i < 13; i++) v[Ids.WbStation(i)] = F((V)((int)V.WbStation0 + i));
        v[Ids.TotalWeight] = F(V.TotalWeight); v[Ids.EmptyWeight] = F(V.EmptyWeight);
        v[Ids.MaxGross] = F(V.MaxGross); v[Ids.CgPct] = F(V.CgPct);
        v[Ids.CgFwd] = F(V.CgFwd); v[Ids.CgAft] = F(V.CgAft); v[Ids.FuelPerGal] = F(V.FuelPerGal);

        // Fuel tank quantities and capacities.
        for (int i = 0; i < Ids.Tanks; i++) { v[Ids.Tank0 + i] = F((V)((int)V.Tank0 + i)); v[Ids.TankCap0 + i] = F((V)((int)V.TankCap0 + i)); }

        // Cockpit switches.
        v[Ids.Battery] = B(V.Battery) ? 1 : 0;
        // The bus voltage is copied as read; only the switch is turned into 0 or 1.
        v[Ids.AvionicsSwitch] = B(V.AvionicsSwitch) ? 1 : 0; v[Ids.AvionicsBus] = F(V.AvionicsBus);
        v[Ids.PanelLight] = B(V.PanelLight) ? 1 : 0; v[Ids.LightNav] = B(V.LightNav) ? 1 : 0;
        v[Ids.LightBeacon] = B(V.LightBeacon) ? 1 : 0; v[Ids.LightStrobe] = B(V.LightStrobe) ? 1 : 0;
        v[Ids.LightTaxi] = B(V.LightTaxi) ? 1 : 0; v[Ids.LightLanding] = B(V.LightLanding) ? 1 : 0;
        v[Ids.ParkingBrake] = B(V.ParkingBrake) ? 1 : 0; v[Ids.FuelPump] = B(V.FuelPump) ? 1 : 0;
        // Turns a lever percentage into a 0 to 1 fraction: 85 gives 0.85, and 120 is clamped to 1.
        v[Ids.Mixture] = Math.Clamp(F(V.Mixture) / 100f, 0, 1);
        // The starter overrides everything with 4. Otherwise left adds 2 and right adds 1, so both
        // magnetos give 3 and only the right gives 1.
        v[Ids.Magnetos] = B(V.Starter) ? 4 : (B(V.MagnetoLeft) ? 2 : 0) + (B(V.MagnetoRight) ? 1 : 0);
        v[Ids.PitotHeat] = B(V.PitotHeat) ? 1 : 0; v[Ids.CarbHeat] = B(V.CarbHeat) ? 1 : 0;
        v[Ids.Alternator] = B(V.Alternator) ? 1 : 0; v[Ids.Alternator2] = B(V.Alternator2) ? 1 : 0;
        // Exits 0 to 3 are passed in order, because Doors uses the index to place an exit of
        // unknown type.
        v[Ids.Doors] = Doors(new[] { (F(V.Exit0Open), F(V.Exit0Type)), (F(V.Exit1Open), F(V.Exit1Type)),
            (F(V.Exit2Open), F(V.Exit2Type)), (F(V.Exit3Open), F(V.Exit3Type)) }, F(V.CanopyOpen));
    }

    // Scales a rotorcraft var for its value id.
    public static float HeliValue(int id, double v) => id switch
    {
        Ids.Governor or Ids.Clutch or Ids.Chip => v != 0 ? 1 : 0,  // bool
        Ids.Collective or Ids.RotorBrake => (float)Math.Clamp(v, 0, 1),
        _ => (float)v,
    };

    // Scales an extra var for its value id.
    public static float SystemValue(int id, double v) => id switch
    {
        Ids.Amps2 => (float)-v,                     // negated like Amps
        Ids.EnginePower => (float)(v / 550.0),      // ft·lbf/s → hp
        Ids.Throttle => (float)Math.Clamp(v / 100.0, 0, 1),
        _ => (float)v,
    };

    // Main bus when powered, else the highest other bus, else the battery
    // when its master is on.
    public static float BusVolts(float mainBus, float avionicsBus,
        ReadOnlySpan<double> others, bool batteryOn)
    {
        // Any main bus reading above 1 V is returned as it stands, and no other bus is looked at.
        if (mainBus > 1f) return mainBus;
        // The avionics bus is the first candidate, but only when it is above 1 V.
        double volts = avionicsBus > 1f ? avionicsBus : 0;
        // Stops before the last entry, which holds the battery. An empty span gives an upper bound
        // of -1, so the loop does not run.
        for (int k = 0; k < others.Length - 1; k++)  // last entry: battery
            if (others[k] > volts) volts = others[k];
        // The battery is used only when no bus passed 1 V, the master is on and the battery itself
        // reads above 1 V.
        if (volts <= 1d && batteryOn && others.Length > 0 && others[^1] > 1d)
            volts = others[^1];
        // With nothing above 1 V, the main bus reading comes back as it stands. Example: main 0,
        // avionics 0, others {0, 0, 0, 0, 27.5, 24.1} gives 27.5. With the generator at 0 and the
        // master on it gives 24.1, and with the master off it gives 0.
        return volts > 1d ? (float)volts : mainBus;
    }

    // Bit mask of open exits by kind; the canopy counts as a normal door.
    public static float Doors(ReadOnlySpan<(float Open, float Type)> exits, float canopy)
    {
        // Type 0 sets bit 1, type 1 sets bit 2 and type 2 sets bit 4. Example: exit 0 at 0.5 with
        // type 0, plus exit 2 at 1 with type 2, gives 5.
        int mask = 0;
        // An exit open 0.05 or less, or with a NaN fraction, adds nothing. Any other type falls
        // back to bit 1 for the first exit and bit 2 for the rest.
        for (int i = 0; i < exits.Length; i++)
            if (exits[i].Open > 0.05f)                       // float slop on idle exits
                mask |= (int)exits[i].Type switch { 0 => 1, 1 => 2,
                    2 => 4, _ => i == 0 ? 1 : 2 };
        // A canopy above the same threshold sets the same bit as a type 0 exit.
        if (canopy > 0.05f) mask |= 1;
        // The int mask widens to float exactly for these small values.
        return mask;
    }

    // Unpacks a code held one digit per nibble.
    public static int XpdrDigits(int bco) =>
        ((bco >> 12) & 0xF) * 1000 + ((bco >> 8) & 0xF) * 100 + ((bco >> 4) & 0xF) * 10 + (bco & 0xF);

    /// <summary>
    /// A reading from 0 to 7777 whose decimal digits are all 7 or less is taken as the code itself,
    /// so 1200 stays 1200. Any other reading is unpacked by nibble: 4608 (hex 1200) has an 8 among
    /// its digits and gives 1200, and 30583 (hex 7777) is above 7777 and gives 7777.
    /// </summary>
    public static int XpdrFromSim(int raw) =>
        raw is >= 0 and <= 7777 && raw.ToString().All(c => c <= '7') ? raw : XpdrDigits(raw);

    // A digit 8/9 has no octal encoding and cannot be sent.
    public static uint? XpdrBco(int digits)
    {
        // Only codes from 0 to 7777 are packed, so the four loop passes cover every digit.
        if (digits is < 0 or > 7777) return null;
        uint bco = 0;
        for (int i = 0; i < 4; i++)
        {
            // Fails on the first digit above 7 found from the right: 1280 returns null.
            if (digits % 10 > 7) return null;
            // Each decimal digit goes into its own nibble, lowest digit first: 1200 gives hex
            // 1200, which is 4608.
            bco |= (uint)(digits % 10) << (4 * i);
            digits /= 10;
        }
        // Round-trips through XpdrDigits: XpdrDigits(4608) is 1200.
        return bco;
    }

    // Packs a frequency in Hz as BCD, one decimal digit per nibble.
    public static uint BcdHz(long hz)
    {
        // At most eight digits fit in a uint; higher digits are not packed. Zero or a negative
        // value returns 0.
        uint bcd = 0;
        // Each pass takes the lowest decimal digit into the next nibble: 121500 gives hex 121500.
        for (int i = 0; hz > 0 && i < 8; i++, hz /= 10)
            bcd |= (uint)(hz % 10) << (4 * i);
        return bcd;
    }

    // One member per index in Vars.
    internal enum V
    {
        /// <summary>
        /// Member order is index order in Vars, so an entry added to Vars goes in at the same place
        /// here.
        /// </summary>
        Pitch, Bank, Ball, Ias, Tas, Gs, Alt, Vs, Baro, Hdg,
        Trk, SelHdg, SelAlt, SelSpd,
        GpsDrivesNav1, NavHasLoc, CdiValid, NavObs, GpsDtk,
        Cdi, ToFrom, GsiValid, Gsi, HsiDist, Ete,
        FdOn, FdPitch, FdBank,
        Combustion, OnGround,
        Man, Rpm, Cht, Egt, OilP, OilT, FuelP, FuelF, Suction, FuelL, FuelR, Amps, Volts,
        NavRadial, Tit, TurnRate,
        Com1, Com1Sby, Com2, Com2Sby, Nav1, Nav1Sby, Nav2, Nav2Sby,
        Lat, Lon, WpNextLat, WpNextLon, WpPrevLat, WpPrevLon, PlanActive, WpDist,
        ZuluTime, ZuluDay,
        GearHandle, GearNose, GearLeft, GearRight, GearRetractable,
        FlapsIndex, FlapsPositions, FlapsAngle, ElevTrim, RudderTrim, AileronTrim,
        Nav1Cdi, Nav1ToFrom, Nav1HasNav, Nav2Cdi, Nav2ToFrom, Nav2HasNav, Nav2Obs,
        Nav1HasDme, Nav1Dme, Nav2HasDme, Nav2Dme,
        Oat, LocalTime, EngineHours, TrueAlt, XpdrCode, XpdrState, XpdrIdent,
        Com1Tx, Com2Tx, Com1Rx, Com2Rx, PressAlt,
        ApMaster, ApYd, ApHdg, ApNav, ApApr, ApBc, ApAlt, ApVs, ApFlc, ApLvl, ApGs, ApVsVar,
        Marker, SndNav1, SndNav2, SndDme, SndAdf, SndMkr, SndSpkr,
        AdfActive, AdfStby, AdfRadial, AdfSignal,
        Nav2Radial, GpsCdi,
        Man2, Rpm2, Cht2, Egt2, OilP2, OilT2, FuelP2, FuelF2, EngineHours2, Engines,
        Compass, Aoa, StallAoa, MagVar, WindDir, WindSpd,
        /// <summary>
        /// ToInstrument adds 0 to 12 to WbStation0, so these thirteen members stay consecutive.
        /// </summary>
        WbStations, WbStation0, WbStation1, WbStation2, WbStation3, WbStation4,
        WbStation5, WbStation6, WbStation7, WbStation8, WbStation9, WbStation10, WbStation11, WbStation12,
        TotalWeight, EmptyWeight, MaxGross, CgPct, CgFwd, CgAft, FuelPerGal,
        /// <summary>
        /// Tank0 and TankCap0 are also offset by a loop index in ToInstrument. Each block keeps the
        /// order of TankVars and must not be split.
        /// </summary>
        Tank0, Tank1, Tank2, Tank3, Tank4, Tank5, Tank6,
        TankCap0, TankCap1, TankCap2, TankCap3, TankCap4, TankCap5, TankCap6,
        Battery, AvionicsSwitch, AvionicsBus, PanelLight,
        LightBeacon, LightNav, LightStrobe, LightLanding, LightTaxi,
        ParkingBrake, FuelPump, Mixture,
        MagnetoLeft, MagnetoRight, Starter, PitotHeat, CarbHeat, Alternator, Alternator2,
        Exit0Open, Exit0Type, Exit1Open, Exit1Type, Exit2Open, Exit2Type, Exit3Open, Exit3Type, CanopyOpen,
        /// <summary>
        /// Not a variable: it equals the number of members above it and is compared with
        /// Vars.Length.
        /// </summary>
        Count
    }

    /// <summary>
    /// A variable's name and its units as read from the simulator; Vars holds one per V member.
    /// </summary>
    public sealed record Var(string Name, string Units);
}
