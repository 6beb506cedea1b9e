global using Xunit;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ifapp.Game.Data;
using ifapp.Game.DataManagement.MusicChart;
using ifapp.Game.Scenes;
using ifapp.Game.UI.Settings;
using StandIn;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PotentialSystem.Tests;

/// <summary>One fresh game per test: temp folders, the world loaded, the plug-in loaded as the loader does.</summary>
internal sealed class Game : IDisposable
{
    internal static readonly string World = Path.Combine(AppContext.BaseDirectory, "world.json");
    private static readonly string Root = Directory.CreateTempSubdirectory("ptt-").FullName;
    internal readonly string Temp = Directory.CreateDirectory(Path.Combine(Root, Path.GetRandomFileName())).FullName;
    internal readonly ConcurrentQueue<string> Log = new();
    internal readonly DataAccess Data;
    internal readonly BasePlugin Plugin;
    internal SongSelectScene? Selection;
    internal UiSettingGameplayPanel? Settings;
    private ResultsScene? results;
    private readonly FileServer? server;

    static Game()
    {
        NativeLibrary.SetDllImportResolver(typeof(InFalsusMod.Potential.Plugin).Assembly, (name, _, _) =>
            name is "user32.dll" or "kernel32.dll" ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libclipboard.so")) : IntPtr.Zero);
        // Background work may still write a cache after a test ends, so the folders go when the process does.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
    }

    /// <param name="welnoro">JSON served as the remote WelnoRo table; none means a closed local port.</param>
    /// <param name="files">Files written under the config folder before the plug-in loads.</param>
    internal Game(string? welnoro = null, params (string Path, string Text)[] files)
    {
        Paths.ConfigPath = Config("");
        foreach (var (path, text) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Config(path))!);
            File.WriteAllText(Config(path), text);
        }
        if (welnoro != null)
        {
            File.WriteAllText(Path.Combine(Temp, "welnoro.json"), welnoro);
            server = new FileServer(Path.Combine(Temp, "welnoro.json"));
        }
        Environment.SetEnvironmentVariable("POTENTIAL_WELNORO_URL", server?.Url ?? "http://127.0.0.1:9/");
        Driver.SetClipboardFile(Clipboard);
        Data = Driver.LoadWorld(World, Path.Combine(Temp, "game"));
        Plugin = Driver.LoadPlugin(typeof(InFalsusMod.Potential.Plugin).Assembly, (level, message) => Log.Enqueue($"{level}: {message}"));
    }

    internal string Clipboard => Path.Combine(Temp, "clipboard.bmp");
    internal string Config(string path) => Path.Combine(Temp, "config", path);
    internal string BestPlays => Config("PotentialSystem/best-plays.json");
    internal bool Logged(string text) => Log.Any(line => line.Contains(text));

    internal void Frames(int count = 1)
    {
        for (var i = 0; i < count; i++) Engine.Frame();
    }

    /// <summary>Runs frames with short sleeps until the condition holds, at most 30 seconds.</summary>
    internal bool Until(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < until) { Engine.Frame(); Thread.Sleep(15); }
        return done();
    }

    /// <summary>Opens song select the first time, then selects the song and difficulty.</summary>
    internal SongSelectScene Select(ushort song, int flag)
    {
        if (Selection == null)
        {
            Selection = Driver.OpenSongSelect(Data);
            Selection.Start();
        }
        Selection.selectedSongId = song;
        if (Selection.selectedDifficulty != (ChartDifficulty)flag)
        {
            Selection.selectedDifficulty = (ChartDifficulty)flag;
            Selection._Ao();
        }
        Frames(2);
        return Selection;
    }

    /// <summary>The game finishes a play: the save keeps the best, song select closes, results open.</summary>
    internal void Play(ushort song, int flag, ulong score, ResultClearType clear)
    {
        var result = new GameResult { SongId = song, Difficulty = (ChartDifficulty)flag, Score = score, ResultClear = clear };
        var saved = Data.playerResults.FindIndex(r => r.SongId == song && r.Difficulty == result.Difficulty);
        if (saved < 0) Data.playerResults.Add(result);
        else if (Data.playerResults[saved].Score < score) Data.playerResults[saved] = result;
        if (Selection != null) UnityEngine.Object.Destroy(Selection.gameObject);
        Selection = null;
        if (results != null) UnityEngine.Object.Destroy(results.gameObject);
        results = Driver.OpenResults(Data, result);
        results.Start();
        Frames();
    }

    internal void OpenSettings()
    {
        Settings ??= Driver.CreateSettings();
        Settings._WF();
        Frames(2);
    }

    internal void Choose(int index)
    {
        Driver.Choose(Settings!.GetComponentsInChildren<UiSettingMultiselectorArrow>(true)
            .Single(s => s.transform.parent?.name == "InFalsus.PotentialSystem.Settings"), index);
        Frames();
    }

    /// <summary>The text of the first active text whose object name ends with the given name.</summary>
    internal static string? Text(string name) =>
        Driver.Screen().Where(line => line.Name.EndsWith(name, StringComparison.Ordinal)).Select(line => line.Text).FirstOrDefault();

    internal static string[] Panel() =>
        Enumerable.Range(0, 6).Select(i => Text("SelectedChart.Text" + i)).OfType<string>().ToArray();

    public void Dispose()
    {
        Plugin.Unload();
        Driver.Reset();
        server?.Dispose();
    }
}
