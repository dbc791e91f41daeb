/*
 * Byte codes for the board protocol: BoardLink.Dispatch casts the first byte of each decoded
 * payload to PacketType, while Command and Page list further byte values.
 */
namespace Torlania.Protocol;

public enum Command : byte
{
    Baro = 0,
    BaroStd = 1,
    HdgBug = 2,
    HdgSync = 3,
    AltSel = 4,
    AltSync = 5,
    SpdSel = 6,
    SpdSync = 7,
    Crs = 8,
    CrsSync = 9,
    NavSource = 10,
    Com1Whole = 11,
    Com1Frac = 12,
    Com1Swap = 13,
    Com2Whole = 14,
    Com2Frac = 15,
    Com2Swap = 16,
    Nav1Whole = 17,
    Nav1Frac = 18,
    Nav1Swap = 19,
    Nav2Whole = 20,
    Nav2Frac = 21,
    Nav2Swap = 22,
    GearToggle = 23,
    Flaps = 24,
    ElevTrim = 25,
    Crs2 = 26,
    XpdrCode = 27,
    XpdrMode = 28,
    XpdrIdent = 29,
    ComMic = 30,
    ComMon = 31,
    ApKey = 32,
    ApWheel = 33,
    AudioKey = 34,
    AdfTune = 35,
    AdfSwap = 36,
    Crs2Sync = 37,
    GpsObs = 38,
    GpsObsMode = 39,
    /// <summary>
    /// Values 41 to 48 have no member; casting such a byte still gives a Command, whose ToString is
    /// the number, for example "45".
    /// </summary>
    PayloadSet0 = 40,
    PayloadSet9 = 49,
    FuelSet0 = 50,
    FuelSet6 = 56,
    LightMode = 60,
    LightFlood = 61,
    LightBacklight = 62,
    LightDisplay = 63,
    AnnunTest = 64,
    DgTurn = 65,
    DgSync = 66,
    FuelSelect = 67,
    FuelShutoff = 68,
    Switch = 69,
    Magnetos = 70,
    LightGlare = 71,
    LightInstruments = 72,
    RudderTrim = 73,
    PropLever = 74,
    CowlFlaps = 75,
    /// <summary>
    /// 77 has no member between PayloadSet10 and PayloadSet12, nor do 57 to 59.
    /// </summary>
    PayloadSet10 = 76,
    PayloadSet12 = 78,
    EngineMaster = 79,
    Starter = 80,
    Throttle = 81,
}

public enum PacketType : byte
{
    /// <summary>
    /// Members are out of numeric order; Dispatch acts only on Hello, Status, Event,
    /// FlightPlanLoad, Query and Share, ignoring others such as Values16 (24).
    /// </summary>
    HelloReq = 1,
    Hello = 2,
    Identify = 3,
    Values = 16,
    Values16 = 24,
    Text = 17,
    Airports = 18,
    Traffic = 19,
    Navaids = 20,
    AirportInfo = 21,
    FlightPlan = 22,
    FlightPlanLoad = 34,
    Query = 35,
    Answer = 23,
    Event = 32,
    Status = 33,
    Shared = 36,
    Share = 37,
    Traffic2 = 38,
    Helipads = 39,
}

public enum Page : byte
{
    PFD = 0,
    HSI = 1,
    CDI = 2,
    EIS = 3,
    EGT = 4,
    CHT = 5,
    FUEL = 6,
}
