// Stands in for the game's chart-file encoder: writes the ICP1 files that ChartDecoder reads.
using System.Buffers.Binary;
using System.Numerics;

namespace StandIn;

public readonly record struct NoteRecord(int Type, int Track, int Time, int End, double X, double EndX, double Width, double EndWidth, uint Flags);

public static class ChartFileWriter
{
    private const int DataOffset = 20, NoteStride = 80, EventStride = 32, Denominator = 1_000_000;

    /// <summary>
    /// The exact inverse of ChartDecoder.Decode for the same seed (the chart id + ".spc"). The
    /// decoder's unmask key is all zeros, so no XOR layer is applied here.
    /// </summary>
    public static byte[] Write(IReadOnlyList<NoteRecord> notes, string seed)
    {
        if (notes.Count == 0) throw new ArgumentException("A chart file needs at least one note.", nameof(notes));
        uint count = (uint)notes.Count;
        var data = new byte[DataOffset + notes.Count * NoteStride];
        data[0] = (byte)'I'; data[1] = (byte)'C'; data[2] = (byte)'P'; data[3] = (byte)'1';
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(6), DataOffset);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(8), NoteStride);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(10), EventStride);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(12), count);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(16), 0);
        var state = new State(count, seed);
        var p = new ulong[10];
        var fr = new ulong[4];
        for (uint i = 0; i < count; i++)
        {
            NoteRecord note = notes[(int)i];
            if (note.Type is not (1 or 2 or 4 or 5) || note.Track is < 1 or > 4 || note.Time < 0 || note.Time > note.End || note.End >= 3_600_000)
                throw new ArgumentException($"Note {i} does not fit the chart format.", nameof(notes));
            p[0] = i; p[1] = 0; p[2] = (uint)note.Time; p[3] = (uint)note.End;
            p[4] = (uint)(note.Type << 8 | note.Track); p[5] = note.Flags;
            for (int k = 6; k < 10; k++) p[k] = 1;
            int offset = DataOffset + (int)i * NoteStride;
            for (int k = 0; k < p.Length; k++)
            {
                ulong masked = p[k] + state.Generate(i, (uint)k);
                if (k < 2) BinaryPrimitives.WriteUInt64LittleEndian(data.AsSpan(offset + k * 8), masked);
                else BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(offset + 16 + (k - 2) * 4), (uint)masked);
            }
            double[] values = { note.X, note.EndX, note.Width, note.EndWidth };
            for (int k = 0; k < 4; k++)
            {
                double scaled = Math.Round(values[k] * Denominator);
                if (!double.IsFinite(scaled) || Math.Abs(scaled) > int.MaxValue)
                    throw new ArgumentException($"Note {i} has a value out of range.", nameof(notes));
                int numerator = (int)scaled;
                BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(offset + 48 + k * 8), numerator);
                BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(offset + 52 + k * 8), Denominator);
                long gcd = Gcd(Math.Abs((long)numerator), Denominator);
                fr[k] = ((ulong)(uint)(Denominator / gcd) << 32) | (uint)(numerator / gcd);
            }
            state.Advance(p[0], p[1], (p[3] << 32) | p[2]);
            state.Advance(p[4], p[5], fr[0]);
            state.Advance(fr[1], fr[2], fr[3]);
        }
        return data;
    }

    private static long Gcd(long a, long b) { while (b != 0) (a, b) = (b, a % b); return Math.Max(1, a); }

    /// <summary>The decoder's mask generator, seeded and advanced the same way.</summary>
    private sealed class State
    {
        private ulong s0, s1, s2, s3;
        private uint counter;

        internal State(uint count, string seed)
        {
            s0 = 0xc4ceb9fe1a85ec53 + count;
            s1 = ((ulong)count << 32) ^ 0x9e3779b185ebca87;
            s2 = 0xd1b54a32d192ed04;
            s3 = 0x94d049bb133111ea;
            for (int i = 0; i < seed.Length; i++)
            {
                ulong context = ((ulong)i << 32) | seed[i];
                Advance(context, context + count, 1 ^ context);
            }
            Advance(count, 1, (ulong)seed.Length);
        }

        internal ulong Generate(uint index, uint k)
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

        internal void Advance(ulong a, ulong b, ulong c)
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
}
