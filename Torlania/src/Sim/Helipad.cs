/*
 * Describes one helipad's position, size, heading and surface.
 */
namespace Torlania.Sim;

/// <summary>
/// Lighted is nullable and defaults to null when not supplied.
/// </summary>
public sealed record Helipad(double Lat, double Lon, double ElevationFt, double Heading,
	double LengthFt, double WidthFt, int Surface, int Type, bool? Lighted = null);
