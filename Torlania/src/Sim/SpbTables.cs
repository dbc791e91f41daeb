namespace Torlania.Sim;

/// <summary>
/// The .spb text encoding table that CommunityPackage.EncodeText reads: one row of 250 bytes a
/// character, base64. The simulator's own table cannot be had here, so this is the plainest one:
/// every column of a character's row holds that character's ASCII byte, for the '\0' terminator and
/// each character the panel strings use.
/// </summary>
public static class SpbTables
{
    public static readonly Dictionary<char, string> Rows =
        "\0-./ABCEGIKLNOPRTU_abehiklmnoprst".ToDictionary(c => c,
            c => Convert.ToBase64String(Enumerable.Repeat((byte)c, 250).ToArray()));
}
