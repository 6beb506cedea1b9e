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
