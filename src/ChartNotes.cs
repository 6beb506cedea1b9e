/*
 * Decodes a chart byte array into ChartNote records. Decode XORs the buffer with a repeating key,
 * checks an "ICP1" header, and seeds a four-word state from the note count and the seed string.
 * Each 80-byte note record is unmasked field by field with values from Generate. Its decoded
 * fields are then fed back through Advance, so notes must be processed in order: each note's
 * unmasking depends on the state left by every earlier note. Event records count toward the length
 * check but are never read.
 */
using System;
using System.IO;
using System.Buffers.Binary;
using System.Threading;
using System.Linq;
using System.Numerics;

namespace InFalsusMod.Potential;

/// <summary>
/// One decoded note: Time and End come from fields 2 and 3, the four doubles from the rational
/// pairs, and Flags from field 5.
/// </summary>
internal sealed record ChartNote(
    int Type, int Track, int Time, int End,
    double X, double EndX, double Width, double EndWidth, uint Flags)
{
    /// <summary>
    /// True for types 1 and 2 on any track except 4.
    /// </summary>
    internal bool Ground => Type is (>= 1 and <= 2) && Track != 4;
}

internal sealed class ChartDecoder
{
    /// <summary>
    /// Mixing state; Generate only reads it, and only Advance changes it.
    /// </summary>
    private ulong s0, s1, s2, s3;
    /// <summary>
    /// Chooses which of Advance's four rounds runs next, cycling 0 to 3.
    /// </summary>
    private uint counter;

