/*
 * Turns ground notes into per-instant key events and prices how hard they are to play on six keys.
 * Events groups notes by time and lists each distinct set of keys the notes could be pressed as,
 * with hold end times. Solve runs a beam search over five fingers, keeps the 32 cheapest hand
 * positions after each event, and returns the per-event cost along the cheapest path. TwoHands
 * prices the same events greedily per key, with no finger model. Move, Jack and Shape price a time
 * gap for Solve, and TwoHands uses Jack too.
 */
namespace InFalsusMod.Potential;

internal static class KeyboardWorkload
{
    /// <summary>
    /// Indexed by finger 0 to 4; each map lists the keys that finger may reach and an extra cost
    /// for pressing it, so finger 0 takes key 1 and finger 4 takes key 4 only at a cost of 20.
    /// </summary>
    private static readonly Dictionary<int, double>[] Domains =
    [
        new() { [0] = 0, [1] = 20 },
        new() { [1] = 0, [2] = 0.3 },
        new() { [2] = 0, [3] = 0 },
        new() { [3] = 0, [4] = 0 },
        new() { [5] = 0, [4] = 20 }
    ];

    internal static int Count(int mask) => System.Numerics.BitOperations.PopCount((uint)mask);

    /// <summary>
    /// Track 2 is key 0, track 3 is key 5, track 1 spans keys 1 to 4 by its X range, and any other
    /// track yields no key. A track 1 note extending past 0 to 1, or of zero width, throws.
    /// </summary>
    internal static int[] Keys(ChartNote note)
    {
        if (note.Track is 2 or 3) return [note.Track == 2 ? 0 : 5];
        if (note.Track != 1) return [];
        // Key k covers the k-th quarter of X. The tiny offsets put a start on a boundary in the
        // upper key and an end on one in the lower key: X 0.25 width 0.5 gives first 2, last 3.
        var first = (int)Math.Floor(note.X * 4 + .00000001) + 1;
        var last = (int)Math.Ceiling((note.X + note.Width) * 4 - .00000001);
        if (first < 1 || last > 4 || first > last) throw new InvalidDataException("地面音符范围超出六键语义。");
        return Enumerable.Range(first, last - first + 1).ToArray();
    }

    internal static KeyEvent[] Events(ChartNote[] notes, System.Threading.CancellationToken token)
    {
        var output = new List<KeyEvent>();
        // Only ground notes count; notes sharing an exact time form one event, and events come out
        // in ascending time.
        foreach (var group in notes.Where(n => n.Ground).GroupBy(n => n.Time).OrderBy(g => g.Key))
        {
            token.ThrowIfCancellationRequested();
            // Each note multiplies this list by its key options; a note with no keys empties it,
            // and Solve and TwoHands then reject the event.
            var choices = new List<KeyChoice> { new(0, new int[6]) };
            foreach (var note in group)
            {
                token.ThrowIfCancellationRequested();
                var next = new Dictionary<string, KeyChoice>(StringComparer.Ordinal);
                foreach (var state in choices)
                    foreach (var key in Keys(note))
                    {
                        var holds = (int[])state.Holds.Clone();
                        // Only a type 2 note ending after it starts marks a hold, and overlapping
                        // holds on one key keep the later end.
                        if (note.Type == 2 && note.End > note.Time) holds[key] = Math.Max(holds[key], note.End);
                        var candidate = new KeyChoice(state.Mask | (1 << key), holds);
                        // Branches that end with the same keys and hold ends collapse into one;
                        // two notes sent to one key set that bit once.
                        next.TryAdd(candidate.Mask + ":" + string.Join(",", holds), candidate);
                    }
                if (next.Count > 4096) throw new InvalidDataException("谱面同时键型组合过多。");
                // Sorting makes the order independent of dictionary order, and Solve and TwoHands
                // both keep the earlier choice on a cost tie.
                choices = next.Values.OrderBy(c => c.Mask).ThenBy(c => c, Comparer<KeyChoice>.Create(CompareChoices)).ToList();
            }
            output.Add(new KeyEvent(group.Key, choices.ToArray()));
        }
        return output.ToArray();
    }

