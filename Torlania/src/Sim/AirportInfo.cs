/*
 * Value record describing one airport and its facilities.
 */
namespace Torlania.Sim;

/// <summary>
/// Helipads defaults to null rather than an empty list.
/// </summary>
public sealed record AirportInfo(string Ident, IReadOnlyList<Runway> Runways,
	IReadOnlyList<AirportFrequency> Frequencies, string Name = "",
	IReadOnlyList<Helipad>? Helipads = null);
