/*
 * Builds and updates a fixed-size panel on the song selection scene showing details for one chart
 * from a potential snapshot. The constructor creates a host object, then adds a tinted backing
 * with its own material and six text labels; if any step throws, it releases what was built and
 * rethrows. Render shows the panel only when the snapshot's catalog has the key, and rewrites the
 * labels only when the snapshot instance, key or language differs from what was last drawn.
 * Dispose releases the labels, host object and material.
 */
using UnityEngine;
using ifapp.Game.Scenes;
using ifapp.Game.UI.Common;

namespace InFalsusMod.Potential;

internal sealed class SelectedChartInfo : System.IDisposable
{
    private Constrained2D? root;
    private Material? material;
    /// <summary>
    /// These three fields record what the labels currently show, so Render can skip redundant work.
    /// </summary>
    private PotentialSnapshot? shown;
    private ChartKey selected;
    private Str.Strings.Localization language;
    private const float Width = 433f;
    private const float Height = 220f;
    private readonly System.Collections.Generic.List<NativeLabel> labels = new();

    internal SelectedChartInfo(SongSelectScene scene)
    {
        var host = new GameObject("InFalsus.PotentialSystem.SelectedChart");
        try
        {
        // The host stays inactive while its transform is configured and is activated before the
        // layout and reflow calls.
        host.SetActive(false);
        host.transform.SetParent(scene.scene.transform, false);
        root = host.AddComponent<Constrained2D>();
        var transform = root.constrained2DTransform;
        transform.transform = host.transform;
        transform.type = Constrained2DType.Relative;
        transform.anchor = new Vector2(.5f, .5f);
        transform.parentAlignment = Constrained2DAlignment.Center;
        transform.offset = new Vector2(Width, 330f);
        transform.sizeInPixels = transform.sizeInParentNormalized = Vector2.zero;
        transform.renderableScale = Vector2.one;
        transform.color = Color.white;
        transform.zPosition = -.2f;
        transform.overrideMaterialRenderQueueOffset = 12;
        root.constrained2DTransform = transform;
        host.SetActive(true);
        root.LayoutIfEnabled();
        root.ReflowIfEnabled();
        root.ApplyPortalRemaskRecursive(63);

        var backing = PotentialView.CloneGraphic(scene.leftSongCardContainer.songCardPrefab.jacket, host.transform, "SelectedChart.Backing");
        var backingTransform = backing.constrained2DTransform;
        backingTransform.color = new Color(.06f, .045f, .09f, .94f);
        backingTransform.zPosition = 0f;
        backing.constrained2DTransform = backingTransform;
        // A private material copy with a plain white texture, so only the color tint shows.
        // HideAndDontSave keeps Unity from unloading it, so Dispose must destroy it.
        material = new Material(backingTransform.renderableTargetMaterial)
        {
            name = "PotentialSystem.SelectedChart.Backing", hideFlags = HideFlags.HideAndDontSave,
            mainTexture = Texture2D.whiteTexture, mainTextureScale = Vector2.one, mainTextureOffset = Vector2.zero
        };
        backing.ApplyMaterialRenderTweenAndMaterial(material, animate: false);
        BrowserWidgets.Place(backing, Vector2.zero, new Vector2(Width, Height));
        // Exactly six labels are created; Render addresses them by index 0 to 5.
        for (var index = 0; index < 6; index++) labels.Add(new NativeLabel(scene.topBar.text, host.transform, "SelectedChart.Text" + index, new Vector2(.5f, .5f), Constrained2DAlignment.Left));
        }
        catch
        {
            if (root == null) Object.Destroy(host);   // AddComponent failed: nothing owns it yet
            // Dispose copes with a partial build: it disposes the labels made so far and destroys
            // whichever of the root object and material exist.
            Dispose();
            throw;
        }
    }

    internal void Render(PotentialSnapshot? snapshot, ChartKey key)
    {
        var visible = snapshot != null && snapshot.Catalog.TryGet(key, out _);
        root!.gameObject.SetActive(visible);
        // Clearing shown forces a full rebuild when the panel reappears, even for the same
        // snapshot and key.
        if (!visible) { shown = null; return; }
        var language = NativeLabel.CurrentLanguage();
        if (ReferenceEquals(shown, snapshot) && selected == key && this.language == language) return;

        // The result is ignored because the check for visible already confirmed the catalog holds
        // the key.
        snapshot!.Catalog.TryGet(key, out var chart);
        var played = snapshot.Find(key);
        var potentialColor = PotentialPresentation.PotentialColor(played?.Potential);

        Set(0, $"{PotentialPresentation.Difficulty(key.Difficulty)} · 定数 {PotentialCalculator.FormatConstant(chart.Constant)}", 88f, 2.5f, PotentialPresentation.Color(PotentialPresentation.DifficultyRgb(key.Difficulty)));
        // A chart with no play record, or a record with no potential, gets the unplayed text
        // instead.
        Set(1, played?.Potential is { } potential ? $"PTT {PotentialCalculator.Format(potential)}   #{played.Rank}" : "尚未游玩", 50f, 4f, potentialColor);
        Set(2, played == null ? "打击分数  --" : $"打击分数  {PotentialPresentation.Score(played.Play.Score)}", 9f, 4f, Color.white);
        Set(3, played == null ? "完成状态  --" : $"完成状态  {PotentialPresentation.Completion(played.Play.ResultClear)}", -28f, 2.875f, Color.white);
        var at = played?.Play.AchievedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "未知";
        Set(4, played == null ? "最佳纪录时间  --" : $"最佳纪录时间  {at}", -62f, 2.5f, PotentialPresentation.Color(0xC9C2D4u));
        Set(5, $"定数来源：{CommunityConstants.DisplayName(snapshot.Catalog.Source)}", -91f, 2.5f, PotentialPresentation.Color(0xC9C2D4u));

        // The cache is updated only after every label has been set.
        shown = snapshot;
        selected = key;
        this.language = language;
    }

    private void Set(int index, string text, float y, float font, Color color)
    {
        labels[index].Set(text, color);
        // Each label is placed at x 0 and the given y, with a width of 393 (433 minus 40).
        NativePotentialPage.PlaceLabel(labels[index], new(0f, y), Width - 40f, font);
    }

    public void Dispose()
    {
        foreach (var label in labels) label.Dispose();
        labels.Clear();
        // Fields are nulled afterwards, so a second Dispose finds nothing left to destroy.
        if (root != null) Object.Destroy(root.gameObject);
        if (material != null) Object.Destroy(material);
        root = null; material = null;
    }
}
