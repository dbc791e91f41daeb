/*
 * Builds the byte packets the host sends to the box and parses the few the box sends back, all as
 * static functions with no shared state. List builders cap the item count at 255 and split records
 * into chunks headed by type, total and the index of the chunk's first record, so a receiver can
 * place each record by position; an empty list still yields one header-only chunk. Multi-byte
 * numbers are little-endian, text fields are ASCII cut to a fixed width, and out-of-range numbers
 * are clamped or wrapped rather than rejected. Parsers return null when the packet is too short or
 * has the wrong type byte.
 */
namespace Torlania.Protocol;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using Torlania.Sim;

/// <summary>
/// Packet shapes exchanged with the box. Pure functions; the transport owns
/// framing.
/// </summary>
public static class Packets
{
    /// <summary>
    /// Also sets the navaid chunk size. Thirteen pads fit both the 16-bit lighting masks and the
    /// packet: 7 + 13 * 18 + 4 = 245 bytes.
    /// </summary>
    public const int MaxHelipads = 13; // per-airport helipad list cap (fixed-size packet)
    // ---- host -> box ------------------------------------------------------
    public static byte[] HelloRequest() => [(byte)PacketType.HelloReq];

    /// <summary>
    /// Seconds are clamped to 1..255 to fit one byte; text longer than 23 characters is cut, and
    /// shorter text makes a shorter packet because Cat adds no padding.
    /// </summary>
    public static byte[] Identify(string text, int seconds) => Cat([
        [(byte)PacketType.Identify],
        [(byte)Math.Clamp(seconds, 1, 255)],
        System.Text.Encoding.ASCII.GetBytes(text.Length > 23 ? text[..23] : text),
    ]);

    /// <summary>
    /// The id keeps only its low byte and the text at most 15 characters, sent unpadded at the end
    /// of the packet as in Identify.
    /// </summary>
    public static byte[] Text(int id, string text) => Cat([
        [(byte)PacketType.Text],
        [(byte)id],
        System.Text.Encoding.ASCII.GetBytes(text.Length > 15 ? text[..15] : text),
    ]);

    /// Airport list chunked: [type][total][first][15-byte records...], up to 16
    /// records per chunk.
    public static IEnumerable<byte[]> Airports(IReadOnlyList<Airport> list)
    {
        // Only the first 255 airports are sent because total and first each travel in one byte;
        // with 300 airports the chunks start at 0, 16, ..., 240 and the last carries 15.
        var total = Math.Min(list.Count, 255);
        // An empty list still gets a header-only packet with total 0, so a receiver sees an
        // explicit empty list.
        if (total == 0) { yield return [(byte)PacketType.Airports, 0, 0]; yield break; }
        const int recordSize = 15; // ident5 + lat4 + lon4 + elev2
        var first = 0;
        while (first < total)
        {
            var take = Math.Min(16, total - first);
            // Sixteen 15-byte records give at most 3 + 240 = 243 bytes per chunk.
            var p = new byte[3 + take * recordSize];
            p[0] = (byte)PacketType.Airports;
            p[1] = (byte)total;
            p[2] = (byte)first;
            for (var k = 0; k < take; k++)
            {
                var a = list[first + k];
                var o = 3 + k * recordSize;
                // The buffer starts zeroed, so an ident shorter than five characters leaves zero
                // bytes after it.
                System.Text.Encoding.ASCII.GetBytes(a.Ident.Length > 5 ? a.Ident[..5] : a.Ident).CopyTo(p, o);
                BinaryPrimitives.TryWriteSingleLittleEndian(p.AsSpan(o + 5), (float)a.Lat);
                BinaryPrimitives.TryWriteSingleLittleEndian(p.AsSpan(o + 9), (float)a.Lon);
                // Elevation is rounded and clamped to the signed 16-bit range instead of wrapping.
                BinaryPrimitives.TryWriteInt16LittleEndian(p.AsSpan(o + 13),
                    (short)Math.Clamp(Math.Round(a.ElevationFt), short.MinValue, short.MaxValue));
            }
            yield return p;
            first += take;
        }
    }

