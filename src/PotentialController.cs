/*
 * Keeps the player's best play per chart and a potential snapshot built from them, and feeds that
 * state to the song-select panel, the entry button, the best-plays browser, the sort and the
 * results line. EnterSelection and EnterResults take the scene's data access, rebuild the catalog
 * and snapshot through Rebuild, and save plays through a store that is loaded on first use. Update
 * then redraws the views from the snapshot. The sort hooks run in order: NativeSortRequested arms
 * a flag, TryCycleSort consumes it to enter or leave the potential mode, and NativeSortCompleted
 * reorders the song list while that mode is on.
 */
using BepInEx;
using ifapp.Game.Scenes;
using ifapp.Game.Ui.SongSelect;
using ifapp.Game.UI.Common;
using UnityEngine;

namespace InFalsusMod.Potential;

/// <summary>
/// Joins the plug-in to the game's screens: the song-select panel and entry, the best-plays page,
/// the potential sort and the results line. Any failure in Update switches it off.
/// </summary>
internal sealed class PotentialController : MonoBehaviour
{
    private const string PotentialSortLabel = "潜力值";
    private ifapp.Game.Data.DataAccess? access;
    private PotentialStore? store;
    /// <summary>
    /// Read from the store once, on the first call to Document, and then kept, so every later read
    /// and save works on this same object.
    /// </summary>
    private PotentialDocument? document;
    private ChartCatalog? catalog;
    private PotentialSnapshot? snapshot;
    private SongSelectScene? scene;
    private SelectedChartInfo? panel;
    private UIButton? entry;
    private string? entryText;
    private UIButton._EI? entryClicked;
    private PotentialBrowser? browser;
    private NativeScoreLine? scoreLine;
    /// <summary>
    /// Armed by NativeSortRequested and consumed by the next TryCycleSort, so only a cycle that
    /// follows a request can enter or leave the potential mode.
    /// </summary>
    private bool sortRequested;
    private bool potentialSort;

    public PotentialController(IntPtr pointer) : base(pointer) { }

    private static ChartConstantSource Source => Plugin.Settings?.Source ?? ChartConstantSource.WelnoRo;

    internal void EnterSelection(SongSelectScene selection)
    {
        DisposeViews();
        scene = selection;
        sortRequested = potentialSort = false;
        access = selection.dataAccess;
        panel = new SelectedChartInfo(selection);
        entryClicked = new Action<UIButton>(_ => OpenBrowser());
        entry = NativeButtons.Entry(selection, entryClicked);
        Plugin.DortaNo?.Start(selection.dataAccess);
        Rebuild();
        // Import is given the catalog, so the catalog must be built before it. Saving and the
        // second Rebuild happen only when Import reports a change, and that rebuild makes the
        // snapshot include the imported plays.
        if (PotentialStore.Import(Document().BestPlays, selection.dataAccess.playerResults, catalog!))
        {
            store!.Save(Document(), Source);
            Rebuild();
        }
    }

    private void Update()
    {
        try
        {
            Plugin.WelnoRo?.ApplyUpdate();
            Plugin.DortaNo?.ApplyUpdate();
            // A different constant source in the settings, or a new revision of the community
            // constants for it, rebuilds the catalog and snapshot on the next frame.
            if (catalog != null && (catalog.Source != Source || catalog.Revision != CommunityConstants.Revision(Source))) Rebuild();
            // A closed browser is forgotten so that OpenBrowser, which refuses while one is held,
            // can open a new one.
            if (browser is { Closed: true }) browser = null;
            if (scene == null || snapshot == null) return;
            panel?.Render(snapshot, new ChartKey(scene.selectedSongId, (byte)scene.selectedDifficulty));
            var text = $"PTT {PotentialCalculator.Format(snapshot.Potential)}";
            if (entry != null && text != entryText)
            {
                foreach (var label in entry.GetComponentsInChildren<FastText.FastText>(true)) label.SetTextNonLocalized(text);
                entryText = text;
            }
            browser?.Render(snapshot);
        }
        catch (Exception exception)
        {
            Plugin.Logger.LogError($"潜力值系统运行出错，已停用：{exception}");
            // Disabling the component stops Update from running again, so one failure is logged
            // once rather than every frame.
            enabled = false;
        }
    }