    /// <summary>
    /// Equal masks are ordered by their held keys in ascending key order, comparing key index then
    /// end time, with fewer held keys first.
    /// </summary>
    private static int CompareChoices(KeyChoice a, KeyChoice b)
    {
        var value = a.Mask.CompareTo(b.Mask);
        if (value != 0) return value;
        var x = Enumerable.Range(0, 6).Where(k => a.Holds[k] != 0).ToArray();
        var y = Enumerable.Range(0, 6).Where(k => b.Holds[k] != 0).ToArray();
        for (var i = 0; i < Math.Min(x.Length, y.Length); i++)
        {
            value = x[i].CompareTo(y[i]);
            if (value == 0) value = a.Holds[x[i]].CompareTo(b.Holds[y[i]]);
            if (value != 0) return value;
        }
        return x.Length.CompareTo(y.Length);
    }

    /// <summary>
    /// Back-linked per-event costs, so states share history without copying it.
    /// </summary>
    private sealed record Chain(Chain? Previous, WorkloadPoint Point);
    /// <summary>
    /// Position, Last and Held are indexed by finger; Time and Mask come from the event that
    /// produced the state.
    /// </summary>
    private sealed record State(double Cost, int[] Position, int[] Last, int[] Held, int Time, int Mask, Chain? Chain);

    internal static List<WorkloadPoint> Solve(IEnumerable<KeyEvent> events, System.Threading.CancellationToken token)
    {
        // Fingers start on keys 0, 1, 2, 4 and 5, and the far-past times make every first press
        // cost nothing for movement or repeats.
        var states = new[] { new State(0, [0, 1, 2, 4, 5], Enumerable.Repeat(-1_000_000_000, 5).ToArray(), Enumerable.Repeat(-1_000_000_000, 5).ToArray(), -1_000_000_000, 0, null) };
        foreach (var evt in events)
        {
            token.ThrowIfCancellationRequested();
            var next = new Dictionary<int, State>();
            foreach (var s in states)
            {
                var busy = 0;
                // A finger still holding past this event cannot be reassigned.
                for (var f = 0; f < 5; f++) if (s.Held[f] > evt.Time) busy |= 1 << f;
                foreach (var choice in evt.Choices)
                {
                    token.ThrowIfCancellationRequested();
                    var keys = Enumerable.Range(0, 6).Where(k => (choice.Mask & (1 << k)) != 0).ToArray();
                    var any = false;
                    foreach (var fingers in Assign(keys, busy, 0, new int[keys.Length]))
                    {
                        any = true;
                        double move = .5 * keys.Length;
                        var position = (int[])s.Position.Clone();
                        var last = (int[])s.Last.Clone();
                        var held = (int[])s.Held.Clone();
                        for (var i = 0; i < keys.Length; i++)
                        {
                            var key = keys[i]; var finger = fingers[i];
                            // Counts from the later of the finger's last press and its hold
                            // release if that has passed, at least 1 so Jack stays finite.
                            var gap = Math.Max(1, evt.Time - Math.Max(last[finger], held[finger] < evt.Time ? held[finger] : -1_000_000_000));
                            move += Domains[finger][key];
                            // For example a finger changing key after a gap of 205 adds Move 3,
                            // while repeating its key after 125 adds Jack 0.5.
                            move += position[finger] != key ? Move(gap) : Jack(gap);
                            position[finger] = key; last[finger] = evt.Time;
                            if (choice.Holds[key] != 0) held[finger] = choice.Holds[key];
                        }
                        // A chord that repeats only part of the previous one adds Shape of the
                        // time since it.
                        if ((s.Mask & choice.Mask) != 0 && s.Mask != choice.Mask) move += Shape(evt.Time - s.Time);
                        if (busy != 0) move += .3 * keys.Length;
                        Keep(new State(s.Cost + move, position, last, held, evt.Time, choice.Mask, new Chain(s.Chain, new WorkloadPoint(evt.Time, move))));
                    }
                    // With no legal finger assignment the hand stays put for a flat penalty, for
                    // example 21 for two keys, so the search continues.
                    if (!any)
                    {
                        var penalty = .5 * keys.Length + 20;
                        Keep(s with { Cost = s.Cost + penalty, Time = evt.Time, Mask = choice.Mask, Chain = new Chain(s.Chain, new WorkloadPoint(evt.Time, penalty)) });
                    }
                }
            }
            states = next.Values.OrderBy(s => s.Cost).Take(32).ToArray();
            void Keep(State state)
            {
                var code = 0;
                // Base-6 code of the five positions, for example 317 for the start; each hand
                // shape keeps only its cheapest state, the earlier one on ties.
                foreach (var f in state.Position) code = code * 6 + f;
                if (!next.TryGetValue(code, out var previous) || state.Cost < previous.Cost) next[code] = state;
            }
            // Empty only when the event had no choices.
            if (states.Length == 0) throw new InvalidDataException("谱面没有可用键型。");
        }
        var route = new List<WorkloadPoint>();
        // States are sorted by cost, so this walks back the cheapest path; with no events the
        // route is empty.
        for (var chain = states[0].Chain; chain != null; chain = chain.Previous) route.Add(chain.Point);
        route.Reverse();
        return route;
    }

