namespace Torlania.Sim;

// Tracks where each aircraft was last seen to move; one that stays within MovedM for
// StillAfter counts as stationary. Seen feeds it each refresh, out of what the sim sees now.
public sealed class TrafficMotion
{
	public static readonly TimeSpan StillAfter = TimeSpan.FromSeconds(10);
	public const double MovedM = 5;

	readonly Dictionary<uint, (double Lat, double Lon, DateTime At)> held = new();
	readonly HashSet<uint> still = new();

	public void Seen(IEnumerable<Traffic> all, DateTime now)
	{
		var listed = new HashSet<uint>();
		foreach (var c in all)
		{
			// Id 0 is never tracked; a repeated id in one batch uses its first entry.
			if (c.Id == 0 || !listed.Add(c.Id)) continue;
			// Compares against the anchor, not the last position, so slow drift adds up until it
			// passes MovedM.
			if (held.TryGetValue(c.Id, out var h) && Metres(h.Lat, h.Lon, c.Lat, c.Lon) <= MovedM)
			{
				// E.g. anchored at 0 s, the aircraft turns stationary on the first refresh at 10 s
				// or later.
				if (now - h.At >= StillAfter) still.Add(c.Id);
			}
			else
			{
				held[c.Id] = (c.Lat, c.Lon, now);
				still.Remove(c.Id);
			}
		}

		// Left the sim's own list: gone too, so the same id turned up again later starts over.
		foreach (var id in held.Keys.Where(id => !listed.Contains(id)).ToList())
		{
			held.Remove(id);
			still.Remove(id);
		}
	}

	public bool Stationary(Traffic t) => t.Id != 0 && still.Contains(t.Id);

	// What goes out: a stationary aircraft without a callsign is dropped, and a stationary
	// one's speed reads zero.
	public List<Traffic> Sendable(IEnumerable<Traffic> all)
		=> all.Where(t => !Stationary(t) || t.Ident.Length > 0)
			.Select(t => Stationary(t) && t.Gs != 0 ? t with { Gs = 0 } : t).ToList();

	static double Metres(double lat0, double lon0, double lat1, double lon1)
	{
		// 111120 metres per degree, that is 60 × 1852.
		var y = (lat1 - lat0) * 111120;
		var x = (lon1 - lon0) * 111120 * Math.Cos(lat0 * Math.PI / 180);
		return Math.Sqrt(x * x + y * y);
	}
}
