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