    /// <summary>
    /// Yields each assignment of distinct free fingers that reach the keys in order, refilling one
    /// array, so each result must be used before the next.
    /// </summary>
    private static IEnumerable<int[]> Assign(int[] keys, int busy, int index, int[] fingers)
    {
        if (index == keys.Length) yield return fingers;
        else for (var finger = 0; finger < 5; finger++)
                if ((busy & (1 << finger)) == 0 && Domains[finger].ContainsKey(keys[index]))
                {
                    fingers[index] = finger;
                    foreach (var value in Assign(keys, busy | (1 << finger), index + 1, fingers)) yield return value;
                }
    }

    internal static List<WorkloadPoint> TwoHands(IEnumerable<KeyEvent> events, System.Threading.CancellationToken token)
    {
        var last = new Dictionary<int, int>();
        var held = new Dictionary<int, int>();
        var output = new List<WorkloadPoint>();
        foreach (var evt in events)
        {
            token.ThrowIfCancellationRequested();
            KeyChoice? best = null;
            var bestCost = double.PositiveInfinity;
            foreach (var choice in evt.Choices)
            {
                double cost = 0;
                for (var k = 0; k < 6; k++)
                    if ((choice.Mask & (1 << k)) != 0)
                        cost += .5 + (last.TryGetValue(k, out var previous) ? Jack(Math.Max(1, evt.Time - previous)) : 0) + (held.TryGetValue(k, out var until) && until > evt.Time ? 5 : 0);
                if (cost < bestCost) { best = choice; bestCost = cost; }
            }
            if (best is null) throw new InvalidDataException("谱面没有可用双手键型。");
            for (var k = 0; k < 6; k++)
            {
                if ((best.Mask & (1 << k)) != 0) last[k] = evt.Time;
                if (best.Holds[k] != 0) held[k] = best.Holds[k];
            }
            output.Add(new WorkloadPoint(evt.Time, bestCost));
        }
        return output;
    }

    /// <summary>
    /// Up to 160 costs 20; below 250 it is 135 over the excess, for example 205 gives 3; from 250
    /// it falls linearly from 1.5 to 0 at 600.
    /// </summary>
    private static double Move(int gap)
    {
        if (gap <= 160) return 20;
        return gap < 250 ? Math.Min(20, 135.0 / (gap - 160)) : Math.Max(0, 1.5 * (600 - gap) / 350);
    }
    /// <summary>
    /// For example 250 gives 1, 125 gives 2 and 425 gives 0.5.
    /// </summary>
    private static double Shape(int gap) => gap >= 600 ? 0 : Math.Min(1, (600 - gap) / 350.0) * Math.Max(1, 250.0 / gap);
    /// <summary>
    /// For example 125 gives 0.5 and 50 gives 2.
    /// </summary>
    internal static double Jack(int gap) => gap < 250 ? .5 * (250.0 / gap - 1) : 0;
}

internal sealed record WorkloadPoint(double Time, double Cost);
/// <summary>
/// Mask has one bit per key 0 to 5; Holds gives each key's hold end, 0 for none.
/// </summary>
internal sealed record KeyChoice(int Mask, int[] Holds);
internal sealed record KeyEvent(int Time, KeyChoice[] Choices);
