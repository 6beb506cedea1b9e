/*
 * Runs the best-plays page while it is open. The page takes game input through its own receiver,
 * keeps a search query typed into it, and feeds a NativePotentialPage the plays that match. Each
 * Render call refilters only when the snapshot object or the query has changed, and moves a
 * pending export one step forward. An export polls CoverCache until the covers of the top fifty
 * ranked plays have all loaded or one has failed, then draws the B50 image and puts it on the
 * clipboard. Close releases the input, the page, the cached covers and the host object, once.
 */
using ifapp.Game.Input;
using ifapp.Game.Scenes;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace InFalsusMod.Potential;

/// <summary>
/// The best-plays page while it is open: its own input receiver, the search, the covers and the
/// B50 export.
/// </summary>
internal sealed class PotentialBrowser
{
    private readonly GameObject host;
    private readonly PotentialInputReceiver receiver;
    private readonly NativePotentialPage page;
    private readonly CoverCache covers = new();
    /// <summary>
    /// The last snapshot and query passed to the page. The snapshot is compared by reference, so a
    /// new snapshot object refilters even when its content is the same.
    /// </summary>
    private PotentialSnapshot? shown;
    private string shownQuery = "";
    private string query = "";
    private bool focused;
    private bool exporting;
    private string? exportMessage;
    /// <summary>
    /// This is the size of the last filtered list, used for the status line whenever no export
    /// message is set.
    /// </summary>
    private int count;

    internal PotentialBrowser(SongSelectScene scene, PotentialSnapshot snapshot)
    {
        host = new GameObject("InFalsus.PotentialSystem.Input");
        try
        {
            receiver = host.AddComponent<PotentialInputReceiver>();
            receiver.Bind(this);
            // Input control is taken before the page is built. If building throws, control is
            // released and the host destroyed before the exception continues.
            InputManager.Instance.TakeInputControl(receiver);
            page = new NativePotentialPage(scene, receiver, Close, Export, () => focused = true);
        }
        catch
        {
            if (receiver != null) InputManager.Instance.ReleaseInputControl(receiver);
            UnityEngine.Object.Destroy(host);
            throw;
        }
        // The first Render runs only after every part has been built.
        Render(snapshot);
    }

    internal bool Closed { get; private set; }

    internal void Render(PotentialSnapshot snapshot)
    {
        // After Close, Render does nothing, so callers may keep calling it safely.
        if (Closed) return;
        if (!ReferenceEquals(shown, snapshot) || shownQuery != query)
        {
            var plays = Filter(snapshot.Plays, query);
            page.SetPlays(plays);
            (shown, shownQuery, count) = (snapshot, query, plays.Length);
        }
        // An export moves forward one step per Render. Once the export ends, its final message
        // stays in place of the count line.
        if (exporting) Exporting(snapshot);
        page.Render(snapshot, covers, query, exportMessage ?? $"显示 {count} 个已游玩谱面", focused, exporting);
    }

    /// <summary>
    /// Ranked plays whose title, artist or difficulty name holds the trimmed query, in any case.
    /// </summary>
    internal static RankedPlay[] Filter(IEnumerable<RankedPlay> plays, string query)
    {
        // An empty or all-space query keeps every play that has a chart. Plays without a chart are
        // always dropped. Example: " rain " matches the title "Rainfall".
        var text = query.Trim();
        return plays.Where(play => play.Chart != null && (text.Length == 0
            || play.Chart.Title.Contains(text, StringComparison.OrdinalIgnoreCase)
            || play.Chart.Artist.Contains(text, StringComparison.OrdinalIgnoreCase)
            || PotentialPresentation.Difficulty(play.Play.Difficulty).Contains(text, StringComparison.OrdinalIgnoreCase))).ToArray();
    }

    internal void Key(Key key, bool control, bool shift)
    {
        // The first Escape leaves the search box and only a second one closes the page. Backspace
        // edits the query only while focused, Enter just leaves the box, and other keys are
        // ignored.
        if (key == UnityEngine.InputSystem.Key.Escape)
        {
            if (focused) focused = false;
            else Close();
        }
        else if (key == UnityEngine.InputSystem.Key.Backspace && focused && query.Length > 0) query = query[..^1];
        else if (key == UnityEngine.InputSystem.Key.Enter) focused = false;
    }

    internal void Text(char character)
    {
        // Control characters such as backspace are never appended; Key handles backspace.
        if (focused && !char.IsControl(character)) query += character;
    }

    internal void Wheel(Vector2 delta)
    {
        if (!Closed) page.Wheel(delta);
    }

    private void Export()
    {
        // Export only sets the flag and message; the work happens in Render. A second request
        // while one is running is ignored.
        if (exporting) return;
        exporting = true;
        exportMessage = "正在准备 B50 封面…";
    }