    internal void EnterResults(ResultsScene results)
    {
        browser?.Close();
        browser = null;
        access = results.dataAccess;
        // Results can be reached before any song select has built the catalog; it is then built
        // from the results' data access.
        if (catalog == null) Rebuild();
        var result = results.result;
        var key = new ChartKey(result.SongId, (byte)result.Difficulty);
        if (!catalog!.TryGet(key, out var chart)) return;
        var plays = Document().BestPlays;
        // The earlier potential is read before Record may store the new play, so the summary can
        // compare the two.
        decimal? previous = plays.FirstOrDefault(play => play.Key == key) is { } stored ? PotentialCalculator.Play(chart.Constant, stored.Score) : null;
        decimal current = PotentialCalculator.Play(chart.Constant, result.Score);
        if (PotentialStore.Record(plays, new BestPlay(result.SongId, (byte)result.Difficulty, result.Score, result.ResultClear, DateTimeOffset.UtcNow)))
            store!.Save(Document(), Source);
        snapshot = new PotentialSnapshot(catalog, plays);
        // Best is the higher of previous and current, or the current one on a first play: a
        // previous 10.8 and a current 10.5 give 10.8.
        var summary = new ResultSummary(previous, Math.Max(previous ?? current, current), current, chart.Constant);
        scoreLine?.Dispose();
        scoreLine = new NativeScoreLine(results.scoreText.transform, results.scoreText);
        scoreLine.Set(Describe(summary), PotentialPresentation.PotentialColor(summary.Best));
    }

    /// <summary>
    /// For example "定数 9.8  本次 10.523  最佳 10.523 (+0.120)"; the gain shows only when the best
    /// rose above a previous one.
    /// </summary>
    internal static string Describe(ResultSummary summary)
    {
        var text = $"定数 {PotentialCalculator.FormatConstant(summary.Constant)}  本次 {PotentialCalculator.Format(summary.Play)}  最佳 {PotentialCalculator.Format(summary.Best)}";
        // The gain appears only when there was a previous play and the best exceeds it: a previous
        // 10.403 and a best of 10.523 give +0.120, and equal values show no gain.
        return summary.Previous is { } previous && summary.Best > previous ? $"{text} (+{PotentialCalculator.Format(summary.Best - previous)})" : text;
    }

    internal void NativeSortRequested(SongSelectScene selection)
    {
        if (selection == scene) sortRequested = true;
    }

    /// <summary>
    /// The potential mode follows the last native mode: a requested cycle that would pass it enters
    /// the mode and skips the native cycle; the next one leaves it and lets the native cycle go on.
    /// </summary>
    internal bool TryCycleSort(SongSelectSortingButton button, int step)
    {
        if (!sortRequested || scene == null || button != scene.songSelectSortingButton) return false;
        sortRequested = false;
        if (potentialSort)
        {
            potentialSort = false;
            // Leaving the mode returns false, so the native cycle advances from the native mode
            // that stayed set while the potential mode was shown.
            return false;
        }
        // With four sort modes, mode 2 and step 1 give 3, and the native cycle goes on. Mode 3 and
        // step 1 give 4, past the last mode, so the potential mode is entered instead.
        if ((int)button.sortMode + step < Enum.GetValues(button.sortMode.GetType()).Length) return false;
        potentialSort = true;
        foreach (var label in button.button.GetComponentsInChildren<FastText.FastText>(true))
        {
            PotentialFonts.Apply(label);
            label.SetTextNonLocalized(PotentialSortLabel);
        }
        return true;
    }

    /// <summary>
    /// In the potential mode, songs played at the selected difficulty come first by that potential,
    /// then the rest in the native order.
    /// </summary>
    internal void NativeSortCompleted(SongSelectScene selection)
    {
        if (!potentialSort || selection != scene || snapshot == null) return;
        var difficulty = (byte)selection.selectedDifficulty;
        var entries = selection.songs.Select((song, index) => (Song: song, Index: index, Potential: snapshot.Find(new ChartKey(song.Id, difficulty))?.Potential)).ToArray();
        // Played songs come first by descending potential, ties in native order, then the unplayed
        // ones in native order. Potentials 10.2, none and 11.0 at indices 0, 1 and 2 give the
        // order 2, 0, 1.
        var ordered = entries.Where(entry => entry.Potential != null).OrderByDescending(entry => entry.Potential).ThenBy(entry => entry.Index)
            .Concat(entries.Where(entry => entry.Potential == null)).Select(entry => entry.Song).ToArray();
        // The new order is materialised by ToArray before the clear, because the query reads this
        // same list; the list is then refilled in place rather than replaced.
        selection.songs.Clear();
        foreach (var song in ordered) selection.songs.Add(song);
    }

    private void OpenBrowser()
    {
        if (scene == null || snapshot == null || browser != null) return;
        browser = new PotentialBrowser(scene, snapshot);
    }

    private PotentialDocument Document()
    {
        store ??= new PotentialStore(Paths.ConfigPath);
        return document ??= store.Load();
    }

    private void Rebuild()
    {
        if (access == null) return;
        catalog = new ChartCatalog(access, Source);
        snapshot = new PotentialSnapshot(catalog, Document().BestPlays);
    }

    private void DisposeViews()
    {
        browser?.Close();
        browser = null;
        panel?.Dispose();
        panel = null;
        if (entry != null)
        {
            UIManager._ftA()?._ktA(entry);
            Destroy(entry.gameObject);
        }
        entry = null;
        entryText = null;
        entryClicked = null;
        scoreLine?.Dispose();
        scoreLine = null;
    }

    private void OnDestroy() => DisposeViews();
}
