/*
 * Positional records for taxiway parking spots and for paths between graph points.
 */
namespace Torlania;
public sealed record TaxiParking(int Type, int Name, int Number, float Heading, float Radius, float X, float Z);
public sealed record TaxiPath(int Type, float Width, int RunwayNumber, int RunwayDesignator, int Start, int End, int NameIndex);
