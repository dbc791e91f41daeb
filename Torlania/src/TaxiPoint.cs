namespace Torlania;

/// <summary>
/// One point of an aerodrome's taxi network, read from the sim's own scenery
/// database.
/// </summary>
public sealed record TaxiPoint(int Type, float X, float Z);