    /// <summary>
    /// Waits until every B50 cover has loaded, then draws the image and puts it on the clipboard. A
    /// cover that fails ends the export with the chart named.
    /// </summary>
    private void Exporting(PotentialSnapshot snapshot)
    {
        // This is the same selection B50Image.Render draws, so the covers waited for are exactly
        // the ones it uses.
        var top = snapshot.Plays.Where(play => play.Rank != null).Take(50).ToArray();
        int loaded = 0;
        foreach (var play in top)
        {
            // The first call for each play starts its load. A null result with a null error means
            // the cover is still loading, and any error ends the export at once.
            if (covers.GetPixels(play.Chart, out var error) != null) loaded++;
            else if (error != null)
            {
                (exporting, exportMessage) = (false, $"导出失败：{play.Chart!.Title} {PotentialPresentation.Difficulty(play.Play.Difficulty)} 的封面无法加载（{error}）");
                return;
            }
        }
        if (loaded < top.Length)
        {
            // The count shows progress, for example "12/50".
            exportMessage = $"正在加载封面 {loaded}/{top.Length}…";
            return;
        }
        try
        {
            // The covers are already stored, so these calls return the same images. The export
            // flag is cleared whether the clipboard write succeeds or fails.
            WindowsClipboard.SetImage(B50Image.Render(snapshot, play => covers.GetPixels(play.Chart, out _)));
            exportMessage = $"已将 B50 图片（{top.Length} 个谱面）复制到剪贴板。";
        }
        catch (Exception exception)
        {
            exportMessage = $"导出失败：{exception.Message}";
        }
        exporting = false;
    }

    internal void Close()
    {
        if (Closed) return;
        Closed = true;
        // Input is released before the page is disposed, and finally releases the covers and the
        // host even when disposing the page throws.
        InputManager.Instance.ReleaseInputControl(receiver);
        receiver.Unbind();
        try { page.Dispose(); }
        finally
        {
            covers.Dispose();
            UnityEngine.Object.Destroy(host);
        }
    }
}

/// <summary>
/// Loads each jacket once through Addressables and keeps a fixed-size copy of its pixels.
/// </summary>
internal sealed class CoverCache : IDisposable
{
    /// <summary>
    /// Every cover is copied at 256 × 256, whatever the source size.
    /// </summary>
    private const int Size = 256;
    /// <summary>
    /// Entries are keyed by asset GUID, so charts that share a jacket share one load and one copy.
    /// </summary>
    private readonly Dictionary<string, (AsyncOperationHandle<Material> Handle, PixelImage? Pixels, string? Error)> entries = [];

    /// <summary>
    /// Null with a null error while loading; then the same image on every call, or null with the
    /// reason when there is no jacket or the load failed.
    /// </summary>
    internal PixelImage? GetPixels(ChartDefinition? chart, out string? error)
    {
        if (chart?.Jacket is not { } jacket)
        {
            error = "谱面没有封面";
            return null;
        }
        if (!entries.TryGetValue(jacket.AssetGUID, out var entry))
            entries[jacket.AssetGUID] = entry = (Addressables.LoadAssetAsync<Material>(jacket), null, null);
        // The outcome is read once, when the handle is done. After that, Pixels or Error is set
        // and later calls return the stored result. A load that succeeds with no main texture
        // counts as a failure.
        if (entry.Pixels == null && entry.Error == null && entry.Handle.IsDone)
        {
            if (entry.Handle.Status == AsyncOperationStatus.Succeeded && entry.Handle.Result is { mainTexture: not null } material)
                entry.Pixels = Copy(material);
            else
                entry.Error = entry.Handle.OperationException?.Message ?? "封面加载失败";
            // The entry is a value tuple, so the updated copy has to be written back.
            entries[jacket.AssetGUID] = entry;
        }
        error = entry.Error;
        return entry.Pixels;
    }

    private static PixelImage Copy(Material material)
    {
        var target = RenderTexture.GetTemporary(Size, Size, 0);
        var previous = RenderTexture.active;
        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false) { name = "PotentialSystem.Cover", hideFlags = HideFlags.HideAndDontSave };
        try
        {
            // The blit applies the material's texture scale and offset, so the copy shows the same
            // part of the texture that the material shows.
            Graphics.Blit(material.mainTexture, target, material.mainTextureScale, material.mainTextureOffset);
            RenderTexture.active = target;
            texture.ReadPixels(new Rect(0, 0, Size, Size), 0, 0);
            texture.Apply(false, false);
            // The raw data is RGBA32, 256 × 256 × 4 = 262144 bytes, copied into an array before
            // the texture is destroyed. Its rows start at the bottom, the order B50Image expects.
            return new PixelImage(Size, Size, texture.GetRawTextureData().ToArray());
        }
        finally
        {
            // The previous render target is restored and the temporary resources are freed even
            // when the copy throws.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);
            UnityEngine.Object.Destroy(texture);
        }
    }

    public void Dispose()
    {
        // Only valid handles are released, and clearing the entries makes a second Dispose do
        // nothing.
        foreach (var entry in entries.Values)
            if (entry.Handle.IsValid()) Addressables.Release(entry.Handle);
        entries.Clear();
    }
}