    /// Helipad list for one airport: [type][ident5][count][18-byte pads][known mask][lighted mask].
    public static byte[] HelipadsPacket(string ident, IReadOnlyList<Helipad> pads)
    {
        // Pads beyond MaxHelipads are dropped, and the count byte reports only the pads actually
        // sent.
        var hp = pads.Take(MaxHelipads).ToList();
        var p = new byte[7 + hp.Count * 18 + 4];
        p[0] = (byte)PacketType.Helipads;
        System.Text.Encoding.ASCII.GetBytes(ident.Length > 5 ? ident[..5] : ident).CopyTo(p, 1);
        p[6] = (byte)hp.Count;
        var o = 7;
        foreach (var h in hp)
        {
            BinaryPrimitives.TryWriteSingleLittleEndian(p.AsSpan(o), (float)h.Lat);
            BinaryPrimitives.TryWriteSingleLittleEndian(p.AsSpan(o + 4), (float)h.Lon);
            // Heading is brought into 0..360 even when negative, then sent in tenths: -5 becomes
            // 355 and so 3550, while 359.96 rounds to 3600 and is clamped to 3599.
            BinaryPrimitives.TryWriteUInt16LittleEndian(p.AsSpan(o + 8),
                (ushort)Math.Clamp(Math.Round((((h.Heading % 360) + 360) % 360) * 10), 0, 3599));
            BinaryPrimitives.TryWriteUInt16LittleEndian(p.AsSpan(o + 10),
                (ushort)Math.Clamp(Math.Round(h.LengthFt), 0, 65535));
            BinaryPrimitives.TryWriteUInt16LittleEndian(p.AsSpan(o + 12),
                (ushort)Math.Clamp(Math.Round(h.WidthFt), 0, 65535));
            BinaryPrimitives.TryWriteInt16LittleEndian(p.AsSpan(o + 14),
                (short)Math.Clamp(Math.Round(h.ElevationFt), short.MinValue, short.MaxValue));
            // Surface codes outside 0..254 are sent as 0xFF.
            p[o + 16] = h.Surface is >= 0 and < 255 ? (byte)h.Surface : (byte)0xFF;
            p[o + 17] = (byte)Math.Clamp(h.Type, 0, 255);
            o += 18;
        }
        // Lighted is a nullable bool: bit i of known is set when pad i has a value, and bit i of
        // lighted when that value is true, so known set with lighted clear means unlit while known
        // clear means no data. Sixteen bits cover the thirteen-pad cap.
        var known = 0;
        var lighted = 0;
        for (var i = 0; i < hp.Count; i++)
        {
            if (hp[i].Lighted is { } lit)
            {
                known |= 1 << i;
                if (lit) lighted |= 1 << i;
            }
        }
        BinaryPrimitives.TryWriteUInt16LittleEndian(p.AsSpan(o), (ushort)known);
        BinaryPrimitives.TryWriteUInt16LittleEndian(p.AsSpan(o + 2), (ushort)lighted);
        return p;
    }

    /// Flight plan chunks: [type][total][first][21-byte records...], 11 per chunk.
    public static IEnumerable<byte[]> FlightPlan(IReadOnlyList<PlanPoint> list, PacketType type = PacketType.FlightPlan)
    {
        const int recordSize = 21; // ident8 + kind1 + lat4 + lon4 + alt4
        // Same chunk scheme as Airports; the type parameter lets this layout go out under another
        // packet type.
        var total = Math.Min(list.Count, 255);
        if (total == 0) { yield return [(byte)type, 0, 0]; yield break; }
        var first = 0;
        while (first < total)
        {
            // Eleven 21-byte records give 3 + 231 = 234 bytes per chunk, using the same record
            // offsets FlightPlanReader.Add reads.
            var take = Math.Min(11, total - first);
            var p = new byte[3 + take * recordSize];
            p[0] = (byte)type;
            p[1] = (byte)total;
            p[2] = (byte)first;
            for (var k = 0; k < take; k++)
            {
                var w = list[first + k];
                var o = 3 + k * recordSize;
                System.Text.Encoding.ASCII.GetBytes(w.Ident.Length > 8 ? w.Ident[..8] : w.Ident).CopyTo(p, o);
                p[o + 8] = w.Kind;
                BinaryPrimitives.TryWriteSingleLittleEndian(p.AsSpan(o + 9), (float)w.Lat);
                BinaryPrimitives.TryWriteSingleLittleEndian(p.AsSpan(o + 13), (float)w.Lon);
                BinaryPrimitives.TryWriteSingleLittleEndian(p.AsSpan(o + 17), w.AltFt);
            }
            yield return p;
            first += take;
        }
    }

