/*
 * Names the shared documents, gives each a size cap, and turns a document's JSON into packets:
 * Share asks for a change under a sequence number, Shared announces a revision with an
 * acknowledged sequence. Both cut the JSON into 240-byte chunks tagged with part index and part
 * count. ShareReader collects Share chunks for one document and sequence until every part is
 * present, then returns the joined JSON.
 */
namespace Torlania.Protocol;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Shared app documents: the size caps, names, and the chunker and
/// reassembler for packets 36/37.
/// </summary>
public static class SharedDocs
{
    public const int Lighting = 1;
    public const int Transponder = 2;
    public const int Units = 3;
    public const int Instruments = 4;
    public const int Aircraft = 5;
    public const int Navigator = 6;
    public const int Checklist = 7;
    public const int FlightPlan = 8;
    public const int Stickers = 9;

    /// The document ids.
    public static readonly int[] Known = [Lighting, Transponder, Units, Instruments, Aircraft, Navigator, Checklist, FlightPlan, Stickers];

    /// <summary>
    /// 255 chunks of 240 bytes hold 61200 bytes, enough for the largest cap of 60000, which needs
    /// 250 chunks.
    /// </summary>
    const int ChunkBytes = 240;

    /// The per-document size cap.
    public static int MaxBytes(int doc) => doc switch
    {
        Navigator => 16384,
        Checklist => 32768,
        FlightPlan => 60000,
        Stickers => 32768,
        _ => 4096,
    };

    public static string Name(int doc) => doc switch
    {
        Lighting => "panel lighting",
        Transponder => "transponder",
        Units => "units",
        Instruments => "instruments",
        Aircraft => "aircraft",
        Navigator => "navigator",
        Checklist => "checklist",
        FlightPlan => "flight plan",
        Stickers => "stickers",
        _ => $"shared document {doc}",
    };

    /// Ask-to-change packet (37): [37][doc][seq2][part][parts] + a chunk.
    public static IEnumerable<byte[]> Share(int doc, int seq, byte[] json)
    {
        foreach (var (i, n, part) in Split(json))
        {
            var p = new byte[6 + part.Length];
            p[0] = (byte)PacketType.Share;
            p[1] = (byte)doc;
            BinaryPrimitives.TryWriteUInt16LittleEndian(p.AsSpan(2), (ushort)seq);
            p[4] = (byte)i;
            p[5] = (byte)n;
            part.CopyTo(p, 6);
            yield return p;
        }
    }

    /// State announce (36): [36][doc][rev4][ack2][part][parts] + a chunk.
    public static IEnumerable<byte[]> Shared(int doc, int rev, int ack, byte[] json)
    {
        foreach (var (i, n, part) in Split(json))
        {
            var p = new byte[10 + part.Length];
            p[0] = (byte)PacketType.Shared;
            p[1] = (byte)doc;
            BinaryPrimitives.TryWriteUInt32LittleEndian(p.AsSpan(2), (uint)rev);
            BinaryPrimitives.TryWriteUInt16LittleEndian(p.AsSpan(6), (ushort)ack);
            p[8] = (byte)i;
            p[9] = (byte)n;
            part.CopyTo(p, 10);
            yield return p;
        }
    }

    /// <summary>
    /// Empty JSON still yields one empty chunk; JSON needing more than 255 chunks yields none, so
    /// Share and Shared then produce no packets. A 500-byte JSON gives parts of 240, 240 and 20
    /// bytes.
    /// </summary>
    static IEnumerable<(int, int, byte[])> Split(byte[] json)
    {
        var parts = Math.Max(1, (json.Length + ChunkBytes - 1) / ChunkBytes);
        if (parts > 255) yield break;
        for (var i = 0; i < parts; i++)
            yield return (i, parts, json[(i * ChunkBytes)..Math.Min((i + 1) * ChunkBytes, json.Length)]);
    }
}

public sealed class ShareReader
{
    /// <summary>
    /// The -1 sentinels never equal a received doc or seq, so the first packet always starts a new
    /// set.
    /// </summary>
    int doc = -1, seq = -1;
    byte[][] parts = [];

    public (int Doc, int Seq, byte[] Json)? Add(byte[] p)
    {
        // Rejects short packets, other types, a zero part count and an index not below the count.
        if (p.Length < 6 || p[0] != (byte)PacketType.Share || p[5] == 0 || p[4] >= p[5]) return null;
        var d = p[1];
        var s = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(2));
        var i = p[4];
        var n = p[5];
        // A packet for another document, sequence or part count discards any partial set and
        // starts over; a repeated part just overwrites its slot.
        if (d != doc || s != seq || parts.Length != n) { doc = d; seq = s; parts = new byte[n][]; }
        parts[i] = p[6..];
        if (parts.Any(x => x == null)) return null;
        // Parts are joined in index order, then state is cleared so the next packet begins a fresh
        // set.
        var json = parts.SelectMany(x => x).ToArray();
        parts = [];
        doc = seq = -1;
        return (d, s, json);
    }
}
