using System.Globalization;
using ifapp.Game.DataManagement.MusicChart;

namespace InFalsusMod.Potential;

/// <summary>Colours and texts shared by the panel, the best-plays page and the exported image.</summary>
internal static class PotentialPresentation
{
    private const uint Unplayed = 0x8C8C96;

    // Lowest potential of each band, highest band first.
    private static readonly (decimal Floor, uint Rgb)[] Bands =
    {
        (13m, 0xFF5964), (12m, 0xFF9F43), (11m, 0xFFD166), (10m, 0xC77DFF),
        (8m, 0x5AA9FF), (5m, 0x4FD1C5), (decimal.MinValue, 0x9BE38B),
    };

    /// <summary>An opaque colour from 0xRRGGBB, given as a uint or an int literal.</summary>
    internal static UnityEngine.Color Color(long rgb) =>
        new(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);

    /// <summary>0xRRGGBB of the potential's band; grey when there is no potential.</summary>
    internal static uint PotentialRgb(decimal? potential) =>
        potential is { } value ? Bands.First(band => value >= band.Floor).Rgb : Unplayed;

    internal static UnityEngine.Color PotentialColor(decimal? potential) => Color(PotentialRgb(potential));

    /// <summary>The difficulty flag's name, as the WelnoRo table's keys name it.</summary>
    internal static string Difficulty(byte flag) => flag switch
    {
        1 => "MINIMAL", 2 => "EVOLVED", 4 => "ULTIMATE", 8 => "FORBIDDEN", _ => "?",
    };

    internal static uint DifficultyRgb(byte flag) => flag switch
    {
        1 => 0x6FD3FF, 2 => 0xFFC44D, 4 => 0xFF5A7A, 8 => 0xB67CFF, _ => 0xC9C2D4,
    };

    /// <summary>The score with thousands separators, e.g. "9,912,345".</summary>
    internal static string Score(ulong score) => score.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>The game's own name of the clear state.</summary>
    internal static string Completion(ResultClearType clear) => clear.ToString();
}
