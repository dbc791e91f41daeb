namespace Torlania;

/// <summary>
/// Data item ids shared with the boards. A board reads each item by its number, so a value here
/// must match the board's. Tanks and StationNames further down are counts, not ids, even though 7
/// and 13 are also the values of Vs and SelSpd.
/// </summary>
public static class Ids
{
    public const int Pitch = 0; public const int Roll = 1;
    public const int Slip = 2; public const int Ias = 3;
    public const int Tas = 4; public const int Gs = 5;
    public const int Alt = 6; public const int Vs = 7;
    public const int Baro = 8;

    public const int Hdg = 9; public const int Trk = 10;
    public const int SelHdg = 11; public const int SelAlt = 12; public const int SelSpd = 13;

    public const int NavSrc = 14; public const int NavIsLoc = 15; public const int NavValid = 16;
    public const int Crs = 17; public const int Cdi = 18; public const int ToFrom = 19;
    public const int GsValid = 20; public const int GsDev = 21; public const int Dist = 22;
    public const int Ete = 23; public const int Wpt = 24; public const int Appr = 25;
    public const int FdOn = 26; public const int FdPitch = 27; public const int FdRoll = 28;

    public const int Glide = 29; public const int TurnRate = 30;

    public const int Amps2 = 31;
    public const int GenAmps1 = 32; public const int GenAmps2 = 33;
    public const int CabinDiff = 34; public const int CabinRate = 35; public const int CabinAlt = 36;
    public const int Thrust = 37;

    public const int Man = 40; public const int Rpm = 41; public const int Power = 42;
    public const int Cht1 = 43;
    /// <summary>
    /// Nothing here takes 44..48 (between Cht1 and Egt1) or 50..54 (between Egt1 and Tit).
    /// </summary>
    public const int Egt1 = 49;
    public const int Tit = 55; public const int OilP = 56; public const int OilT = 57;
    public const int FuelP = 58; public const int FuelF = 59; public const int Vac = 60;
    public const int FuelL = 61; public const int FuelR = 62; public const int Amps = 63; public const int Volts = 64;
    public const int ChtAll = 65; public const int EgtAll = 66;

    public const int Page = 80; public const int Brightness = 81;
    public const int Profile = 86;
    public const int Heartbeat = 87;
    public const int LightMode = 88; public const int LightFlood = 89;
    public const int LightBacklight = 90; public const int LightDisplay = 91;
    public const int LightGlare = 108; public const int LightInstruments = 109;

    public const int N1 = 92, N2 = 93, Itt = 94, Torque = 95, PropRpm = 96, RotorRpm = 97;
    public const int N1_2 = 98, N2_2 = 99, Itt2 = 125, Torque2 = 126, PropRpm2 = 127;

    public const int Com1 = 100, Com1Sby = 101, Com2 = 102, Com2Sby = 103;
    public const int Nav1 = 104, Nav1Sby = 105, Nav2 = 106, Nav2Sby = 107;

    public const int Lat = 110, Lon = 111, WpNextLat = 112, WpNextLon = 113, WpPrevLat = 114, WpPrevLon = 115;
    public const int PlanActive = 116, Dtk = 117, WpDist = 118, WpEte = 119, WpPrev = 120;
    public const int ZuluTime = 121, ZuluDay = 122, LatFine = 123, LonFine = 124;

    public const int GearHandle = 130, GearNose = 131, GearLeft = 132, GearRight = 133, GearRetractable = 134;
    public const int FlapsIndex = 135, FlapsPositions = 136, FlapsAngle = 137;
    public const int ElevTrim = 138, RudderTrim = 139, AileronTrim = 140;
    public const int Nav1Cdi = 141, Nav1ToFrom = 142, Nav1Valid = 143, Nav1Obs = 144;
    public const int Nav2Cdi = 145, Nav2ToFrom = 146, Nav2Valid = 147, Nav2Obs = 148;
    public const int Nav1HasDme = 154, Nav1Dme = 155, Nav2HasDme = 156, Nav2Dme = 157;
    public const int Oat = 158, OnGround = 159, LocalTime = 160, TachHours = 161, TrueAlt = 162;
    public const int XpdrCode = 163, XpdrMode = 164, XpdrIdent = 165;
    public const int ComMic = 166, Com1Receive = 167, Com2Receive = 168;
    public const int PressAlt = 169, ApModes = 170, ApVs = 171, Marker = 172, AudioKeys = 173;
    public const int AdfActive = 174, AdfStby = 175, AdfBearing = 176, AdfValid = 177, GpsCdi = 178;

    // the second engine
    public const int Man2 = 180, Rpm2 = 181, OilP2 = 182, OilT2 = 183, FuelP2 = 184, FuelF2 = 185;
    public const int ChtAll2 = 186, EgtAll2 = 187, TachHours2 = 188;

    public const int Engines = 189;    // count of engines on the aircraft
    public const int Compass = 190, Aoa = 191, StallAoa = 192, MagVar = 193;
    public const int WindDir = 194, WindSpd = 195;
    public const int Battery = 196, AvionicsSwitch = 197, AvionicsBus = 198, PanelLight = 199;
    public const int AvionicsCircuits = 179;   // unpowered circuits, for the banner's 'AVIONICS'
    public const int DgHdg = 149;      // the HSI's own gyro heading

