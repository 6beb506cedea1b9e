/*
 * Turns chart notes into timed workload points and summary figures. Air samples each type-5 note's
 * lane every 25 ms and merges chained type-4 notes into flicks. It then walks all these targets in
 * time order, costing each hand move by the distance moved over the target width and divided by
 * the elapsed time. Ground notes on tracks 2 and 3 that fall near an air note add extra points
 * through Nearest. Peaks folds points into a decaying sum held per 0.4-second bucket, and Quantile
 * reads a fraction from those buckets. TwoHandWindows separately finds long stretches free of air
 * spans where key events stay dense.
 */
namespace InFalsusMod.Potential;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

internal static class ChartMotion
{
    /// <summary>
    /// Returns the left and right edges at fraction u (0 to 1) of the note's motion, each moving
    /// from its start edge to its end edge. Flag 8 or 16 eases the left edge by sine or one minus
    /// cosine, flag 64 or 128 does the same for the right, and otherwise motion is linear. Example:
    /// X 0.5, Width 0.2, EndX 0.7, EndWidth 0.2, u 0.5 and no flags gives (0.5, 0.7).
    /// </summary>
    internal static (double Left, double Right) Bounds(ChartNote note, double u)
    {
        double startLeft = note.X - note.Width / 2, startRight = note.X + note.Width / 2;
        double leftValue = (note.Flags & 8u) != 0 ? Math.Sin(Math.PI * u / 2) : (note.Flags & 16u) != 0 ? 1 - Math.Cos(Math.PI * u / 2) : u;
        double rightValue = (note.Flags & 64u) != 0 ? Math.Sin(Math.PI * u / 2) : (note.Flags & 128u) != 0 ? 1 - Math.Cos(Math.PI * u / 2) : u;
        return (startLeft + (note.EndX - note.EndWidth / 2 - startLeft) * leftValue,
            startRight + (note.EndX + note.EndWidth / 2 - startRight) * rightValue);
    }

    /// <summary>
    /// Air spans run from 300 ms before each type-4 note to 200 ms after, and likewise for each
    /// moving type-5 note (through its End) and each still type-5 note not starting at the previous
    /// slide's end X. Gaps of at least 3000 ms between spans, with key events averaging at least 6
    /// keys per second, are returned.
    /// </summary>
    internal static List<(int Start, int End)> TwoHandWindows(ChartNote[] notes, KeyEvent[] events)
    {
        List<(int Start, int End)> windows = [];
        if (events.Length == 0) return windows;
        List<(int Start, int End)> spans = [];
        double? lastSlideEndX = null;
        foreach (ChartNote note in notes.OrderBy(n => n.Time))
        {
            switch (note.Type)
            {
                case 4:
                    spans.Add((note.Time - 300, note.Time + 200));
                    break;
                case 5 when Math.Abs(note.EndX - note.X) > 0.01:
                    spans.Add((note.Time - 300, note.End + 200));
                    break;
                case 5 when !lastSlideEndX.HasValue || Math.Abs(note.X - lastSlideEndX.Value) > 0.01:
                    spans.Add((note.Time - 300, note.Time + 200));
                    break;
            }
            if (note.Type == 5) lastSlideEndX = note.EndX;
        }
        List<(int Start, int End)> ordered = spans.OrderBy(s => s.Start).ThenBy(s => s.End).ToList();
        // A zero-length span one ms past the last key event closes the final gap, so trailing key
        // time is tested too.
        ordered.Add((events[^1].Time + 1, events[^1].Time + 1));
        int cursor = events[0].Time;
        foreach ((int start, int end) in ordered)
        {
            // Example: cursor 10000, start 14000 and 30 keys counted gives 30 / 4 = 7.5 per
            // second, so (10000, 14000) is kept; only each event's first choice is counted.
            if (start - cursor >= 3000 &&
                events.Where(e => e.Time >= cursor && e.Time < start).Sum(e => KeyboardWorkload.Count(e.Choices[0].Mask)) / ((start - cursor) / 1000.0) >= 6)
                windows.Add((cursor, start));
            // Max stops the cursor moving back when an earlier span ends after a later one.
            cursor = Math.Max(cursor, end);
        }
        return windows;
    }

