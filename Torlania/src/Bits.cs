/*
 * ApBit, AudioBit and SwitchBit number their members consecutively from zero with no duplicates,
 * so each value can index one bit of a flag word.
 */
namespace Torlania;

public enum ApBit
{
    Ap = 0,
    Fd = 1,
    Yd = 2,
    Hdg = 3,
    Nav = 4,
    Apr = 5,
    Bc = 6,
    Alt = 7,
    Vs = 8,
    Flc = 9,
    Lvl = 10,
    Gs = 11,
    Vnv = 12,
}

public enum AudioBit
{
    Nav1 = 0,
    Nav2 = 1,
    Dme = 2,
    Adf = 3,
    Mkr = 4,
    Spkr = 5,
}

public enum SwitchBit
{
    Battery = 0,
    Alternator = 1,
    FuelPump = 2,
    Beacon = 3,
    Landing = 4,
    Taxi = 5,
    Nav = 6,
    Strobe = 7,
    PitotHeat = 8,
    Avionics = 9,
    ParkingBrake = 10,
    CarbHeat = 11,
    Gen1 = 12,
    Gen2 = 13,
}
