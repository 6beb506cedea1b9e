/*
 * Renders best-play cards and the full B50 sheet into PixelImage buffers with SkiaSharp. Render
 * lays out a header and up to fifty ranked plays as a grid of DrawCard cards, while RenderCard
 * draws one card alone; both pass through Draw, which flips the canvas so the rows come out
 * bottom-first. Text splits a string into runs by typeface, caching a fallback font for each
 * character the main font lacks, and shortens it with an ellipsis to fit a width. WindowsClipboard
 * converts such an image into a device-independent bitmap and places it on the Win32 clipboard.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using SkiaSharp;
using static InFalsusMod.Potential.PotentialPresentation;

namespace InFalsusMod.Potential;

/// <summary>
/// Draws the best-plays cards and the exported B50 image. Every image is unpremultiplied RGBA
/// with its rows bottom-first, as Texture2D.LoadRawTextureData takes them.
/// </summary>
internal static class B50Image
{
    /// <summary>
    /// This is the pixel size of one card, both alone and in the sheet grid.
    /// </summary>
    internal const int CardWidth = 833, CardHeight = 278;
    private const int Gap = 20, Header = 200, PerRow = 5;
    /// <summary>
    /// When this family is missing, Load falls back to the default family and then to
    /// SKTypeface.Default.
    /// </summary>
    private const string Family = "Noto Sans CJK SC";
    private static readonly SKTypeface Regular = Load(SKFontStyle.Normal), Bold = Load(SKFontStyle.Bold);
    /// <summary>
    /// The fallback typeface is cached per code point and weight for the life of the process. A
    /// ConcurrentDictionary lets rendering on several threads share the cache.
    /// </summary>
    private static readonly ConcurrentDictionary<(int Code, bool Bold), SKTypeface> Fallbacks = new();

    internal static PixelImage RenderCard(RankedPlay play, PixelImage? cover, string placeholder) =>
        Draw(CardWidth, CardHeight, canvas => DrawCard(canvas, play, cover, placeholder));

    /// <summary>The header with PTT, B10 and B50, then the first 50 ranked plays, five to a row.</summary>
    internal static PixelImage Render(PotentialSnapshot snapshot, Func<RankedPlay, PixelImage?> cover)
    {
        // Plays without a rank are skipped; the rest keep the snapshot's order, and at most 50 are
        // taken.
        var plays = snapshot.Plays.Where(play => play.Rank != null).Take(50).ToList();
        // The width is 20 + 5 × (833 + 20) = 4285 px. The height is the header plus one 298 px
        // band per started row: 50 plays give 10 rows and 3180 px, 7 plays give 2 rows and 796 px,
        // and no plays leave only the 200 px header.
        var width = Gap + PerRow * (CardWidth + Gap);
        return Draw(width, Header + (plays.Count + PerRow - 1) / PerRow * (CardHeight + Gap), canvas =>
        {
            canvas.Clear(new SKColor(0xFF0A101C));
            Text(canvas, $"PTT {PotentialCalculator.Format(snapshot.Potential)}", 40, 130, 84, PotentialRgb(snapshot.Potential), true);
            // With align 1 the text ends at width − 40, mirroring the PTT text that starts 40 px
            // from the left.
            Text(canvas, $"B10 {PotentialCalculator.Format(snapshot.B10Average)}     B50 {PotentialCalculator.Format(snapshot.B50Average)}", width - 40, 130, 56, 0xC9C2D4, true, align: 1);
            for (var index = 0; index < plays.Count; index++)
            {
                canvas.Save();
                // Example: index 7 is column 2 of row 1, so the card's top-left corner is at x =
                // 20 + 2 × 853 = 1726 and y = 200 + 298 = 498.
                canvas.Translate(Gap + index % PerRow * (CardWidth + Gap), Header + index / PerRow * (CardHeight + Gap));
                DrawCard(canvas, plays[index], cover(plays[index]), "封面不可用");
                canvas.Restore();
            }
        });
    }

    private static void DrawCard(SKCanvas canvas, RankedPlay play, PixelImage? cover, string placeholder)
    {
        var flag = play.Play.Difficulty;
        // The text column spans x from 282 to 805. That clears the cover box (20 to 258) on the
        // left and the 8 px difficulty stripe (825 to 833) on the right.
        const float left = 282, right = 805, wide = right - left;
        Fill(canvas, SKRect.Create(0, 0, CardWidth, CardHeight), 0x111A2B);
        Fill(canvas, SKRect.Create(CardWidth - 8, 0, 8, CardHeight), DifficultyRgb(flag));
        var box = SKRect.Create(20, 20, 238, 238);
        Fill(canvas, box, 0x1B2740);
        // The placeholder is centred in the box and cut to 24 px less than the box width.
        if (!DrawCover(canvas, cover, box)) Text(canvas, placeholder, box.MidX, box.MidY + 10, 28, 0x8FA3C0, width: box.Width - 24, align: .5f);
        // A missing rank, potential or chart is shown as "--", or as a title naming the song id,
        // instead of being left blank.
        Text(canvas, play.Rank is { } rank ? $"#{rank}" : "#--", left, 64, 40, 0xA3BCDC, true);
        Text(canvas, play.Potential is { } potential ? PotentialCalculator.Format(potential) : "--", right, 66, 50, PotentialRgb(play.Potential), true, align: 1);
        Text(canvas, play.Chart?.Title ?? $"未知曲目 {play.Play.SongId}", left, 120, 36, 0xFFFFFF, true, wide);
        Text(canvas, play.Chart?.Artist ?? "", left, 158, 24, 0xA3BCDC, width: wide);
        var constant = play.Chart is { } chart ? PotentialCalculator.FormatConstant(chart.Constant) : "--";
        Text(canvas, $"{Difficulty(flag)} {constant}", left, 206, 28, DifficultyRgb(flag), true, wide);
        Text(canvas, Score(play.Play.Score), left, 254, 40, 0xFFFFFF, true);
        Text(canvas, Completion(play.Play.ResultClear), right, 252, 26, 0xC9C2D4, align: 1);
    }

    /// <summary>Draws the cover cropped to a centred square; false when there is no usable cover.</summary>
    private static bool DrawCover(SKCanvas canvas, PixelImage? cover, SKRect box)
    {
        // Empty or short buffers are rejected before FromPixelCopy reads width × height × 4 bytes;
        // a 256 × 256 cover needs 262144 bytes.
        if (cover is not { Width: > 0, Height: > 0 } || cover.Rgba.Length < cover.Width * cover.Height * 4) return false;
        using var image = SKImage.FromPixelCopy(new SKImageInfo(cover.Width, cover.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul), cover.Rgba, cover.Width * 4);
        if (image == null) return false;
        // The crop is a centred square. A 300 × 200 cover gives a side of 200, taken from x = 50
        // to 250 of the source.
        var side = Math.Min(cover.Width, cover.Height);
        canvas.Save();
        // The cover's rows are bottom-first too, so it is drawn mirrored about the box's middle.
        canvas.Translate(0, box.Top + box.Bottom);
        canvas.Scale(1, -1);
        canvas.DrawImage(image, SKRect.Create((cover.Width - side) / 2f, (cover.Height - side) / 2f, side, side), box,
            new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear), null);
        canvas.Restore();
        return true;
    }

    private static PixelImage Draw(int width, int height, Action<SKCanvas> paint)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(bitmap))
        {
            // Opaque throughout, so the premultiplied bytes are the unpremultiplied ones. Drawn
            // upside down, so the bitmap's first row is the picture's bottom row.
            canvas.Clear(SKColors.Black);
            canvas.Translate(0, height);
            canvas.Scale(1, -1);
            paint(canvas);
        }
        // Bytes returns an array of the bitmap's pixels, so the image stays usable after the
        // bitmap is disposed.
        return new PixelImage(width, height, bitmap.Bytes);
    }

    /// <summary>
    /// Colours are given as 0xRRGGBB and always made fully opaque, which keeps the opaque-canvas
    /// rule that Draw depends on.
    /// </summary>
    private static SKPaint Paint(uint rgb) => new() { Color = new SKColor(0xFF000000 | rgb), IsAntialias = true };

    private static void Fill(SKCanvas canvas, SKRect rect, uint rgb)
    {
        using var paint = Paint(rgb);
        canvas.DrawRect(rect, paint);
    }

    /// <summary>Text on the baseline y, aligned on x (0 left, .5 centre, 1 right); cut to width with "…".</summary>
    private static void Text(SKCanvas canvas, string text, float x, float y, float size, uint rgb, bool bold = false, float width = float.MaxValue, float align = 0)
    {
        // The first pass measures the whole text without an ellipsis. Each later pass drops
        // characters and measures text[..cut] with trailing spaces trimmed, plus "…". If nothing
        // fits, cut reaches 0 and only "…" is drawn, even when that alone is wider than the limit.
        var runs = Runs(text, bold);
        // Characters come off the end, a surrogate pair at a time, until the rest and "…" fit.
        for (var cut = text.Length; Measure(runs, size, bold) > width && cut > 0; runs = Runs(text[..cut].TrimEnd() + "…", bold))
            cut -= cut > 1 && char.IsLowSurrogate(text[cut - 1]) ? 2 : 1;
        using var paint = Paint(rgb);
        // The start moves left by align times the full width. With align .5 and a 200 px run,
        // drawing starts 100 px left of x.
        x -= align * Measure(runs, size, bold);
        foreach (var (part, face) in runs)
        {
            // Each run is drawn in its own typeface, and x advances by that run's measured width
            // so the runs follow on without a gap.
            using var font = Font(face, size, bold);
            canvas.DrawText(part, x, y, font, paint);
            x += font.MeasureText(part);
        }
    }

    private static float Measure(List<(string Text, SKTypeface Face)> runs, float size, bool bold) =>
        runs.Sum(run => { using var font = Font(run.Face, size, bold); return font.MeasureText(run.Text); });

    /// <summary>
    /// Embolden fakes bold only when bold is asked for and the typeface itself is not bold, as with
    /// a fallback that lacks a bold face.
    /// </summary>
    private static SKFont Font(SKTypeface face, float size, bool bold) =>
        new(face, size) { Subpixel = true, Edging = SKFontEdging.Antialias, Embolden = bold && !face.IsBold };

    /// <summary>Splits text into runs of one typeface, using a matching font for characters the main one lacks.</summary>
    private static List<(string Text, SKTypeface Face)> Runs(string text, bool bold)
    {
        var main = bold ? Bold : Regular;
        var runs = new List<(string Text, SKTypeface Face)>();
        foreach (var rune in text.EnumerateRunes())
        {
            // A rune uses the main typeface when it has the glyph. Otherwise the system match for
            // the main family and style is used, or the main typeface again when nothing matches.
            var face = main.ContainsGlyph(rune.Value) ? main : Fallbacks.GetOrAdd((rune.Value, bold),
                key => SKFontManager.Default.MatchCharacter(main.FamilyName, main.FontStyle, null, key.Code) ?? main);
            // Neighbouring runes with the same typeface merge into one run. "ab" followed by one
            // character the main font lacks gives two runs: "ab" with the main face and that
            // character with its fallback.
            if (runs.Count > 0 && runs[^1].Face == face) runs[^1] = (runs[^1].Text + rune, face);
            else runs.Add((rune.ToString(), face));
        }
        return runs;
    }

    private static SKTypeface Load(SKFontStyle style) =>
        SKTypeface.FromFamilyName(Family, style) ?? SKTypeface.FromFamilyName(null, style) ?? SKTypeface.Default;
}

/// <summary>Puts an image on the Windows clipboard as CF_DIB.</summary>
internal static class WindowsClipboard
{
    /// <summary>
    /// These are the Win32 values of the CF_DIB clipboard format and the GMEM_MOVEABLE allocation
    /// flag.
    /// </summary>
    private const uint CfDib = 8, GmemMoveable = 0x2;

    /// <summary>A BITMAPINFOHEADER followed by the BGRA rows, bottom row first.</summary>
    internal static byte[] Dib(PixelImage image)
    {
        var size = image.Width * image.Height * 4;
        // The buffer must be exactly width × height × 4 bytes; a 0 × 0 image or a short buffer
        // throws before anything is written.
        if (image.Width <= 0 || image.Height <= 0 || image.Rgba.Length != size) throw new ArgumentException("图像数据大小不符。", nameof(image));
        var dib = new byte[40 + size];
        // biSize, biWidth, biHeight (positive: bottom-up), biPlanes, biBitCount, biCompression
        // (BI_RGB, 0), biSizeImage; the rest stays 0.
        foreach (var (at, value) in new[] { (0, 40), (4, image.Width), (8, image.Height), (12, 1 | 32 << 16), (20, size) })
            BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(at), value);
        // Each pixel swaps its red and blue bytes (RGBA to BGRA). Rows keep their bottom-first
        // order, which matches the positive biHeight.
        for (var i = 0; i < size; i += 4)
            (dib[40 + i], dib[41 + i], dib[42 + i], dib[43 + i]) = (image.Rgba[i + 2], image.Rgba[i + 1], image.Rgba[i], image.Rgba[i + 3]);
        return dib;
    }

    internal static void SetImage(PixelImage image)
    {
        // The DIB is built before the clipboard is opened, so a bad image throws without touching
        // the clipboard.
        var dib = Dib(image);
        if (!OpenClipboard(IntPtr.Zero)) throw new InvalidOperationException("无法打开剪贴板。");
        var memory = IntPtr.Zero;
        try
        {
            if (!EmptyClipboard()) throw new InvalidOperationException("无法清空剪贴板。");
            // The memory is moveable, so it has to be locked to obtain a pointer for the copy and
            // unlocked again before it is handed over.
            memory = GlobalAlloc(GmemMoveable, (UIntPtr)dib.Length);
            var target = memory == IntPtr.Zero ? IntPtr.Zero : GlobalLock(memory);
            if (target == IntPtr.Zero) throw new InvalidOperationException("无法分配剪贴板内存。");
            Marshal.Copy(dib, 0, target, dib.Length);
            GlobalUnlock(memory);
            if (SetClipboardData(CfDib, memory) == IntPtr.Zero) throw new InvalidOperationException("无法写入剪贴板。");
            memory = IntPtr.Zero;   // the clipboard owns it now
        }
        finally
        {
            // The memory is freed here only if it was never handed to the clipboard. The clipboard
            // is closed on every path once it has been opened.
            if (memory != IntPtr.Zero) GlobalFree(memory);
            CloseClipboard();
        }
    }

    // A bool return is marshalled as the 4-byte Win32 BOOL.
    [DllImport("user32.dll")] private static extern bool OpenClipboard(IntPtr owner);
    [DllImport("user32.dll")] private static extern bool EmptyClipboard();
    [DllImport("user32.dll")] private static extern IntPtr SetClipboardData(uint format, IntPtr memory);
    [DllImport("user32.dll")] private static extern bool CloseClipboard();
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr memory);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr memory);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalFree(IntPtr memory);
}
