/*
 * NavaidType starts at 1, so zero names no member; PlanLoadStatus starts at None.
 */
namespace Torlania.Sim;

public enum NavaidType : byte
{
    Vor = 1,
    VorDme = 2,
    Ndb = 3,
}

public enum PlanLoadStatus
{
    None = 0,
    Pending = 1,
    Loaded = 2,
    Rejected = 3,
    Unconfirmed = 4,
    NoSim = 5,
    TooShort = 6,
    Unsupported = 7,
}
