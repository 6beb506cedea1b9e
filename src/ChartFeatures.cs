/*
 * Computes named difficulty features from an array of chart notes and returns them in one
 * string-keyed dictionary. Extract derives keyboard events and scores them as runs, choosing a
 * two-hand or ordinary solver per run. It then turns per-event values into per-second rate
 * profiles through Window. Sky adds features for type-5 notes to the same dictionary. Some keys
 * are written only when difficulty is 1 or 8, so the returned key set depends on difficulty.
 */
namespace InFalsusMod.Potential;

internal static class ChartFeatures {
    internal static Dictionary<string, double> Extract(
        ChartNote[] notes, byte difficulty, CancellationToken token) {
        // Times are in milliseconds and converted to seconds. Min and Max throw on an empty array,
        // so notes must be non-empty. Duration is floored at 0.001 s so that later divisions by it
        // stay finite.
        var start = notes.Min(n => n.Time) / 1000.0;
        var duration = Math.Max(0.001, notes.Max(n => n.End) / 1000.0 - start);
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        var events = KeyboardWorkload.Events(notes, token);

        // For any difficulty other than 8 the list is empty, so InTwoHandWindow is always false
        // and all events form one run scored by Solve.
        var windows = difficulty == 8
            ? ChartMotion.TwoHandWindows(notes, events)
            : new List<(int, int)>();
        // Windows are half-open: an event exactly at a window's end time lies outside it.
        bool InTwoHandWindow(int time) => windows.Any(w => w.Item1 <= time && time < w.Item2);

        var keyboard = new List<WorkloadPoint>();
        // This loop splits the events into maximal runs that lie all inside or all outside the
        // two-hand windows, and each run is scored by the matching solver.
        for (var first = 0; first < events.Length; first++) {
            var group = InTwoHandWindow(events[first].Time);
            var last = first + 1;
            while (last < events.Length && InTwoHandWindow(events[last].Time) == group)
                last++;
            keyboard.AddRange(group
                ? KeyboardWorkload.TwoHands(events.Skip(first).Take(last - first), token)
                : KeyboardWorkload.Solve(events.Skip(first).Take(last - first), token));
            // Jumping to last - 1 lets the loop increment land on the next run's first event. For
            // example, if only events 1 and 2 of five are inside a window, the runs are [0], [1,
            // 2] and [3, 4].
            first = last - 1;
        }

        // Each ground note of type 2 adds a fixed cost of 0.5 at its end time.
        var ground = notes.Where(n => n.Ground && n.Type == 2).ToArray();
        var load = keyboard.Concat(ground.Select(
            n => new WorkloadPoint(n.End, 0.5))).ToList();
        var peaks = ChartMotion.Peaks(load, 0.5);
        result["sim_key_h0.5_q80"] = ChartMotion.Quantile(peaks, 0.8);
        result["sim_key_h0.5_q95"] = ChartMotion.Quantile(peaks, 0.95);

        if (difficulty == 8) {
            var inputs = new List<WorkloadPoint>(load);
            foreach (var e in events) {
                token.ThrowIfCancellationRequested();
                // A hold counts only if it starts more than 30 ms before the event and ends more
                // than 30 ms after it. For a hold from 0 to 1000, an event at 500 counts and one
                // at 980 does not.
                var simultaneous = ground.Count(h => h.Time < e.Time - 30 && h.End > e.Time + 30);
                if (simultaneous > 0 && !InTwoHandWindow(e.Time))
                    inputs.Add(new WorkloadPoint(e.Time,
                        simultaneous * KeyboardWorkload.Count(e.Choices[0].Mask)));
                if (e.Choices.Length > 1) // Alternate buttons let each finger choose.
                    inputs.Add(new WorkloadPoint(e.Time, 0.5 * (e.Choices.Length - 1)));
            }
            for (var i = 2; i < events.Length; i++) {
                var previous = events[i - 1].Time - events[i - 2].Time;
                var current = events[i].Time - events[i - 1].Time;
                if (Math.Max(previous, current) >= 1000) continue;
                // The ratio is the absolute log2 of successive gaps. Gaps 200 then 100 give ratio
                // 1, which is near an integer, so the penalty is 0.5 and the cost is 0.5 * min(4,
                // 2.5) = 1.25. Gaps 200 then 150 give ratio 0.415, so the penalty is 1 and the
                // cost is about 1.67.
                var ratio = Math.Abs(Math.Log2(1.0 * current / previous));
                var penalty = ratio < 0.05 ? 0
                    : Math.Abs(ratio - Math.Round(ratio)) < 0.05 ? 0.5 : 1;
                if (penalty > 0)
                    inputs.Add(new WorkloadPoint(events[i].Time,
                        penalty * Math.Min(4, 250.0 / current)));
            }
            result["sim_keyall_h2.0_q80"] = ChartMotion.Quantile(
                ChartMotion.Peaks(inputs, 2), 0.8);
        }

        if (difficulty == 1) {
            var air = ChartMotion.Peaks(ChartMotion.Air(notes, token), 0.5);
            // Peaks are summed largest first with weight 0.9^i, so peaks 3 and 2 give 3 + 1.8 =
            // 4.8.
            var total = air.OrderByDescending(v => v).ToArray();
            result["sim_air_h0.5_top"] = total.Select(
                (v, i) => v * Math.Pow(0.9, i)).Sum();
        }

        // One-second press, change, and rhythm profile windows.
        var masks = events.Select(e => e.Choices.Select(c => c.Mask)
            .Distinct().OrderBy(m => m).ToArray()).ToArray();
        // Each event's pressure is the smallest Count among its distinct choice masks.
        var pressure = masks.Select(m => (double)m.Min(KeyboardWorkload.Count)).ToArray();
        // Gaps are in seconds, and the first event gets 1.0 so that it passes the gap check.
        var gaps = events.Select((e, i) => i == 0 ? 1.0
            : e.Time / 1000.0 - events[i - 1].Time / 1000.0).ToArray();
        var change = new double[events.Length];
        var rhythm = new double[events.Length];
        var keyCosts = keyboard.Select(c => c.Cost).ToArray();
        for (var i = 1; i < events.Length; i++) {
            token.ThrowIfCancellationRequested();
            // Gaps over one second leave change and rhythm at zero and skip the repeat discount.
            if (gaps[i] > 1) continue;
            // Change is the smallest Count of the XOR over every pair of a previous mask and a
            // current mask.
            change[i] = masks[i - 1].Min(a => masks[i].Min(b =>
                KeyboardWorkload.Count(a ^ b)));
            if (i > 1 && gaps[i - 1] <= 1)
                rhythm[i] = Math.Min(2, Math.Abs(Math.Log2(gaps[i] / gaps[i - 1])));
            // A cost is quartered when any of up to 8 earlier events has the same mask set and a
            // gap within 12 ms of the current gap.
            if (Enumerable.Range(1, Math.Min(i, 8)).Any(lag =>
                masks[i - lag].SequenceEqual(masks[i])
                && gaps[i - lag] <= 1
                && Math.Abs(gaps[i] - gaps[i - lag]) <= 0.012))
                keyCosts[i] *= 0.25;
        }
        var times = events.Select(e => e.Time / 1000.0).ToArray();
        result["press_1s_q90"] = Window(times, pressure, start, duration, 1, 0.9);
        result["change_1s_q99"] = Window(times, change, start, duration, 1, 0.99);
        // Quantile 1 makes this the maximum windowed rate.
        result["rhythm_1s_max"] = Window(times, rhythm, start, duration, 1, 1);
        if (difficulty == 1)
            result["discount25_1s_q90"] = Window(
                times, keyCosts, start, duration, 1, 0.9);

        // Sound times and opValues are built in the same order, so each event keeps its pressure
        // and each hold end counts 1.
        var sound = times.Concat(ground.Select(n => n.End / 1000.0)).ToArray();
        var opValues = pressure.Concat(
            ground.Select(_ => 1.0)).ToArray();
        result["ops_1s_q90"] = Window(sound, opValues, start, duration, 1, 0.9);
        result["ops_4s_q90"] = Window(sound, opValues, start, duration, 4, 0.9);

        result["hold_short0.125_4s_q90"] = Window(
            ground.Select(n => n.Time / 1000.0).ToArray(),
            ground.Select(n => n.End - n.Time <= 125 ? 1.0 : 0.0).ToArray(),
            start, duration, 4, 0.9);

        // Flicks are grouped by time and Flags >> 8. Each group adds -log2 of its widest width
        // clamped to [0.01, 1], so width 0.25 adds 2. The sum is divided by duration.
        result["flick_precision_mean"] = notes.Where(n => n.Type == 4)
            .GroupBy(n => (n.Time, n.Flags >> 8))
            .Sum(g => -Math.Log2(Math.Min(
                1, Math.Max(0.01, g.Max(n => n.Width))))) / duration;

        var keyTimes = events.Select(e => e.Time).ToArray();
        // A flick group 50 ms from the nearest keyboard event scores 1 - 50/125 = 0.6, and any
        // group 125 ms or more away scores 0.
        result["twohand_sync_mean"] = notes.Where(n => n.Type == 4)
            .GroupBy(n => (n.Time, n.Flags >> 8))
            .Sum(g => Math.Max(0, 1 - ChartMotion.Nearest(
                keyTimes, g.Key.Item1, 1000) / 125.0)) / duration;

        Sky(notes, start, duration, result, token);

        // Each chord is the set of rounded (X, Width) pairs of type 1 or 2 notes at one time.
        // chord_repeat is the fraction of consecutive chords that are identical.
        var chords = notes.Where(n => n.Type is 1 or 2).GroupBy(n => n.Time)
            .OrderBy(g => g.Key)
            .Select(g => g.Select(n => (Math.Round(n.X, 3), Math.Round(n.Width, 3))).ToHashSet())
            .ToArray();
        var repeated = 0;
        for (var i = 1; i < chords.Length; i++)
            if (chords[i - 1].SetEquals(chords[i])) repeated++;
        result["chord_repeat"] = chords.Length > 1
            ? 1.0 * repeated / (chords.Length - 1) : 0;
        return result;
    }