    public const int FuelSelector = 128, FuelShutoff = 129;

    // stuff only some aircraft report, past the 1-byte id range (WIDE_FIRST)
    public const int WideFirst = 0x100;
    public const int PropLever = 256, CowlFlaps = 257, EnginePower = 258, Coolant = 259;
    public const int Throttle = 260, XmsnOilP = 261, XmsnOilT = 262, RadioAlt = 263;
    // control position, for the roll/pitch spools on a USER L-var panel
    public const int BodyFwd = 264, BodyRight = 265;
    public const int Collective = 266, Governor = 267, Clutch = 268;
    public const int RotorBrake = 269, Chip = 270, RotorWarn = 271, CarbTemp = 272;
    public const int WideEnd = 1000;
    /// <summary>
    /// The range is half-open: 256 and 263 are wide, while 255 and 1000 are not.
    /// </summary>
    public static bool IsWide(int id) => id >= WideFirst && id < WideEnd;

    public const int LightBeacon = 67, LightNav = 68, LightStrobe = 69, LightLanding = 70, LightTaxi = 71;
    public const int ParkingBrake = 72, FuelPump = 73, Mixture = 74, Magnetos = 75, PitotHeat = 76;
    public const int CarbHeat = 77;
    public const int Alternator = 78;
    public const int Alternator2 = 82;   // second alternator / generator switch
    public const int Com1Station = 150, Com2Station = 151, Nav1Station = 152, Nav2Station = 153;

    // Pro state, ATC id and aircraft title. Not on the wire: Hub to board.
    public const int ProAccount = 200, AtcId = 201, AircraftName = 202;

    // Identity of the active aircraft - data, not controls. What the board
    // needs to know a known profile fits, or braces for GenericProfile when
    // it doesn't, without reading settings.json.
    //   EngineType     Piston 0, Jet 1, None 2, TurboProp 3, Electric 4, Turboshaft 5
    //   Helicopter     not derivable from EngineType (a turboshaft reads as such, not heli)
    //   DesignVs0/1    power-off stall speeds
    //   DesignVc       cruise speed
    //   DesignVr       rotation speed
    //   AircraftModel  the aircraft's model, for what EngineType/Helicopter can't tell apart
    public const int EngineType = 203, Helicopter = 204;
    public const int DesignVs0 = 205, DesignVs1 = 206, DesignVc = 207, DesignVr = 208;
    public const int AircraftModel = 209;

    // Weight and balance, for the MFD's Weight & Balance view - read from
    // the sim rather than a manually-entered settings panel. The station
    // count varies by model, so the count is its own field; stations 0..9
    // have a run of ids, stations 10..12 use free ids (38, 39, 79) instead.
    //   WbStations     count
    //   WbStation0..9  weight, station order
    //   TotalWeight, EmptyWeight, MaxGross
    //   CgPct, CgFwd, CgAft    %MAC
    //   FuelPerGal     weight per gallon
    //   Tank0..        per-tank quantity, tank index order
    //   TankCap0..     per-tank capacity
    //   Tanks          most tanks there are ids for
    //   StationNames   most stations there are ids for
    public const int WbStations = 210, WbStation0 = 211;
    public const int TotalWeight = 221, EmptyWeight = 222, MaxGross = 223;
    public const int CgPct = 224, CgFwd = 225, CgAft = 226;
    public const int FuelPerGal = 227, Tank0 = 228;
    /// <summary>
    /// A count, not an id. Tank0 + 7 covers 228..234, and TankCap0 + 7 covers 235..241.
    /// </summary>
    public const int Tanks = 7;
    /// <summary>
    /// A count, not an id. It covers stations 0..12.
    /// </summary>
    public const int StationNames = 13;
    public const int TankCap0 = 235;                 // through 241
    // wb station i's weight
    public static int WbStation(int i) => i < 10 ? WbStation0 + i : i switch { 10 => WbStation10, 11 => WbStation11, _ => WbStation12 };
    // wb station i's name; stations 10..12 use free ids
    public static int WbStationName(int i) => i < 10 ? WbStationName0 + i : i switch { 10 => WbStationName10, 11 => WbStationName11, _ => WbStationName12 };
    /// <summary>
    /// Ids whose value is text rather than a number: Wpt, Appr, Profile, WpPrev and the four
    /// station names.
    /// </summary>
    public static readonly int[] TextIds = { Wpt, Appr, Profile, WpPrev, Com1Station, Com2Station, Nav1Station, Nav2Station };

    // door states, a bitmask
    public const int Doors = 253;
    public const int WbStationName0 = 243;
    public const int WbStation10 = 38, WbStation11 = 39, WbStation12 = 79;
    public const int WbStationName10 = 242, WbStationName11 = 254, WbStationName12 = 255;

    /// <summary>6-decimal fraction of a coordinate (WASM's float32 runs out one place early).</summary>
    public static float Fine(double v) => (float)((v - (float)v) * 1_000_000.0);
}
