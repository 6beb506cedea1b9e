/*
 * Unit tests for the rules behind the potential system, mostly calling plug-in types directly
 * without a game. They cover the potential of one play, ranking and averaging into B50 and B10,
 * snapping constants to a level's grid, decoding chart files, the prediction model, the search
 * filter, card size and the clipboard bitmap layout. The rejected best-plays document, the
 * rejected remote table and the invalid settings index build a full Game, since they check the
 * log, the config and the files.
 */
using System.Buffers.Binary;
using ifapp.Game.Data;
using ifapp.Game.DataManagement.MusicChart;
using InFalsusMod.Potential;
using StandIn;

namespace PotentialSystem.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// Each row is a worked case at constant 10: 10,000,000 gives 12.0, 9,900,000 gives 11.5,
    /// 9,650,000 gives 10.5 and 6,000,000 gives 0.
    /// </summary>
    [Theory]
    [InlineData(10_000_000, 12.0)]
    [InlineData(9_900_000, 11.5)]
    [InlineData(9_650_000, 10.5)]
    [InlineData(6_000_000, 0.0)]
    public void Potential_follows_the_score_bands(ulong score, double expected) =>
        Assert.Equal((decimal)expected, PotentialCalculator.Play(10m, score));

    /// <summary>
    /// 12.3459 becomes 12.345, not 12.346, so the value is cut rather than rounded.
    /// </summary>
    [Fact]
    public void Format_truncates_to_three_decimals() => Assert.Equal("12.345", PotentialCalculator.Format(12.3459m));

    /// <summary>
    /// Worked case for 12 songs: the potentials are 3..14, which sum to 102, and 102/50 = 2.04, so
    /// B50 divides by 50 even with fewer plays; the top ten, 5..14, sum to 95, giving 9.5. For 60
    /// songs, 13..62 average 37.5 and 53..62 average 57.5.
    /// </summary>
    [Theory]
    [InlineData(12, 2.04, 9.5)]
    [InlineData(60, 37.5, 57.5)]
    public void Snapshot_ranks_plays_and_averages_the_best(int count, double b50, double b10)
    {
        // Song i has one chart rated i; every play is perfect (potential i + 2); song count + 1 is unknown.
        var data = new DataAccess();
        for (var id = 1; id <= count; id++)
            data._oLA().allSongInfo.Add(new SongInfo
            {
                Id = (ushort)id, Title = "t", Artist = "a",
                ChartInfos = { new SongChartInfo { Id = "c" + id, Difficulty = ChartDifficulty.Ultimate, Rating = id, Available = true } }
            });
        var plays = Enumerable.Range(1, count + 1).Select(id => new BestPlay((ushort)id, 4, 10_000_000, ResultClearType.AllPerfect, null));
        var snapshot = new PotentialSnapshot(new ChartCatalog(data, ChartConstantSource.OfficialLevel), plays);

        // The highest-rated song ranks first; the unknown song keeps its place at the end with no
        // rank and no potential.
        var expected = Enumerable.Range(1, count).Select(rank => (count + 1 - rank, (int?)rank)).Append((count + 1, null));
        Assert.Equal(expected, snapshot.Plays.Select(p => ((int)p.Play.SongId, p.Rank)));
        Assert.Null(snapshot.Plays[^1].Potential);
        Assert.Equal((decimal)b50, snapshot.B50Average);
        Assert.Equal((decimal)b10, snapshot.B10Average);
        // The overall potential weights B50 by 50 and B10 by 10 over 60.
        Assert.Equal(((decimal)b50 * 50 + (decimal)b10 * 10) / 60, snapshot.Potential);
    }

    [Theory]
    [InlineData("{\"schemaVersion\": 2, \"bestPlays\": []}", false)]
    [InlineData("{\"schemaVersion\": 1}", false)]
    [InlineData("{\"schemaVersion\": 2, \"bestPlays\": []}", true)]
    public void Rejected_document_is_logged_and_left_untouched(string json, bool play)
    {
        // Each broken document is written before loading: a wrong schema version or a missing
        // bestPlays list.
        using var game = new Game(null, ("PotentialSystem/best-plays.json", json));
        var before = File.ReadAllBytes(game.BestPlays);
        game.Select(1, 2);
        Assert.True(game.Logged("潜力值最佳纪录读取失败"));
        // Even a finished top-score play must not overwrite a document that failed to load.
        if (play) game.Play(1, 2, 10_000_000, ResultClearType.AllPerfect);
        Assert.Equal(before, File.ReadAllBytes(game.BestPlays));
    }

    /// <summary>
    /// Worked cases: at level 5, 5.2 snaps down to 5.0 and 5.3 up to 5.5; at level 10, values round
    /// to tenths and are clamped into 10.0..10.9, so 12.0 gives 10.9 and 3.0 gives 10.0.
    /// </summary>
    [Theory]
    [InlineData(5, 5.2, 5.0)]
    [InlineData(5, 5.3, 5.5)]
    [InlineData(8, 8.3, 8.5)]
    [InlineData(8, 8.7, 8.8)]
    [InlineData(10, 10.34, 10.3)]
    [InlineData(10, 12.0, 10.9)]
    [InlineData(10, 3.0, 10.0)]
    public void Quantize_snaps_to_the_grid_of_the_level(int level, double estimate, double expected) =>
        Assert.Equal((decimal)expected, DortaNoModel.Quantize(level, estimate));

    [Fact]
    public void ChartDecoder_reads_written_charts_and_rejects_broken_ones()
    {
        var notes = new[] { new NoteRecord(1, 1, 1000, 1000, 0.25, 0.25, 0.25, 0.25, 0), new NoteRecord(5, 4, 1500, 2700, 0.5, 0.2, 0.4, 0.3, 8) };
        // The written bytes are then read back; each decode works on its own copy.
        var bytes = ChartFileWriter.Write(notes, "c1.spc");
        Assert.Equal(notes.Select(n => new ChartNote(n.Type, n.Track, n.Time, n.End, n.X, n.EndX, n.Width, n.EndWidth, n.Flags)),
            ChartDecoder.Decode((byte[])bytes.Clone(), "c1.spc", default));
        var magic = (byte[])bytes.Clone();
        // Changing byte 3 of the header must make decoding fail.
        magic[3] = (byte)'2';
        Assert.Throws<InvalidDataException>(() => ChartDecoder.Decode(magic, "c1.spc", default));
        // A single trailing byte is enough to fail, so the decoder demands the exact length.
        Assert.Throws<InvalidDataException>(() => ChartDecoder.Decode([.. bytes, 0], "c1.spc", default));
    }

    [Theory]
    [InlineData(4, 10)]
    [InlineData(8, 12)]
    public void Model_predicts_a_constant_on_the_grid_from_chart_features(byte difficulty, int level)
    {
        // Forty synthetic notes: every fifth is a type 5 note on track 4 spanning 400 ms, and the
        // rest alternate types 1 and 2 across tracks 1–3 with varied positions.
        var notes = Enumerable.Range(0, 40).Select(i => i % 5 == 4
            ? new ChartNote(5, 4, 1000 + 150 * i, 1400 + 150 * i, 0.2, 0.8, 0.4, 0.3, (uint)(i % 2 * 8))
            : new ChartNote(1 + i % 2, 1 + i % 3, 1000 + 150 * i, 1000 + 150 * i + i % 2 * 300, i % 4 * .25, i % 4 * .25, .25, .25, 0)).ToArray();
        // The model is the JSON resource embedded in the plug-in assembly, copied into a byte
        // array for its constructor.
        using var resource = typeof(Plugin).Assembly.GetManifestResourceStream("PotentialSystem.DortaNoModel.json")!;
        using var bytes = new MemoryStream();
        resource.CopyTo(bytes);

        var constant = new DortaNoModel(bytes.ToArray()).Predict(difficulty, level, ChartFeatures.Extract(notes, difficulty, default));
        // The prediction must lie within the level's range and already sit on its grid.
        Assert.InRange(constant, level, level + .9m);
        Assert.Equal(DortaNoModel.Quantize(level, (double)constant), constant);
    }

    /// <summary>
    /// The cases are an array root, a two-decimal value, an unrecognized difficulty key and an
    /// empty chart map.
    /// </summary>
    [Theory]
    [InlineData("[1, 2]")]
    [InlineData("""{"1": {"evolved": 7.45}}""")]
    [InlineData("""{"1": {"extreme": 7.5}}""")]
    [InlineData("""{"1": {"evolved": 7.5}, "2": {}}""")]
    public void Rejected_WelnoRo_table_keeps_the_old_constants(string json)
    {
        using var game = new Game(json);
        // After the failure is logged, the revision stays 0, song 1 at flag 2 still resolves to
        // the bundled 7.4 and no cache file is written.
        Assert.True(game.Until(() => game.Logged("安小璃定数更新失败")));
        game.Frames();
        Assert.Equal(0, Plugin.WelnoRo!.Revision);
        Assert.Equal(7.4m, Plugin.WelnoRo.Resolve(new ChartKey(1, 2), 7));
        Assert.False(File.Exists(game.Config("PotentialSystem/welnoro-cache.json")));
    }

    [Fact]
    public void Invalid_settings_index_is_logged_and_ignored()
    {
        using var game = new Game();
        game.OpenSettings();
        var config = File.ReadAllText(game.Config("dortano.infalsus.potentialsystem.cfg"));
        // Index 7 is outside the source choices; the log names it while the source, the config
        // text and the shown label all stay unchanged.
        game.Choose(7);
        Assert.True(game.Logged("定数来源收到无效选项：7"));
        Assert.Equal(ChartConstantSource.WelnoRo, Plugin.Settings!.Source);
        Assert.Equal(config, File.ReadAllText(game.Config("dortano.infalsus.potentialsystem.cfg")));
        Assert.Contains("晨星", Driver.Screen().Select(line => line.Text));
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces and also checks difficulty names, so "ultimate"
    /// finds the flag 4 charts; play 3/4, which has no chart definition, never appears, even for an
    /// empty query.
    /// </summary>
    [Theory]
    [InlineData("lumen", "1/2 1/4")]
    [InlineData("  AOI ", "1/2 1/4")]
    [InlineData("ultimate", "1/4 2/4")]
    [InlineData("", "1/2 1/4 2/4")]
    public void Filter_matches_title_artist_or_difficulty(string query, string expected)
    {
        RankedPlay Play(ushort song, byte flag, string? title, string artist) => new(null, new BestPlay(song, flag, 9_900_000, ResultClearType.Clear, null),
            title == null ? null : new ChartDefinition("c", 9m, title, artist, null!), title == null ? null : 10m);
        var plays = new[] { Play(1, 2, "Lumen Drift", "Aoi Kasumi"), Play(1, 4, "Lumen Drift", "Aoi Kasumi"), Play(2, 4, "星轨回声", "北辰"), Play(3, 4, null, "") };
        Assert.Equal(expected, string.Join(" ", PotentialBrowser.Filter(plays, query).Select(p => $"{p.Play.SongId}/{p.Play.Difficulty}")));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Card_is_always_833_by_278(bool known)
    {
        // A 200-character title and a missing cover or chart must not change the card size, so
        // long text stays inside the card.
        var play = new RankedPlay(known ? 1 : null, new BestPlay(1, 8, 9_876_543, ResultClearType.FullCombo, null),
            known ? new ChartDefinition("c", 12.6m, new string('W', 200), "Aoi Kasumi", null!) : null, known ? 13.9m : null);
        var card = B50Image.RenderCard(play, known ? new PixelImage(300, 100, new byte[300 * 100 * 4]) : null, "封面不可用");
        Assert.Equal((833, 278, 833 * 278 * 4), (card.Width, card.Height, card.Rgba.Length));
    }

    [Fact]
    public void Dib_is_a_bottom_up_32_bit_header_then_BGRA_rows()
    {
        // A 1×2 image: the 40-byte header gives width 1, height 2, one plane, 32 bits, compression
        // 0 and 8 bytes of pixels.
        var dib = WindowsClipboard.Dib(new PixelImage(1, 2, [1, 2, 3, 4, 5, 6, 7, 8]));
        int At(int offset) => BinaryPrimitives.ReadInt32LittleEndian(dib.AsSpan(offset));
        Assert.Equal((40, 1, 2, 0, 8), (At(0), At(4), At(8), At(16), At(20)));
        Assert.Equal((1, 32), ((int)BinaryPrimitives.ReadInt16LittleEndian(dib.AsSpan(12)), (int)BinaryPrimitives.ReadInt16LittleEndian(dib.AsSpan(14))));
        // Each pixel swaps its first and third bytes and keeps the fourth, turning RGBA into BGRA.
        Assert.Equal(new byte[] { 3, 2, 1, 4, 7, 6, 5, 8 }, dib[40..]);
    }
}
