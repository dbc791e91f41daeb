namespace Torlania.Sim;

/// <summary>One flight plan point: coordinates and an altitude.</summary>
public sealed record PlanPoint(double Lat, double Lon, double Alt);
