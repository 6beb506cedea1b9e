using ifapp.Game.DataManagement.MusicChart;
using Str;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace InFalsusMod.Potential;

/// <summary>Chart key made of song id and difficulty.</summary>
readonly record struct ChartKey(ushort SongId, byte Difficulty);

/// <summary>Song definition.</summary>
sealed record ChartDefinition(string Id, decimal Constant, string Title, string Artist,
    UnityEngine.AddressableAssets.AssetReferenceT<UnityEngine.Material> Jacket);

/// <summary>
/// Every available chart of the song library, with its constant from the chosen source.
/// </summary>
internal sealed class ChartCatalog
{
    private readonly Dictionary<ChartKey, ChartDefinition> charts = [];

    internal ChartCatalog(ifapp.Game.Data.DataAccess access, ChartConstantSource source)
    {
        Source = source;
        Revision = CommunityConstants.Revision(source);
        foreach (var song in access._oLA().allSongInfo)
            foreach (var chart in song.ChartInfos)
            {
                if (!chart.Available) continue;
                var key = new ChartKey(song.Id, (byte)chart.Difficulty);
                charts[key] = new ChartDefinition(chart.Id, CommunityConstants.Resolve(key, chart.Id, chart.Rating, source), song.Title, song.Artist, song.Jacket);
            }
    }

    internal ChartConstantSource Source { get; }
    /// <summary>The source table's revision when the catalog was built.</summary>
    internal int Revision { get; }

    internal bool TryGet(ChartKey key, [NotNullWhen(true)] out ChartDefinition? chart) => charts.TryGetValue(key, out chart);
}
