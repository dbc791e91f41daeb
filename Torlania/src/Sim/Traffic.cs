namespace Torlania.Sim;

// One other aircraft the sim can see.

public sealed record Traffic(string Ident, double Lat, double Lon, double AltFt,
	double Gs, double Track, double Vs, uint Id = 0)
{
	// Of a callsign seen more than once, one copy stays: a moving one first, then one the caller
	// keeps, then the nearest. Traffic without a callsign passes through untouched.
	public static List<Traffic> OnePerIdent(IEnumerable<Traffic> all, double lat, double lon,
		IReadOnlySet<uint>? kept = null)
	{
		// Scales longitude gaps by latitude; at latitude 60 one degree east counts half.
		var cos = Math.Cos(lat * Math.PI / 180);
		var list = all.ToList();
		// Records compare by value, so reference equality keeps only the one chosen instance when
		// duplicates are identical.
		var best = list.Where(t => t.Ident.Length > 0)
			.GroupBy(t => t.Ident, StringComparer.OrdinalIgnoreCase)
			.Select(g => g.OrderByDescending(t => t.Gs >= 1)
				.ThenByDescending(t => kept != null && t.Id != 0 && kept.Contains(t.Id))
				.ThenBy(t => double.IsNaN(lat) ? 0 : Distance(t)).First()).ToHashSet(ReferenceEqualityComparer.Instance);
		return list.Where(t => t.Ident.Length == 0 || best.Contains(t)).ToList();

		// Squared distance; enough for ordering, so no square root.
		double Distance(Traffic t) => Math.Pow(t.Lat - lat, 2) + Math.Pow((t.Lon - lon) * cos, 2);
	}

	// The nearest others, up to max: moving ones first, then slow ones, the stationary last.
	// One at this very spot and height is the own aircraft and is left out.
	public static IReadOnlyList<Traffic> Nearest(IEnumerable<Traffic> all, double lat, double lon, double alt,
		int max, Func<Traffic, bool>? stationary = null)
	{
		var cos = Math.Cos(lat * Math.PI / 180);
		// Distance is squared arc minutes, so 0.0004 means within 0.02 minutes, about 37 m.
		// Without stationary, only distance orders.
		return all.Where(t => Distance(t, lat, lon) > 0.0004 || Math.Abs(t.AltFt - alt) > 100).OrderBy(t => stationary != null ? stationary(t) ? 2 : t.Gs < 40 && Math.Abs(t.Vs) < 300 ? 1 : 0 : 0)
			.ThenBy(t => Distance(t, lat, lon)).Take(max).ToList();

		double Distance(Traffic t, double tlat, double tlon)
		{
			var y = (t.Lat - tlat) * 60;
			var x = (t.Lon - tlon) * 60 * cos;
			return x * x + y * y;
		}
	}
}