    /// Traffic list v1: 24-byte records, 10 per chunk.
    public static IEnumerable<byte[]> TrafficList(IReadOnlyList<Traffic> list)
    {
        // Ten 24-byte records give at most 243 bytes per chunk; each record is filled by
        // TrafficEntry.
        const int recordSize = 24; // lat4 + lon4 + alt/10 2 + track 2 + vs/10 2 + gs 2 + ident8
        var total = Math.Min(list.Count, 255);
        if (total == 0) { yield return [(byte)PacketType.Traffic, 0, 0]; yield break; }
        var first = 0;
        while (first < total)
        {
            var take = Math.Min(10, total - first);
            var p = new byte[3 + take * recordSize];
            p[0] = (byte)PacketType.Traffic;
            p[1] = (byte)total;
            p[2] = (byte)first;
            for (var k = 0; k < take; k++)
            {
                var t = list[first + k];
                var o = 3 + k * recordSize;
                TrafficEntry(p, o, t);
            }
            yield return p;
            first += take;
        }
    }

    /// Traffic list v2 [38][seq][count][first][records...]: 28-byte records (core +
    /// 4-byte target id); chunks carry up to 8.
    public static IEnumerable<byte[]> TrafficList2(IReadOnlyList<Traffic> list, byte seq)
    {
        var total = Math.Min(list.Count, 255);
        // Version 2 puts a caller-supplied seq byte after the type, so the header is four bytes
        // and an empty list sends [type, seq, 0, 0].
        if (total == 0) { yield return [(byte)PacketType.Traffic2, seq, 0, 0]; yield break; }
        const int recordSize = 28;
        var first = 0;
        while (first < total)
        {
            // Eight 28-byte records give 4 + 224 = 228 bytes; the target id follows the 24-byte
            // core at offset 24.
            var take = Math.Min(8, total - first);
            var p = new byte[4 + take * recordSize];
            p[0] = (byte)PacketType.Traffic2;
            p[1] = seq;
            p[2] = (byte)total;
            p[3] = (byte)first;
            for (var k = 0; k < take; k++)
            {
                var t = list[first + k];
                var o = 4 + k * recordSize;
                TrafficEntry(p, o, t);
                BinaryPrimitives.TryWriteUInt32LittleEndian(p.AsSpan(o + 24), t.Id);
            }
            yield return p;
            first += take;
        }
    }

    /// <summary>
    /// Writes the 24-byte traffic core shared by both list versions at offset o. Altitude and
    /// vertical speed go as tens, rounded and clamped to short, so 12344 ft becomes 1234; ground
    /// speed is clamped to 0..65535.
    /// </summary>
    static void TrafficEntry(byte[] p, int o, Traffic t)
    {
        BinaryPrimitives.TryWriteSingleLittleEndian(p.AsSpan(o), (float)t.Lat);
        BinaryPrimitives.TryWriteSingleLittleEndian(p.AsSpan(o + 4), (float)t.Lon);
        BinaryPrimitives.TryWriteInt16LittleEndian(p.AsSpan(o + 8),
            (short)Math.Clamp(Math.Round(t.AltFt / 10), short.MinValue, short.MaxValue));
        // Track is rounded first and then wrapped into 0..359, so 359.6 becomes 360 and then 0,
        // and -10 becomes 350.
        BinaryPrimitives.TryWriteUInt16LittleEndian(p.AsSpan(o + 10),
            (ushort)(((int)Math.Round(t.Track) % 360 + 360) % 360));
        BinaryPrimitives.TryWriteInt16LittleEndian(p.AsSpan(o + 12),
            (short)Math.Clamp(Math.Round(t.Vs / 10), short.MinValue, short.MaxValue));
        BinaryPrimitives.TryWriteUInt16LittleEndian(p.AsSpan(o + 14),
            (ushort)Math.Clamp(Math.Round(t.Gs), 0, 65535));
        // The ident fills the last 8 bytes, with zero bytes after it when shorter.
        System.Text.Encoding.ASCII.GetBytes(t.Ident.Length > 8 ? t.Ident[..8] : t.Ident).CopyTo(p, o + 16);
    }

