namespace Torlania.Protocol;

// Physical framing for serial links.  Each frame is COBS-encoded (so 0x00 can only ever be a
// delimiter) between delimiters, and carries its own CRC-16, because the PC side has no
// reliable way to know a byte arrived flipped.
//
// Encode/Decode are pure functions over byte arrays, so the wire format can be checked in a
// unit test.
public static class Frames
{
    public const int MaxPayload = 250;

    // CRC-16/CCITT-FALSE: poly 0x1021, init 0xFFFF, no reflection, no final xor.
    // check("123456789") == 0x29B1.
    public static ushort Crc16(ReadOnlySpan<byte> p)
    {
        ushort crc = 0xFFFF;
        foreach (byte b in p)
        {
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }

    // payload + 2-byte CRC → COBS → 0x00 delimiters.  Multiple frames can be concatenated.
    public static byte[] Encode(ReadOnlySpan<byte> payload)
    {
        // 250 bytes of payload plus 2 of CRC stays under 254, so a body of non-zero bytes fits in
        // one COBS block.
        if (payload.Length > MaxPayload) throw new ArgumentException("payload too long");
        var body = new byte[payload.Length + 2];
        payload.CopyTo(body);
        ushort crc = Crc16(payload);
        // The CRC is stored low byte first.
        body[^2] = (byte)(crc & 0xFF);
        body[^1] = (byte)(crc >> 8);

        // Each code byte is 1 plus the number of non-zero bytes up to the next zero.  Example:
        // body 11 00 22 encodes as 00 02 11 02 22 00.
        var o = new List<byte> { 0 };            // first delimiter
        int codeAt = 0; byte code = 1;
        foreach (byte b in body)
        {
            if (b == 0) { o[codeAt] = code; codeAt = o.Count; o.Add(0); code = 1; }
            else
            {
                o.Add(b);
                // After 254 non-zero bytes the block closes with code 0xFF, which carries no
                // implied zero.
                if (++code == 0xFF) { o[codeAt] = code; codeAt = o.Count; o.Add(0); code = 1; }
            }
        }
        o[codeAt] = code;
        o.Add(0);                                // closing delimiter
        return o.ToArray();
    }

    // Returns the payload, or null if the frame is malformed or its CRC does not match.
    public static byte[]? Decode(ReadOnlySpan<byte> frame)
    {
        // The frame is passed with both 0x00 delimiters stripped; a leading 0x00 returns null.
        var decoded = new byte[frame.Length];
        int len = 0;
        for (int p = 0; p < frame.Length;)
        {
            int code = frame[p++];
            if (code == 0 || p + code - 1 > frame.Length) return null;
            for (int i = 1; i < code; i++) decoded[len++] = frame[p++];
            // Every block implies a zero, except a 0xFF block and the last block.
            if (code != 0xFF && p < frame.Length) decoded[len++] = 0;
        }
        // At least one payload byte plus the 2 CRC bytes are required.
        if (len < 3) return null;
        int n = len - 2;
        ushort got = (ushort)(decoded[n] | (decoded[n + 1] << 8));
        return Crc16(decoded.AsSpan(0, n)) == got ? decoded.AsSpan(0, n).ToArray() : null;
    }
}
