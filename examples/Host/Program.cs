// The host's part: builds the stand-in game from a world file, loads the plug-in as the loader does
// and plays the user's part from commands on standard input, printing what changed on screen.
using System.Globalization;
using System.Runtime.InteropServices;
using BepInEx;
using ifapp.Game.Data;
using ifapp.Game.DataManagement.MusicChart;
using ifapp.Game.Scenes;
using ifapp.Game.UI.Settings;
using SkiaSharp;
using StandIn;
using UnityEngine.InputSystem;

// Only the world file is required; the options after it are read in name and value pairs.
if (args.Length == 0)
{
    Console.WriteLine("usage: Host <world.json> [--welnoro <file>] [--config <dir>]");
    return 1;
}
// The host keeps everything under one temporary work folder. The game folder is deleted on every
// start, so the world is always rebuilt from the given file. The config folder is kept between
// runs unless --config points somewhere else.
var work = Path.Combine(Path.GetTempPath(), "potential-host");
var game = Path.Combine(work, "game");
var config = Path.Combine(work, "config");
FileServer? server = null;
// The loop stops when a name has no value after it, and a name it does not know is skipped
// together with its value. Example: for w.json --config cfg --welnoro, it reads --config cfg and
// ignores the lone --welnoro.
for (var i = 1; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--welnoro") server = new FileServer(args[i + 1]);
    else if (args[i] == "--config") config = Path.GetFullPath(args[i + 1]);
}
if (Directory.Exists(game)) Directory.Delete(game, true);
// This is set before LoadPlugin runs, so the plug-in sees the chosen config folder from its first
// moment.
Paths.ConfigPath = config;
// Nothing here reaches another machine: the WelnoRo fetch goes to the local server, or to a
// closed local port when no file is served.
Environment.SetEnvironmentVariable("POTENTIAL_WELNORO_URL", server?.Url ?? "http://127.0.0.1:9/");
// POTENTIAL_CLIPBOARD_FILE wins when it is set; otherwise the file is clipboard.bmp in the work
// folder.
Driver.SetClipboardFile(Environment.GetEnvironmentVariable("POTENTIAL_CLIPBOARD_FILE") ?? Path.Combine(work, "clipboard.bmp"));
var plugin = typeof(InFalsusMod.Potential.Plugin).Assembly;
// Off Windows, only the plug-in's user32.dll and kernel32.dll imports are redirected to
// libclipboard.so next to the host. Any other name returns IntPtr.Zero, which lets the runtime
// fall back to its usual lookup.
if (!OperatingSystem.IsWindows())
    NativeLibrary.SetDllImportResolver(plugin, (name, _, _) => name is "user32.dll" or "kernel32.dll"
        ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libclipboard.so")) : IntPtr.Zero);

// The same data object is later changed by the play command, so the scenes opened afterwards see
// the recorded results.
var data = Driver.LoadWorld(args[0], game);
Console.WriteLine($"game folder {game}, config {config}, clipboard {Environment.GetEnvironmentVariable("POTENTIAL_CLIPBOARD_FILE")}");
var loaded = Driver.LoadPlugin(plugin);
SongSelectScene? selection = null;
ResultsScene? results = null;
UiSettingGameplayPanel? settings = null;
// This holds the screen as it was last printed; Print compares against it to report only what
// changed.
var screen = Driver.Screen().ToList();

void Frames(int count)
{
    for (var i = 0; i < count; i++) Engine.Frame();
}

// With all set, every line is printed. Otherwise only lines that are new since the last print
// appear, followed by "- name" for each name that had lines before and has none now. A name whose
// text only changed shows its new line but no removal. The snapshot is replaced either way.
void Print(bool all)
{
    var now = Driver.Screen().ToList();
    foreach (var line in now.Where(line => all || !screen.Contains(line))) Console.WriteLine($"  {line.Name}: {line.Text}");
    if (!all)
        foreach (var gone in screen.Where(line => !now.Contains(line)).Select(line => line.Name).Distinct().Where(name => now.All(line => line.Name != name)))
            Console.WriteLine($"  - {gone}");
    screen = now;
}

string? input;
// The loop ends at the end of input, which unloads the plug-in just like quit.
while ((input = Console.ReadLine()) != null)
{
    var words = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines starting with # are skipped without being echoed.
    if (words.Length == 0 || words[0].StartsWith('#')) continue;
    Console.WriteLine($"> {input}");
    // Bad numbers, unknown enum names and missing words (words[n] past the end) are caught below
    // and reported. Any other exception ends the host.
    try
    {
        switch (words[0])
        {
            // Song select and results are never open together: opening one destroys the other.
            // Usage is select <song id> <difficulty number>, for example "select 12 2".
            case "select":
                if (selection == null)
                {
                    if (results != null) UnityEngine.Object.Destroy(results.gameObject);
                    results = null;
                    selection = Driver.OpenSongSelect(data);
                    selection.Start();
                }
                // The difficulty is parsed before anything is assigned, so a bad value leaves the
                // selection as it was.
                var difficulty = (ChartDifficulty)byte.Parse(words[2]);
                selection.selectedSongId = ushort.Parse(words[1]);
                if (selection.selectedDifficulty != difficulty)
                {
                    // The game sorts again when the difficulty changes.
                    selection.selectedDifficulty = difficulty;
                    selection._Ao();
                    Console.WriteLine("  order: " + string.Join(", ", selection.songs.Select(song => $"{song.Id} {song.Title}")));
                }
                Frames(2);
                break;
            case "frames":
                Frames(int.Parse(words[1]));
                break;
            case "wait":
                // This runs one frame about every 15 ms until the given milliseconds have passed
                // in real time, so "wait 300" runs at most about 20 frames.
                var until = DateTime.UtcNow.AddMilliseconds(int.Parse(words[1]));
                while (DateTime.UtcNow < until) { Frames(1); Thread.Sleep(15); }
                break;
            // Print(true) also replaces the snapshot, and continue skips the diff that would
            // follow.
            case "screen":
                Print(true);
                continue;
            case "click":
                if (!Driver.Click(words[1])) Console.WriteLine($"  no button takes the click: {words[1]}");
                Frames(1);
                break;
            case "key":
                // The key name matches the input-system Key enum in any case. ctrl and shift may
                // follow it in any order, as in "key c ctrl".
                Driver.Key(Enum.Parse<Key>(words[1], true), words.Contains("ctrl"), words.Contains("shift"));
                Frames(1);
                break;
            case "type":
                // This takes the raw line after the word "type", so spaces inside the text
                // survive. "type  two  words" types "two  words", with its inner spaces intact.
                Driver.Type(input.Trim()[4..].TrimStart());
                Frames(1);
                break;
            case "wheel":
                // The invariant culture makes "1.5" parse the same in every locale.
                Driver.Wheel(float.Parse(words[1], CultureInfo.InvariantCulture));
                Frames(1);
                break;
            case "sort":
                if (selection == null) { Console.WriteLine("  song select is not open"); continue; }
                Driver.Click("SongSelect.Sort");
                Frames(1);
                Console.WriteLine($"  sort: {Driver.Screen().First(line => line.Name == "SongSelect.Sort.Text").Text}");
                Console.WriteLine("  order: " + string.Join(", ", selection.songs.Select(song => $"{song.Id} {song.Title}")));
                break;
            case "play":
                // Usage is play <song id> <difficulty> <score> <clear type>. The result is
                // recorded as though the chart had just been played, and the results scene opens.
                var result = new GameResult
                {
                    SongId = ushort.Parse(words[1]), Difficulty = (ChartDifficulty)byte.Parse(words[2]),
                    Score = ulong.Parse(words[3]), ResultClear = Enum.Parse<ResultClearType>(words[4], true)
                };
                // The save keeps the best record of each chart.
                var saved = data.playerResults.FindIndex(r => r.SongId == result.SongId && r.Difficulty == result.Difficulty);
                // Only a strictly higher score replaces a saved record; an equal score keeps the
                // old one.
                if (saved < 0) data.playerResults.Add(result);
                else if (data.playerResults[saved].Score < result.Score) data.playerResults[saved] = result;
                if (selection != null) UnityEngine.Object.Destroy(selection.gameObject);
                selection = null;
                if (results != null) UnityEngine.Object.Destroy(results.gameObject);
                results = Driver.OpenResults(data, result);
                results.Start();
                Frames(1);
                break;
            case "settings":
                // The settings panel is created once and reused by later settings and choose
                // commands.
                settings ??= Driver.CreateSettings();
                settings._WF();
                Frames(2);
                break;
            case "choose":
                // This finds the multiselector whose parent object is the plug-in's settings
                // entry. It is null when settings was never opened or the entry is missing.
                var selector = settings?.GetComponentsInChildren<UiSettingMultiselectorArrow>(true)
                    .FirstOrDefault(s => s.transform.parent?.name == "InFalsus.PotentialSystem.Settings");
                if (selector == null) { Console.WriteLine("  the potential entry is not open"); continue; }
                Driver.Choose(selector, int.Parse(words[1]));
                Frames(2);
                break;
            case "welnoro":
                server?.Dispose();
                server = new FileServer(words[1]);
                Environment.SetEnvironmentVariable("POTENTIAL_WELNORO_URL", server.Url);
                Console.WriteLine($"  serving {words[1]} at {server.Url}; the plug-in fetches it when it loads");
                continue;
            case "textures":
                Directory.CreateDirectory(words[1]);
                // Only textures named with the PotentialSystem. prefix are written, numbered in
                // listing order, for example "03-PotentialSystem.Cover.png".
                foreach (var (texture, index) in Driver.Textures().Where(t => t.Name.StartsWith("PotentialSystem.", StringComparison.Ordinal)).Select((t, i) => (t, i)))
                {
                    var file = Path.Combine(words[1], $"{index:D2}-{texture.Name}.png");
                    WritePng(file, texture.Width, texture.Height, texture.Rgba);
                    Console.WriteLine($"  {file} {texture.Width}x{texture.Height}");
                }
                continue;
            case "quit":
                loaded.Unload();
                server?.Dispose();
                return 0;
            default:
                Console.WriteLine("  unknown command");
                continue;
        }
        // Only the commands that break out of the switch reach this diff; the ones that continue
        // print nothing more.
        Print(false);
    }
    catch (Exception exception) when (exception is FormatException or ArgumentException or IndexOutOfRangeException or OverflowException)
    {
        Console.WriteLine($"  bad command: {exception.Message}");
    }
}
loaded.Unload();
return 0;

// Rows come bottom-first, as textures keep them.
static void WritePng(string file, int width, int height, byte[] rgba)
{
    // PNG rows run top-first, so destination row y takes source row height−1−y. For a height of 3,
    // source rows 2, 1 and 0 land at 0, 1 and 2.
    using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
    var row = width * 4;
    var pixels = new byte[rgba.Length];
    for (var y = 0; y < height; y++) Buffer.BlockCopy(rgba, (height - 1 - y) * row, pixels, y * row, row);
    Marshal.Copy(pixels, 0, bitmap.GetPixels(), pixels.Length);
    using var stream = File.Create(file);
    bitmap.Encode(stream, SKEncodedImageFormat.Png, 100);
}