    /// <summary>
    /// Works on data in place, so the caller's array holds the unmasked bytes afterwards. Throws
    /// InvalidDataException on a bad header, size or note, and OperationCanceledException between
    /// notes once token is cancelled.
    /// </summary>
    internal static ChartNote[] Decode(byte[] data, string seed, CancellationToken token)
    {
        // placeholder unmask key
        byte[] unmask = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        for (int i = 0; i < data.Length; i++) data[i] ^= unmask[i % unmask.Length];
        if (data.Length < 20 || data[0] != 'I' || data[1] != 'C' || data[2] != 'P' || data[3] != '1')
            throw new InvalidDataException("谱面不是 ICP1 格式。");
        ushort version = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4));
        ushort dataOffset = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6));
        ushort noteStride = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(8));
        ushort eventStride = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(10));
        uint noteCount = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(12));
        uint eventCount = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(16));
        // The size must match exactly: with dataOffset 20, 2 notes and 1 event, the array must be
        // 20 + 2*80 + 1*32 = 212 bytes.
        if (version != 1 || dataOffset < 20 || noteStride != 80 || eventStride != 32
            || noteCount > 100_000 || noteCount == 0 || (long)(dataOffset + (ulong)noteCount * noteStride + (ulong)eventCount * eventStride) != data.Length)
            throw new InvalidDataException("谱面版本、长度或记录数量不受支持。");
        var decoder = new ChartDecoder
        {
            s0 = 0xc4ceb9fe1a85ec53 + noteCount,
            s1 = ((ulong)noteCount << 32) ^ 0x9e3779b185ebca87, s2 = 0xd1b54a32d192ed04, s3 = 0x94d049bb133111ea
        };
        // Each character is mixed in with its index in the high half, so the same characters in
        // another order give a different state.
        for (int i = 0; i < seed.Length; i++)
        {
            ulong context = ((ulong)i << 32) | seed[i];
            decoder.Advance(context, context + noteCount, 1 ^ context);
        }
        // A last round mixes in the note count and the seed length.
        decoder.Advance(noteCount, 1, (ulong)seed.Length);
        var notes = new ChartNote[(int)noteCount];
        var p = new ulong[10]; var fr = new ulong[4]; var v = new double[4];
        for (uint i = 0; i < noteCount; i++)
        {
            token.ThrowIfCancellationRequested();
            int offset = checked(dataOffset + (int)i * noteStride);
            // Fields 0 and 1 are 64-bit values at bytes 0 and 8. Fields 2 to 9 are 32-bit values
            // from byte 16, and their result is cut to 32 bits. The subtraction wraps.
            for (int k = 0; k < p.Length; k++)
            {
                ulong enc = (k < 2 ? BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset + k * 8))
                    : BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + 16 + (k - 2) * 4))) - decoder.Generate(i, (uint)k);
                p[k] = k < 2 ? enc : (uint)enc;
            }
            // Bytes 48 to 79 hold four numerator/denominator pairs. Each pair is reduced by its
            // gcd and scaled by field 6+k: 6/-4 with field 2 becomes 3/-2, then 6/-4, giving -1.5
            // through the int casts.
            for (int k = 0; k < 4; k++)
            {
                long fn = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset + 48 + k * 8));
                long fd = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(offset + 52 + k * 8));
                long gcd = Gcd(Math.Abs(fn), Math.Abs(fd));
                int r = (int)p[6 + k]; uint rn = (uint)(fn / gcd * r), rd = (uint)(fd / gcd * r);
                fr[k] = ((ulong)rd << 32) | rn; v[k] = (int)rn / (double)(int)rd;
            }
            // These calls feed the decoded note back into the state before the next note is
            // unmasked, and reordering them changes every later note.
            decoder.Advance(p[0], p[1], (p[3] << 32) | p[2]);
            decoder.Advance(p[4], p[5], fr[0]); decoder.Advance(fr[1], fr[2], fr[3]);
            // Field 4 holds the type above its low byte and the track in the low byte: 0x0203
            // gives type 2, track 3.
            int type = (int)(p[4] >> 8), track = (int)(p[4] & 0xff);
            // Field 0 must equal the note's index, and the start must not exceed the end. A zero
            // denominator makes a ratio infinite or NaN, which is rejected here.
            if (p[0] != i || type is not (1 or 2 or 4 or 5) || track is < 1 or > 4
                || p[2] > p[3] || p[3] >= 3_600_000 || v.Any(x => !double.IsFinite(x)))
                throw new InvalidDataException($"谱面记录 {i} 不符合已知音符结构。");
            notes[(int)i] = new ChartNote(type, track, (int)p[2], (int)p[3], v[0], v[1], v[2], v[3], (uint)p[5]);
        }
        return notes;
    }

    /// <summary>
    /// Euclid's algorithm; returns at least 1, so the divisions above never divide by zero, even
    /// when both inputs are 0.
    /// </summary>
    private static long Gcd(long a, long b) { while (b != 0) (a, b) = (b, a % b); return Math.Max(1, a); }
    /// <summary>
    /// Mask for field k of a note; the low two bits of k pick one of four mixes, and the state is
    /// not changed.
    /// </summary>
    private ulong Generate(uint index, uint k)
    {
        ulong context = ((ulong)index << 32) | k;
        return (k & 3) switch
        {
            3 => BitOperations.RotateLeft(s2 + s1 + context, 37) ^ s3,
            2 => BitOperations.RotateLeft(context ^ s0, 29) + s2 ^ s1,
            1 => s1 - BitOperations.RotateLeft(s3 + context, 17) ^ s0,
            _ => BitOperations.RotateLeft(context ^ s2, 11) + s0 ^ s3
        };
    }
    /// <summary>
    /// Runs the round picked by counter and advances it, so a call's effect depends on how many
    /// calls came before.
    /// </summary>
    private void Advance(ulong a, ulong b, ulong c)
    {
        switch (counter++ & 3)
        {
            case 0: s0 += BitOperations.RotateLeft(s3, 7) + a; s1 ^= BitOperations.RotateLeft(s0 + b, 13); s2 -= c ^ s1; s3 = BitOperations.RotateLeft(s2 + s3, 27) ^ s0; break;
            case 1: s1 += BitOperations.RotateLeft(s0, 9) + c; s2 ^= BitOperations.RotateLeft(s1 + a, 19); s3 -= b ^ s2; s0 = BitOperations.RotateLeft(s3 + s0, 31) ^ s1; break;
            case 2: s2 += BitOperations.RotateLeft(s1, 15) + b; s3 ^= BitOperations.RotateLeft(s2 + c, 23); s0 -= a ^ s3; s1 = BitOperations.RotateLeft(s1 + s0, 39) ^ s2; break;
            default:
                ulong old = s2;
                s3 += BitOperations.RotateLeft(s2, 21) + a; s0 ^= BitOperations.RotateLeft(s3 + b, 29); s1 -= s0 ^ c; s2 = BitOperations.RotateLeft(old + s1, 43) ^ s3;
                break;
        }
    }
}
