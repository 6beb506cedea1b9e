namespace InFalsusMod.Potential;

using System.Text.Json.Serialization;

internal sealed class PotentialDocument {
    public string Rule { get; init; } = "";
    public int SchemaVersion { get; init; }
    public DateTimeOffset? ImportedAt { get; init; }
    /// <summary>
    /// BestPlays has no initializer, so it is null when the field is absent.
    /// </summary>
    public List<BestPlay> BestPlays { get; init; }
}

internal sealed record RankedPlay(int? Rank, BestPlay Play, ChartDefinition? Chart, decimal? Potential);

/// <summary>
/// The best play of one chart. AchievedAt is null when the time is unknown, as for records
/// imported from the game's save.
/// </summary>
internal sealed record BestPlay(ushort SongId, byte Difficulty, ulong Score, ifapp.Game.DataManagement.MusicChart.ResultClearType ResultClear, DateTimeOffset? AchievedAt)
{
    [JsonIgnore]
    internal ChartKey Key => new(SongId, Difficulty);
}

internal static class PotentialCalculator
{
    /// <summary>
    /// A perfect 10,000,000 gives the constant + 2; from 9,800,000 the play earns constant + 1 plus
    /// one per further 200,000; below that constant + (score − 9,500,000) / 300,000. Never below 0.
    /// </summary>
    internal static decimal Play(decimal constant, ulong score) => Math.Max(0m,
        score >= 10_000_000 ? constant + 2
        : score >= 9_800_000 ? constant + 1 + (score - 9_800_000m) / 200_000m
        : constant + (score - 9_500_000m) / 300_000m);

    /// <summary>Three decimals, truncated: 12.3459 shows as "12.345".</summary>
    internal static string Format(decimal value) =>
        (decimal.Truncate(value * 1000m) / 1000m).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);

    internal static string FormatConstant(decimal value) =>
        value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Every best play ranked by potential. Plays whose chart the catalog lacks have no chart, potential
/// or rank, and come last.
/// </summary>
internal sealed class PotentialSnapshot
{
    internal PotentialSnapshot(ChartCatalog catalog, IEnumerable<BestPlay> plays)
    {
        Catalog = catalog;
        var ordered = plays
            .Select(play => catalog.TryGet(play.Key, out var chart)
                ? (Play: play, Chart: chart, Potential: (decimal?)PotentialCalculator.Play(chart.Constant, play.Score))
                : (Play: play, Chart: (ChartDefinition?)null, Potential: (decimal?)null))
            .OrderByDescending(entry => entry.Potential)
            .ThenBy(entry => entry.Play.SongId)
            .ThenBy(entry => entry.Play.Difficulty)
            .ToArray();
        Plays = ordered.Select((entry, index) => new RankedPlay(entry.Potential == null ? null : index + 1, entry.Play, entry.Chart, entry.Potential)).ToArray();
        var potentials = Plays.Where(play => play.Potential != null).Select(play => play.Potential!.Value).ToArray();
        decimal sum50 = potentials.Take(50).Sum(), sum10 = potentials.Take(10).Sum();
        // Missing places count as zero, so fewer than 50 plays lower the averages.
        B50Average = sum50 / 50;
        B10Average = sum10 / 10;
        Potential = (sum50 + sum10) / 60;
    }

    internal ChartCatalog Catalog { get; }
    internal IReadOnlyList<RankedPlay> Plays { get; }
    internal decimal Potential { get; }
    internal decimal B50Average { get; }
    internal decimal B10Average { get; }

    internal RankedPlay? Find(ChartKey key) => Plays.FirstOrDefault(play => play.Play.Key == key);
}

/// <summary>
/// Keeps the document at PotentialSystem/best-plays.json under the config folder. A file that
/// breaks the rules is logged and left as it is, and nothing is saved over it in this session.
/// </summary>
internal sealed class PotentialStore
{
    private static readonly System.Text.Json.JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    private readonly string path;
    private bool rejected;

    internal PotentialStore(string configDirectory) => path = Path.Combine(configDirectory, "PotentialSystem", "best-plays.json");

    internal PotentialDocument Load()
    {
        if (!File.Exists(path)) return new PotentialDocument { SchemaVersion = 1, ImportedAt = DateTimeOffset.UtcNow, BestPlays = [] };
        try
        {
            var document = System.Text.Json.JsonSerializer.Deserialize<PotentialDocument>(File.ReadAllBytes(path), Options)
                ?? throw new InvalidDataException("最佳纪录文件为空。");
            if (document.SchemaVersion != 1) throw new InvalidDataException($"最佳纪录文件版本 {document.SchemaVersion} 不受支持。");
            if (document.BestPlays is null) throw new InvalidDataException("最佳纪录文件缺少 bestPlays。");
            var keys = new HashSet<ChartKey>();
            foreach (var play in document.BestPlays)
                if (play is null || play.SongId == 0 || play.Difficulty is not (1 or 2 or 4 or 8) || !Enum.IsDefined(play.ResultClear) || !keys.Add(play.Key))
                    throw new InvalidDataException("最佳纪录文件含无效或重复谱面。");
            return document;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException or NotSupportedException)
        {
            rejected = true;
            Plugin.Logger.LogError($"潜力值最佳纪录读取失败，本次不会覆盖该文件：{exception.Message}");
            return new PotentialDocument { SchemaVersion = 1, ImportedAt = DateTimeOffset.UtcNow, BestPlays = [] };
        }
    }

    /// <summary>
    /// Written like the constant caches: a temporary file, flushed, then swapped in keeping .bak.
    /// </summary>
    internal void Save(PotentialDocument document, ChartConstantSource source)
    {
        if (rejected) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var writer = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                System.Text.Json.JsonSerializer.Serialize(writer, new PotentialDocument
                {
                    Rule = CommunityConstants.Rule(source), SchemaVersion = 1, ImportedAt = document.ImportedAt, BestPlays = document.BestPlays
                }, Options);
                writer.Flush(true);
            }
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak", false);
            else File.Move(temp, path);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// The play becomes its chart's best when there is none yet or the stored score is lower.
    /// </summary>
    internal static bool Record(List<BestPlay> plays, BestPlay play)
    {
        int index = plays.FindIndex(stored => stored.Key == play.Key);
        if (index >= 0 && plays[index].Score >= play.Score) return false;
        if (index >= 0) plays[index] = play;
        else plays.Add(play);
        return true;
    }

    /// <summary>
    /// Takes the save's records of charts in the catalog; their time is unknown.
    /// </summary>
    internal static bool Import(List<BestPlay> plays, IEnumerable<ifapp.Game.Data.GameResult> results, ChartCatalog catalog)
    {
        bool changed = false;
        foreach (var result in results)
            if (catalog.TryGet(new ChartKey(result.SongId, (byte)result.Difficulty), out _))
                changed |= Record(plays, new BestPlay(result.SongId, (byte)result.Difficulty, result.Score, result.ResultClear, null));
        return changed;
    }
}