    internal static List<WorkloadPoint> Air(ChartNote[] notes, CancellationToken token)
    {
        List<Constraint> constraints = [];
        foreach (ChartNote sky in notes.Where(n => n.Type == 5))
        {
            token.ThrowIfCancellationRequested();
            // Integer division gives one step per 25 ms and at least one, so a 100 ms slide yields
            // samples at u = 0, 0.25, 0.5, 0.75 and 1.
            int steps = Math.Max(1, (sky.End - sky.Time) / 25);
            if (constraints.Count + steps > 2_000_000) throw new InvalidDataException("谱面 Sky 采样数量超限。");
            for (int i = 0; i <= steps; i++)
            {
                double u = i / (double)steps;
                (double left, double right) = Bounds(sky, u);
                // Each sample widens the lane by 0.02 per side; only the first sample adds 0.15 s
                // of grace to its time gap.
                constraints.Add(new Constraint(sky.Time + u * (sky.End - sky.Time), left - 0.02, right + 0.02, i == 0 ? 0.15 : 0, false, 0, 0));
            }
        }
        List<Flick> flicks = [];
        foreach (ChartNote note in notes.Where(n => n.Type == 4).OrderBy(n => n.Time))
        {
            double last = note.X + note.Width / 2;
            Flick previous = flicks.LastOrDefault();
            // A note joins the previous flick when its Flags above bit 8 match and it comes within
            // 60 ms of the flick's end, while the right edge keeps moving one way; zero deltas
            // never break a chain and the first nonzero delta fixes the sign.
            if (previous is not null && note.Flags >> 8 == previous.Direction && note.Time - previous.End <= 60)
            {
                double delta = last - previous.Last;
                if (previous.Sign == 0 || delta * previous.Sign >= 0)
                {
                    flicks[^1] = previous with { End = note.Time, Last = last, Sign = previous.Sign == 0 ? Math.Sign(delta) : previous.Sign };
                    continue;
                }
            }
            // A merged flick keeps its first note's Left and Right, while Last tracks the latest
            // right edge.
            flicks.Add(new Flick(note.Time, note.Time, note.X, note.X + note.Width, last, note.Flags >> 8, 0));
        }
        foreach (Flick flick in flicks) constraints.Add(new Constraint(flick.Start, flick.Left, flick.Right, 0.05, true, flick.End, flick.Last));

        // Slide samples up to the last flick's end only move the hand and add no cost.
        double current = 0.5, flickEnd = -1;
        double? previousTime = null;
        Constraint hand = null;
        List<WorkloadPoint> points = [];
        foreach (Constraint c in constraints.OrderBy(c => c.Time))
        {
            token.ThrowIfCancellationRequested();
            double width = Math.Max(0.01, c.Right - c.Left);
            // The hand moves as little as possible: its position is clamped into the target lane.
            double target = Math.Min(Math.Max(current, c.Left), c.Right);
            if (!c.Flick && c.Time <= flickEnd)
            {
                hand = c;
                current = target;
                previousTime = c.Time;
                continue;
            }
            // dt is in seconds plus grace, at least 0.02, and the first constraint assumes one
            // second. Example: moving 0.1 into width 0.2 after 0.5 s costs log2(1.5) / 0.5 ≈ 1.17.
            double dt = Math.Max(0.02, (previousTime.HasValue ? (c.Time - previousTime.Value) / 1000 : 1) + c.Grace);
            double cost = Math.Log2(1 + Math.Abs(target - current) / width) / dt;
            if (c.Flick)
            {
                cost += 1 + Math.Log2(1 + 0.05 / width);
                // Two more are added when the flick starts within 25 ms of the last slide sample
                // and lands outside that lane.
                if (hand is not null && hand.Time >= c.Time - 25 && (target < hand.Left || target > hand.Right)) cost += 2;
                flickEnd = c.End;
                // A chained flick leaves the hand at its last right edge, clamped to 0..1, and the
                // next time gap counts from its end.
                if (c.End > c.Time) target = Math.Clamp(c.Final, 0, 1);
            }
            else hand = c;
            if (cost > 1e-6) points.Add(new WorkloadPoint(c.Time, cost));
            current = target;
            previousTime = c.Flick ? Math.Max(c.Time, c.End) : c.Time;
        }

        List<int> noteTimes = [];
        double? endpoint = null;
        foreach (ChartNote note in notes.OrderBy(n => n.Time))
        {
            if (note.Type == 4) noteTimes.Add(note.Time);
            else if (note.Type == 5)
            {
                if (!endpoint.HasValue || Math.Abs(note.X - endpoint.Value) > 0.01 || Math.Abs(note.EndX - note.X) > 0.01) noteTimes.Add(note.Time);
                endpoint = note.EndX;
            }
        }
        int[] airTimes = noteTimes.OrderBy(t => t).ToArray();
        foreach (ChartNote note in notes.Where(n => n.Ground && n.Track is 2 or 3))
        {
            double distance = Nearest(airTimes, note.Time, double.PositiveInfinity);
            // A ground note within 400 ms of an air time, but not at the same ms, adds 250 /
            // distance, capped near 4.17 below 60 ms.
            if (distance > 0 && distance <= 400) points.Add(new WorkloadPoint(note.Time, 250 / Math.Max(distance, 60)));
        }
        return points;
    }