    static void Sky(
        ChartNote[] notes, double start, double duration,
        Dictionary<string, double> result, CancellationToken token) {
        var sky = notes.Where(n => n.Type == 5)
            .OrderBy(n => n.Time).ThenBy(n => n.End).ToArray();
        var jumpTimes = new List<double>();
        var jumpCosts = new List<double>();
        var forced = 0.0;
        for (var i = 1; i < sky.Length; i++) {
            var old = sky[i - 1];
            var next = sky[i];
            var gap = (next.Time - old.End) / 1000.0;
            // Only transitions where the next note starts from 0 ms up to, but not including, 50
            // ms after the previous one ends count as jumps.
            if (gap < 0 || gap >= 0.05) continue;
            var distance = Math.Abs(next.X - old.EndX);
            var head = Math.Max(0.03, next.Width);
            // With EndX 0, EndWidth 0.2, X 0.5 and Width 0.2, the uncovered distance is 0.3 and
            // the forced amount is 0.3 / 0.2 = 1.5. The jump cost is log2(1 + 0.5/0.2) ≈ 1.81.
            forced += Math.Max(0,
                distance - (old.EndWidth + next.Width) / 2) / head;
            jumpTimes.Add(next.Time / 1000.0);
            jumpCosts.Add(Math.Log2(1 + distance / head));
        }
        result["sky_forced_jump"] = forced / duration;
        result["sky_jump_local_4s_max"] = Window(
            jumpTimes.ToArray(), jumpCosts.ToArray(), start, duration, 4, 1);

        var times = new List<double>();
        var amounts = new List<double>();
        (double low, double high)? gesture = null;
        int? previousGestureEnd = null;
        foreach (var note in sky) {
            token.ThrowIfCancellationRequested();
            // A gesture carries over only if the next note starts 0 to 49 ms after the previous
            // note's end.
            if (previousGestureEnd is not null &&
                (note.Time - previousGestureEnd < 0
                    || note.Time - previousGestureEnd >= 50))
                gesture = null;
            var slice = Math.Max(0.001, (note.End - note.Time) / 1000.0);
            // Each note is sampled at 33 evenly spaced points, including both ends.
            for (var i = 0; i <= 32; i++) {
                var progress = i / 32.0;
                var current = ChartMotion.Bounds(note, progress);
                var movement = 0.0;
                if (gesture is { } held) {
                    // The held interval shrinks to its overlap with the current bounds. When they
                    // are disjoint, it collapses to the nearest edge and the movement is the gap.
                    // For held (0.2, 0.4) and current (0.5, 0.7), the movement is 0.1 and the new
                    // interval is (0.5, 0.5).
                    movement = Math.Max(0,
                        Math.Max(current.Item1 - held.high, held.low - current.Item2));
                    gesture = held.high < current.Item1
                        ? (current.Item1, current.Item1)
                        : held.low > current.Item2
                            ? (current.Item2, current.Item2)
                            : (Math.Max(held.low, current.Item1),
                                Math.Min(held.high, current.Item2));
                } else gesture = current;
                times.Add(note.Time / 1000.0 + slice * progress);
                amounts.Add(movement / Math.Max(0.01, current.Item2 - current.Item1));
            }
            previousGestureEnd = note.End;
        }
        result["sky_required_1s_q90"] = Window(
            times.ToArray(), amounts.ToArray(), start, duration, 1, 0.9);
    }

    static double Window(
        double[] times, double[] values, double start,
        double duration, int seconds, double quantile) {
        var step = 0.25;
        // Bins are 0.25 s wide, and times outside the span are clamped into the first or last bin.
        var bins = new double[Math.Max(1, (int)Math.Ceiling(duration / step))];
        for (var i = 0; i < times.Length; i++)
            bins[Math.Clamp((int)((times[i] - start) / step), 0, bins.Length - 1)] += values[i];
        // For a 2 s chart and seconds = 1 there are 8 bins, a width of 4 and 5 sliding sums. Each
        // sum is divided by width * step to give a rate per second.
        var width = Math.Min(bins.Length, seconds * 4);
        var rates = new double[bins.Length - width + 1];
        for (var i = 0; i < rates.Length; i++) {
            var total = 0.0;
            for (var j = 0; j < width; j++) total += bins[i + j];
            rates[i] = total / (width * step);
        }
        return ChartMotion.Quantile(rates, quantile);
    }
}