    /// Nav aid list: 18-byte records, 13 per chunk. The frequency is in kHz (0 = none).
    public static IEnumerable<byte[]> NavaidList(IReadOnlyList<Navaid> list)
    {
        const int recordSize = 18; // ident5 + type1 + lat4 + lon4 + freq4
        var total = Math.Min(list.Count, 255);
        if (total == 0) { yield return [(byte)PacketType.Navaids, 0, 0]; yield break; }
        var first = 0;
        while (first < total)
        {
            // Chunk size comes from MaxHelipads, 13, giving 3 + 13 * 18 = 237 bytes per chunk.
            var take = Math.Min(MaxHelipads, total - first);
            var p = new byte[3 + take * recordSize];
            p[0] = (byte)PacketType.Navaids;
            p[1] = (byte)total;
            p[2] = (byte)first;
            for (var k = 0; k < take; k++)
            {
                var navaid = list[first + k];
                var o = 3 + k * recordSize;
                System.Text.Encoding.ASCII.GetBytes(navaid.Ident.Length > 5 ? navaid.Ident[..5] : navaid.Ident).CopyTo(p, o);
                p[o + 5] = (byte)navaid.Type;
                BinaryPrimitives.TryWriteSingleLittleEndian(p.AsSpan(o + 6), (float)navaid.Lat);
                BinaryPrimitives.TryWriteSingleLittleEndian(p.AsSpan(o + 10), (float)navaid.Lon);
                // Negative frequencies are sent as 0, the value for none.
                BinaryPrimitives.TryWriteUInt32LittleEndian(p.AsSpan(o + 14), (uint)Math.Max(0, navaid.FreqKhz));
            }
            yield return p;
            first += take;
        }
    }

    /// Airport Info: [21][ident5][runwayCount][frequencyCount][runway
    /// 21-byte records][frequency 5-byte records][surface codes][name
    /// len+bytes]. Bounded to 250 bytes.
    public static byte[] AirportInfoPacket(AirportInfo info)
    {
        // Up to 8 runways and 12 frequencies are kept; core counts the 8-byte header, 21 bytes per
        // runway, 5 per frequency and one surface byte per runway, so the largest core is 8 + 168
        // + 60 + 8 = 244.
        var rs = info.Runways.Take(8).ToList();
        var fs = info.Frequencies.Take(12).ToList();
        var core = 8 + rs.Count * 21 + fs.Count * 5 + rs.Count;
        // Characters outside printable ASCII 32..126 are removed before encoding, so each kept
        // character gives exactly one name byte.
        var name = System.Text.Encoding.ASCII.GetBytes(
            new string(info.Name.Where(c => c is >= (char)32 and <= (char)126).ToArray()));
        // The name is cut to fit Frames.MaxPayload after the core and its one length byte; if no
        // room remains it becomes empty and neither the length byte nor the name is written.
        name = name[..Math.Min(name.Length, Math.Max(0, Frames.MaxPayload - core - 1))];
        var p = new byte[core + (name.Length > 0 ? 1 + name.Length : 0)];
        p[0] = (byte)PacketType.AirportInfo;
        System.Text.Encoding.ASCII.GetBytes(info.Ident.Length > 5 ? info.Ident[..5] : info.Ident).CopyTo(p, 1);
        p[6] = (byte)rs.Count;
        p[7] = (byte)fs.Count;
        var o = 8;
        foreach (var r in rs)
        {
            System.Text.Encoding.ASCII.GetBytes(r.Designator.Length > 7 ? r.Designator[..7] : r.Designator).CopyTo(p, o);
            BinaryPrimitives.TryWriteUInt16LittleEndian(p.AsSpan(o + 7),
                (ushort)Math.Clamp(Math.Round((((r.Heading % 360) + 360) % 360) * 10), 0, 3599));
            BinaryPrimitives.TryWriteUInt16LittleEndian(p.AsSpan(o + 9), (ushort)Math.Clamp(Math.Round(r.LengthFt), 0, 65535));
            BinaryPrimitives.TryWriteUInt16LittleEndian(p.AsSpan(o + 11), (ushort)Math.Clamp(Math.Round(r.WidthFt), 0, 65535));
            BinaryPrimitives.TryWriteSingleLittleEndian(p.AsSpan(o + 13), (float)r.Lat);
            BinaryPrimitives.TryWriteSingleLittleEndian(p.AsSpan(o + 17), (float)r.Lon);
            o += 21;
        }
        foreach (var f in fs)
        {
            p[o] = (byte)Math.Clamp(f.Type, 0, 255);
            BinaryPrimitives.TryWriteUInt32LittleEndian(p.AsSpan(o + 1), (uint)f.Khz);
            o += 5;
        }
        // Surface codes follow the frequencies as one byte per runway, in runway order, with 0xFF
        // for codes outside 0..254.
        foreach (var r in rs) p[o++] = r.Surface is >= 0 and < 255 ? (byte)r.Surface : (byte)0xFF;
        if (name.Length > 0) { p[o++] = (byte)name.Length; name.CopyTo(p, o); }
        return p;
    }

