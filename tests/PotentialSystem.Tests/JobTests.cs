/*
 * End-to-end tests that drive a whole game through the Game fixture, each building a fresh game
 * with the plug-in loaded. A test steps frames, clicks or types through Driver, then checks what
 * the plug-in left behind: on-screen texts, the config file, the best-plays JSON, the log or the
 * clipboard bitmap. Work that finishes in the background (the remote table download, the computed
 * constants, the image export) is awaited by polling with Game.Until instead of a fixed frame
 * count. One more frame then runs so the result reaches the screen.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using ifapp.Game.Data;
using ifapp.Game.DataManagement.MusicChart;
using Il2CppInterop.Runtime.Injection;
using InFalsusMod.Potential;
using StandIn;
using UnityEngine.InputSystem;

namespace PotentialSystem.Tests;

public sealed class JobTests
{
    private const string Cfg = "dortano.infalsus.potentialsystem.cfg";

    [Fact]
    public void Load_wires_the_plugin_in_and_Unload_takes_it_out()
    {
        // Drops the receiver type from the injector's private registry so this load has to
        // register it again; otherwise an earlier test's registration would satisfy the next check
        // by itself.
        var registry = (HashSet<Type>)typeof(ClassInjector).GetField("registered", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        lock (registry) registry.Remove(typeof(PotentialInputReceiver));
        using var game = new Game();
        Assert.True(ClassInjector.IsTypeRegisteredInIl2Cpp<PotentialInputReceiver>());
        // Loading writes the default config file, with the constant source set to 1, before
        // anything else reads it.
        Assert.Contains("ChartConstantSource = 1", File.ReadAllText(game.Config(Cfg)));
        Assert.NotNull(Plugin.WelnoRo);
        Assert.NotNull(Plugin.DortaNo);
        Assert.True(Plugin.Controller is { enabled: true });
        game.Select(1, 2);
        // The selected-chart panel exists only while the plug-in is wired in and has exactly six
        // lines.
        Assert.Equal(6, Game.Panel().Length);

        // Unload must clear every static handle, remove all Harmony patches under the plug-in's id
        // and add nothing to a newly opened song select, so no object named with the "InFalsus."
        // prefix may appear.
        game.Plugin.Unload();
        Assert.True(Plugin.Controller == null && Plugin.Settings == null && Plugin.WelnoRo == null && Plugin.DortaNo == null);
        Assert.False(HarmonyLib.Harmony.HasAnyPatches("dortano.infalsus.potentialsystem"));
        Driver.OpenSongSelect(game.Data).Start();
        game.Frames(2);
        Assert.DoesNotContain(Driver.Screen(), line => line.Name.StartsWith("InFalsus.", StringComparison.Ordinal));
    }

    [Fact]
    public void Song_select_imports_the_records_of_available_charts()
    {
        using var game = new Game();
        // This extra play counts only if the world marks its chart as available, since the
        // expected list goes through the same availability check as the import; the total is
        // pinned at 38.
        game.Data.playerResults.Add(new GameResult { SongId = 6, Difficulty = ChartDifficulty.Forbidden, Score = 9_900_000, ResultClear = ResultClearType.Clear });
        bool Available(GameResult r) => game.Data._oLA().allSongInfo.Any(s => s.Id == r.SongId && s.ChartInfos.Any(c => c.Difficulty == r.Difficulty && c.Available));
        var expected = game.Data.playerResults.Where(Available).Select(r => $"{r.SongId}/{(int)r.Difficulty}/{r.Score}").Order().ToArray();
        game.Select(1, 2);

        using var document = JsonDocument.Parse(File.ReadAllBytes(game.BestPlays));
        var root = document.RootElement;
        Assert.Equal(1, root.GetProperty("schemaVersion").GetInt32());
        // The document gets an import timestamp, but no imported play has one, because the game's
        // own results carry no time.
        Assert.True(root.GetProperty("importedAt").TryGetDateTimeOffset(out _));
        var plays = root.GetProperty("bestPlays").EnumerateArray().ToArray();
        Assert.Equal(38, expected.Length);
        Assert.Equal(expected, plays.Select(p => $"{p.GetProperty("songId")}/{p.GetProperty("difficulty")}/{p.GetProperty("score")}").Order());
        Assert.All(plays, p => Assert.Equal(JsonValueKind.Null, p.GetProperty("achievedAt").ValueKind));
    }

    [Fact]
    public void Panel_describes_the_selected_chart()
    {
        using var game = new Game();
        game.Select(1, 2);
        // With the default source, song 1 at flag 2 shows its constant, play potential, rank,
        // score, clear state, an unknown record time and the source name.
        Assert.Equal(new[] { "EVOLVED · 定数 7.4", "PTT 8.619   #22", "打击分数  9,843,813", "完成状态  Clear", "最佳纪录时间  未知", "定数来源：晨星" }, Game.Panel());
        game.Select(11, 8);
        // A chart without a play keeps the panel but shows the unplayed text on the second line.
        Assert.Equal("尚未游玩", Game.Text("SelectedChart.Text1"));
        game.Select(6, 8);
        // Song 6 at flag 8 produces no panel lines at all.
        Assert.Empty(Game.Panel());
    }

    [Fact]
    public void Sort_button_reaches_the_potential_mode_after_the_native_ones()
    {
        using var game = new Game();
        var scene = game.Select(1, 2);
        var steps = new List<string>();
        // Four clicks walk through the whole sort cycle; each step records the button label and
        // the song order it produced.
        for (var i = 0; i < 4; i++)
        {
            Assert.True(Driver.Click("SongSelect.Sort"));
            game.Frames();
            steps.Add(Game.Text("SongSelect.Sort.Text") + ": " + string.Join(" ", scene.songs.Select(s => s.Id)));
        }
        Assert.Equal("曲名", steps[0].Split(':')[0]);
        Assert.Equal("等级", steps[1].Split(':')[0]);
        // Played at EVOLVED by potential, then the unplayed 11 and 5 in the native (rating) order.
        Assert.Equal("潜力值: 9 8 3 1 6 2 7 10 4 12 11 5", steps[2]);
        Assert.Equal("编号: 1 2 3 4 5 6 7 8 9 10 11 12", steps[3]);
    }

    [Fact]
    public void Entry_opens_a_searchable_page_that_Escape_closes()
    {
        using var game = new Game();
        game.Select(1, 2);
        Assert.True(Driver.Click("InFalsus.PotentialSystem.Entry"));
        game.Frames();
        // The account line shows the overall potential, fixed at 7.767 for this world, then the
        // B10 and B50 averages with three decimals each.
        Assert.Matches(@"^PTT 7\.767    B10 \d+\.\d{3}    B50 \d+\.\d{3}$", Game.Text("Results.Account"));
        Assert.Equal("搜索歌名、作者或难度", Game.Text("Results.SearchText"));

        Assert.True(Driver.Click("Results.Search"));
        // The leading space and upper case still give three matches, so the query is not taken
        // literally.
        Driver.Type(" LUMEN");
        game.Frames();
        Assert.Equal("显示 3 个已游玩谱面", Game.Text("Results.Status"));
        // Typing appends to the query, which becomes " LUMENzz" and matches nothing.
        Driver.Type("zz");
        game.Frames();
        Assert.Equal("没有符合条件的已游玩谱面。", Game.Text("Results.Empty"));

        // The first Escape leaves the page open and the second one closes it; clicking the entry
        // again must reopen it.
        Driver.Key(Key.Escape);
        game.Frames();
        Assert.NotNull(Game.Text("Results.Account"));
        Driver.Key(Key.Escape);
        game.Frames();
        Assert.Null(Game.Text("Results.Account"));
        Assert.True(Driver.Click("InFalsus.PotentialSystem.Entry"));
        game.Frames();
        Assert.NotNull(Game.Text("Results.Account"));
    }

    [Fact]
    public void Export_puts_a_B50_bitmap_on_the_clipboard()
    {
        using var game = new Game();
        game.Select(1, 2);
        Driver.Click("InFalsus.PotentialSystem.Entry");
        game.Frames();
        Assert.True(Driver.Click("Results.Export"));
        // The export finishes in the background, so the test polls until the status line mentions
        // the clipboard.
        Assert.True(game.Until(() => Game.Text("Results.Status")!.Contains("剪贴板")));
        Assert.Equal("已将 B50 图片（38 个谱面）复制到剪贴板。", Game.Text("Results.Status"));

        var bmp = File.ReadAllBytes(game.Clipboard);
        int At(int offset) => BinaryPrimitives.ReadInt32LittleEndian(bmp.AsSpan(offset));
        Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(bmp, 0, 2));
        // Bytes 0–13 are the file header; 40 at offset 14 is the size of the info header that
        // follows.
        Assert.Equal(40, At(14));
        // Render: 20 px gaps, five cards a row, a 200 px header, 38 plays in 8 rows.
        Assert.Equal(20 + 5 * (B50Image.CardWidth + 20), At(18));
        Assert.Equal(200 + 8 * (B50Image.CardHeight + 20), At(22));
        Assert.Equal(32, BinaryPrimitives.ReadInt16LittleEndian(bmp.AsSpan(28)));
        // The file length must be exactly 14 + 40 bytes of headers plus four bytes per pixel, so
        // there is no palette and no row padding.
        Assert.Equal(14 + 40 + At(18) * At(22) * 4, bmp.Length);
    }

    [Fact]
    public void Results_show_the_gain_and_keep_the_better_play()
    {
        using var game = new Game();
        game.Select(1, 2);
        game.Play(1, 2, 9_950_000, ResultClearType.FullCombo);
        // A better play shows this play's value, the new best and the gain in brackets.
        Assert.Equal("定数 7.4  本次 9.150  最佳 9.150 (+0.530)", Game.Text("ChartValue.Text"));
        using (var document = JsonDocument.Parse(File.ReadAllBytes(game.BestPlays)))
        {
            var play = document.RootElement.GetProperty("bestPlays").EnumerateArray().Single(p => p.GetProperty("songId").GetInt32() == 1 && p.GetProperty("difficulty").GetInt32() == 2);
            Assert.Equal(9_950_000, play.GetProperty("score").GetInt64());
            // A play recorded during the session gets an achievedAt time, unlike the imported
            // ones.
            Assert.True(play.GetProperty("achievedAt").TryGetDateTimeOffset(out _));
        }

        var saved = File.ReadAllBytes(game.BestPlays);
        // A lower score shows no gain, and the best-plays file stays byte for byte the same.
        game.Play(1, 2, 9_000_000, ResultClearType.Clear);
        Assert.Equal("定数 7.4  本次 5.733  最佳 9.150", Game.Text("ChartValue.Text"));
        Assert.Equal(saved, File.ReadAllBytes(game.BestPlays));
    }

    [Fact]
    public void Settings_entry_switches_the_constant_source()
    {
        using var game = new Game();
        game.Select(1, 2);
        game.OpenSettings();
        var texts = Driver.Screen().Select(line => line.Text).ToArray();
        Assert.Contains("潜力值系统", texts);
        Assert.Contains("谱面定数来源", texts);
        Assert.Contains("晨星", texts);
        // Index 0 is written to the config at once, and the panel shows 7.0 for the same chart
        // that showed 7.4 under the default source.
        game.Choose(0);
        Assert.Contains("ChartConstantSource = 0", File.ReadAllText(game.Config(Cfg)));
        Assert.Equal("EVOLVED · 定数 7.0", Game.Text("SelectedChart.Text0"));
    }

    [Fact]
    public void Newer_WelnoRo_table_is_downloaded_and_applied()
    {
        // The served table gives song 1 an EVOLVED constant of 7.6, which differs from the 7.4 the
        // chart showed before.
        using var game = new Game("""{"1": {"minimal": 3.8, "evolved": 7.6}, "2": {"ultimate": 9.2}}""");
        game.Select(1, 2);
        // The fetched table bumps the revision from 0 to 1; one more frame lets the panel pick up
        // the new value.
        Assert.True(game.Until(() => Plugin.WelnoRo!.Revision == 1));
        game.Frames();
        Assert.Equal("EVOLVED · 定数 7.6", Game.Text("SelectedChart.Text0"));
        Assert.True(File.Exists(game.Config("PotentialSystem/welnoro-cache.json")));
    }

    [Fact]
    public void DortaNo_computes_the_charts_its_table_lacks()
    {
        // The config is written before loading so the plug-in starts with source 2.
        using var game = new Game(null, (Cfg, "[PotentialSystem]\nChartConstantSource = 2\n"));
        game.Select(1, 2);
        // Waits for the log line saying all three background computations succeeded.
        Assert.True(game.Until(() => game.Logged("星砂 v6 后台计算结束：成功 3/3")));
        game.Frames();
        using var world = JsonDocument.Parse(File.ReadAllBytes(Game.World));
        foreach (var song in world.RootElement.GetProperty("songs").EnumerateArray())
            foreach (var chart in song.GetProperty("charts").EnumerateArray().Where(c => c.TryGetProperty("notes", out _)))
            {
                var rating = chart.GetProperty("rating").GetInt32();
                game.Select(song.GetProperty("id").GetUInt16(), chart.GetProperty("flag").GetByte());
                var constant = decimal.Parse(Game.Text("SelectedChart.Text0")!.Split("定数 ")[1], CultureInfo.InvariantCulture);
                // A computed constant must differ from the bare integer rating and already lie on
                // that level's grid.
                Assert.NotEqual(rating, constant);
                Assert.Equal(DortaNoModel.Quantize(rating, (double)constant), constant);
                Assert.Equal("定数来源：雾岚", Game.Text("SelectedChart.Text5"));
            }
    }
}
