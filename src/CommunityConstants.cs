/*
 * Maps each chart-constant source to a display label, a rule identifier, a constant and a
 * revision. Resolve falls back to the integer rating for the official level, or when the matching
 * Plugin table is null or returns null. Revision gives 0 in those cases and for unknown values,
 * while the other three methods throw ArgumentOutOfRangeException for values outside the three
 * enum members.
 */
namespace InFalsusMod.Potential;
using System;

internal static class CommunityConstants
{
    internal const string NativeRule = "integer-rating-v1";
    internal const string CommunityRule = "community-experimental-v1";
    internal const string WelnoRoRule = "chenxing-v1";
    internal const string DortaNoRule = "wulan-v6";
    internal const string LegacyDortaNoRule = "wulan-v4";

    internal static string DisplayName(ChartConstantSource source) => source switch
    {
        ChartConstantSource.OfficialLevel => "官方等级",
        ChartConstantSource.WelnoRo => "晨星",
        ChartConstantSource.DortaNo => "雾岚",
        _ => throw new ArgumentOutOfRangeException(nameof(source))
    };

    internal static string Rule(ChartConstantSource source) => source switch
    {
        ChartConstantSource.OfficialLevel => NativeRule,
        ChartConstantSource.WelnoRo => WelnoRoRule,
        ChartConstantSource.DortaNo => DortaNoRule,
        _ => throw new ArgumentOutOfRangeException(nameof(source))
    };

    /// <summary>
    /// chartId is used only by the DortaNo table, and the WelnoRo table receives the whole key
    /// instead.
    /// </summary>
    internal static decimal Resolve(ChartKey key, string chartId, int rating, ChartConstantSource source) => source switch
    {
        ChartConstantSource.OfficialLevel => rating,
        ChartConstantSource.WelnoRo => Plugin.WelnoRo?.Resolve(key, rating) ?? rating,
        ChartConstantSource.DortaNo => Plugin.DortaNo?.Resolve(chartId, key.Difficulty, rating) ?? rating,
        _ => throw new ArgumentOutOfRangeException(nameof(source))
    };

    internal static int Revision(ChartConstantSource source) => source switch
    {
        ChartConstantSource.WelnoRo => Plugin.WelnoRo?.Revision ?? 0,
        ChartConstantSource.DortaNo => Plugin.DortaNo?.Revision ?? 0,
        _ => 0
    };
}

/// <summary>
/// Where chart constants come from; the settings store the value, and labels follow value order.
/// </summary>
internal enum ChartConstantSource
{
    OfficialLevel = 0,
    WelnoRo = 1,
    DortaNo = 2
}