    /// <summary>
    /// Gives the distance in ms from time to the closest sorted value, 0 on an exact match and
    /// empty for an empty array; the complement from BinarySearch gives the insertion index whose
    /// two neighbours are compared.
    /// </summary>
    internal static double Nearest(int[] sorted, int time, double empty)
    {
        if (sorted.Length == 0) return empty;
        int index = Array.BinarySearch(sorted, time);
        if (index >= 0) return 0;
        index = ~index;
        return Math.Min(index > 0 ? time - sorted[index - 1] : double.PositiveInfinity,
            index < sorted.Length ? sorted[index] - time : double.PositiveInfinity);
    }

    internal static double[] Peaks(IEnumerable<WorkloadPoint> source, double halfLife)
    {
        WorkloadPoint[] events = source.OrderBy(e => e.Time).ThenBy(e => e.Cost).ToArray();
        if (events.Length == 0) return new double[1];
        // Buckets are 0.4 s wide from time zero, so a last event at 2000 ms gives 6 buckets.
        double[] buckets = new double[(int)(events[^1].Time / 1000 / .4) + 1];
        double value = 0, origin = events[0].Time / 1000;
        foreach (WorkloadPoint workload in events)
        {
            double t = workload.Time / 1000;
            // The sum halves every halfLife seconds between events, then adds the new cost, and
            // each bucket keeps the highest sum reached in it.
            value = value * Math.Pow(.5, (t - origin) / halfLife) + workload.Cost;
            origin = t;
            int index = (int)(t / .4);
            buckets[index] = Math.Max(buckets[index], value);
        }
        return buckets;
    }

    internal static double Quantile(double[] values, double fraction)
    {
        double[] sorted = values.OrderBy(v => v).ToArray();
        // Interpolates linearly at position (n - 1) × fraction: with 5 values and 0.9, position
        // 3.6 gives sorted[3] + 0.6 × (sorted[4] - sorted[3]).
        double position = (sorted.Length - 1) * fraction;
        int lower = (int)position, upper = Math.Min(lower + 1, sorted.Length - 1);
        return sorted[lower] + (sorted[upper] - sorted[lower]) * (position - lower);
    }

    private sealed record Constraint(double Time, double Left, double Right, double Grace, bool Flick, double End, double Final);
    private sealed record Flick(int Start, int End, double Left, double Right, double Last, uint Direction, int Sign);
}