    /// Instrument values: [16][id1 + f32 value...], up to 49 per packet.
    public static IEnumerable<byte[]> Values(IReadOnlyList<(int, float)> values)
    {
        // Unlike the list builders, an empty input yields no packet at all. Forty-nine 5-byte
        // entries make at most 246 bytes; only the low byte of each id is written.
        for (var start = 0; start < values.Count; start += 49)
        {
            var take = Math.Min(49, values.Count - start);
            var p = new byte[1 + take * 5];
            p[0] = (byte)PacketType.Values;
            for (var k = 0; k < take; k++)
            {
                var (id, value) = values[start + k];
                p[1 + k * 5] = (byte)id;
                BinaryPrimitives.WriteSingleLittleEndian(p.AsSpan(2 + k * 5), value);
            }
            yield return p;
        }
    }

    /// Instrument values with 16-bit ids: [24][id2 + f32 value...], up to 41 per packet.
    public static IEnumerable<byte[]> Values16(IReadOnlyList<(int, float)> values)
    {
        // Forty-one 6-byte entries make at most 247 bytes; each id is written as an unsigned
        // 16-bit value.
        for (var start = 0; start < values.Count; start += 41)
        {
            var take = Math.Min(41, values.Count - start);
            var p = new byte[1 + take * 6];
            p[0] = (byte)PacketType.Values16;
            for (var k = 0; k < take; k++)
            {
                var (id, value) = values[start + k];
                BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(1 + k * 6), (ushort)id);
                BinaryPrimitives.WriteSingleLittleEndian(p.AsSpan(3 + k * 6), value);
            }
            yield return p;
        }
    }

    // ---- box -> host ------------------------------------------------------
    private static string CString(ReadOnlySpan<byte> s)
    {
        // Reads a zero-terminated ASCII field; when no zero byte is present the whole fixed-width
        // span is the string.
        var end = s.IndexOf((byte)0);
        return System.Text.Encoding.ASCII.GetString(end < 0 ? s : s[..end]);
    }

    public static Hello ParseHello(byte[] p)
    {
        // A Hello needs at least 44 bytes: after two one-byte fields, three text fields of 13, 16
        // and 12 bytes start at offsets 3, 16 and 32.
        if (p.Length < 44 || p[0] != (byte)PacketType.Hello) return null;
        return new Hello(p[1], (Page)p[2], CString(p.AsSpan(3, 13)), CString(p.AsSpan(16, 16)), CString(p.AsSpan(32, 12)));
    }

    public static Status ParseStatus(byte[] p)
    {
        if (p.Length < 14 || p[0] != (byte)PacketType.Status) return null;
        var framesReceived = BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(2));
        var framesDropped = BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(6));
        var uptimeSeconds = BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(10));
        // Byte 14 is optional: a 14-byte status reports follows as -1, a longer one carries its
        // value 0..255.
        var follows = p.Length < 15 ? -1 : p[14];
        return new Status((Page)p[1], framesReceived, framesDropped, uptimeSeconds, follows);
    }

    public static BoardEvent ParseEvent(byte[] p)
    {
        if (p.Length < 4 || p[0] != (byte)PacketType.Event) return null;
        // The value is read as signed 16-bit little-endian, so it ranges from -32768 to 32767.
        return new BoardEvent((Command)p[1], BinaryPrimitives.ReadInt16LittleEndian(p.AsSpan(2)));
    }

    private static byte[] Cat(IReadOnlyList<byte[]> parts)
    {
        // Sizes the result from the sum of part lengths, then copies the parts in order.
        var o = new byte[parts.Sum(p => p.Length)];
        var at = 0;
        foreach (var pt in parts) { pt.CopyTo(o, at); at += pt.Length; }
        return o;
    }
}
