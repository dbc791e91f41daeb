/*
 * Holds airport, navaid, runway and frequency records, and ranks airports or navaids by flat-earth
 * distance from a position, keeping the closest max.
 */
namespace Torlania.Sim;


public sealed record Airport(string Ident, double Lat, double Lon, double ElevationFt, string Region = "")
{
    public static IReadOnlyList<Airport> Nearest(IEnumerable<Airport> all, double lat, double lon, int max)
    {
        // Longitude differences are scaled by the cosine of the reference latitude. At latitude 60
        // the cosine is 0.5, so one degree east counts as half a degree north. Squared distances
        // keep the order, so no root is taken.
        var cos = Math.Cos(lat * Math.PI / 180);
        return all.OrderBy(a =>
            {
                var dLat = a.Lat - lat;
                var dLon = (a.Lon - lon) * cos;
                return dLon * dLon + dLat * dLat;
            })
            .Take(max).ToList();
    }
}

public sealed record Navaid(string Ident, NavaidType Type, double Lat, double Lon, int FreqKhz)
{
    public static IReadOnlyList<Navaid> Nearest(IEnumerable<Navaid> all, double lat, double lon, int max)
    {
        var cos = Math.Cos(lat * Math.PI / 180);
        return all.OrderBy(n => Math.Pow(n.Lat - lat, 2) + Math.Pow((n.Lon - lon) * cos, 2))
            .Take(max).ToList();
    }
}

public sealed record Runway(string Designator, double Heading, double LengthFt, double WidthFt,
    double Lat, double Lon, int Surface = -1);

public sealed record AirportFrequency(int Type, int Khz);
