// The stand-in host's controls: loads the world file into the game's data, writes the chart files,
// loads the plug-in as the loader does, builds the game's screens and plays the user's part (clicks,
// keys, text, wheel), and serves a file over HTTP on this machine.
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using FastText.Data;
using ifapp.Game.Common;
using ifapp.Game.Data;
using ifapp.Game.DataManagement.MusicChart;
using ifapp.Game.Input;
using ifapp.Game.Scenes;
using ifapp.Game.UI;
using ifapp.Game.UI.Common;
using ifapp.Game.UI.Settings;
using ifapp.Game.Ui.SongSelect;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;

namespace StandIn
{
    public static class Driver
    {
        private static FastTextFontFamily family;

        /// <summary>Reads the world file: songs, charts and the save's records. Chart files are written
        /// under the game folder where the asset mapping points.</summary>
        public static DataAccess LoadWorld(string worldFile, string gameFolder)
        {
            // Unity's Application.dataPath and streamingAssetsPath are read-only; this stub lets
            // them be set to the chosen game folder.
            Application.dataPath = Path.Combine(gameFolder, "infalsus_Data");
            Application.streamingAssetsPath = Path.Combine(Application.dataPath, "StreamingAssets");
            var data = new DataAccess();
            using var document = JsonDocument.Parse(File.ReadAllBytes(worldFile));
            foreach (var song in document.RootElement.GetProperty("songs").EnumerateArray())
            {
                var info = new SongInfo
                {
                    Id = song.GetProperty("id").GetUInt16(),
                    Title = song.GetProperty("title").GetString(),
                    Artist = song.GetProperty("artist").GetString()
                };
                info.Jacket = new AssetReferenceT<Material>("jacket-" + info.Id);
                if (song.GetProperty("jacket").GetString() is { Length: 6 } rgb)
                {
                    var value = Convert.ToUInt32(rgb, 16);
                    var color = new Color((value >> 16) / 255f, (value >> 8 & 255) / 255f, (value & 255) / 255f);
                    Addressables.Catalog[info.Jacket.AssetGUID] = new Material { name = "Jacket." + info.Id, mainTexture = Texture2D.Filled(64, 64, color, "Jacket." + info.Id) };
                }
                var dlc = song.TryGetProperty("dlc", out var pack) ? pack.GetString() : null;
                foreach (var chart in song.GetProperty("charts").EnumerateArray())
                {
                    var chartInfo = new SongChartInfo
                    {
                        Id = chart.GetProperty("id").GetString(),
                        Difficulty = (ChartDifficulty)chart.GetProperty("flag").GetByte(),
                        Rating = chart.GetProperty("rating").GetInt32(),
                        Available = !chart.TryGetProperty("available", out var available) || available.GetBoolean()
                    };
                    info.ChartInfos.Add(chartInfo);
                    if (chart.TryGetProperty("notes", out var notes)) WriteChart(data, chartInfo.Id, dlc, notes, gameFolder);
                }
                data._oLA().allSongInfo.Add(info);
            }
            foreach (var record in document.RootElement.GetProperty("records").EnumerateArray())
                data.playerResults.Add(new GameResult
                {
                    SongId = record.GetProperty("song").GetUInt16(),
                    Difficulty = (ChartDifficulty)record.GetProperty("flag").GetByte(),
                    Score = record.GetProperty("score").GetUInt64(),
                    ResultClear = Enum.Parse<ResultClearType>(record.GetProperty("clear").GetString()!)
                });
            return data;
        }

        private static void WriteChart(DataAccess data, string id, string dlc, JsonElement notes, string gameFolder)
        {
            var records = notes.EnumerateArray().Select(n => n.EnumerateArray().Select(v => v.GetDouble()).ToArray())
                .Select(v => new NoteRecord((int)v[0], (int)v[1], (int)v[2], (int)v[3], v[4], v[5], v[6], v[7], (uint)v[8])).ToList();
            var bytes = ChartFileWriter.Write(records, id + ".spc");
            var entry = new StreamingAssetsMapping.Entry { FullLookupPath = id + ".spc", Guid = Guid.NewGuid().ToString("N"), FileLength = bytes.Length };
            string folder;
            if (dlc == null)
            {
                folder = Path.Combine(Application.streamingAssetsPath, "sam");
                data._OLA().Entries.Add(entry);
            }
            else
            {
                folder = Path.Combine(gameFolder, "dlc", dlc, "sam");
                var config = data._pLA().Entries.FirstOrDefault(p => p.DlcId == dlc);
                if (config == null) data._pLA().Entries.Add(config = new DlcRuntimePackConfiguration { DlcId = dlc });
                config.StreamingAssets.Add(entry);
            }
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, entry.Guid), bytes);
        }

        /// <summary>Loads the plug-in as the loader does: the type marked BepInPlugin, its Log and
        /// Config set, then Load().</summary>
        public static BasePlugin LoadPlugin(Assembly assembly, Action<string, string> log = null)
        {
            // Only the first type marked BepInPlugin is loaded, and its BepInProcess attributes
            // are not checked. The BepInEx loader instead loads every plug-in type whose process
            // filter matches.
            var type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            var info = type.GetCustomAttribute<BepInPlugin>()!;
            var plugin = (BasePlugin)Activator.CreateInstance(type)!;
            plugin.Log = new ManualLogSource(info.Name);
            if (log != null) plugin.Log.LogEvent += log;
            plugin.Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
            plugin.Load();
            return plugin;
        }

        /// <summary>Builds song select for the data; the caller runs its Start().</summary>
        public static SongSelectScene OpenSongSelect(DataAccess data)
        {
            var root = Node("SongSelect", null, new Vector2(1920, 1080));
            var scene = root.gameObject.AddComponent<SongSelectScene>();
            scene.scene = root;
            scene.dataAccess = data;
            scene.topBar = Node("SongSelect.TopBar", root.transform, new Vector2(1920, 80), new Vector2(0, 500)).gameObject.AddComponent<UiTopBar>();
            scene.topBar.text = Text("SongSelect.TopBar.Text", scene.topBar.transform, "选择歌曲", 4);
            scene.backButton = Button("SongSelect.Back", root.transform, "返回", scene, _ => { });
            scene.leftSongCardContainer = Node("SongSelect.SongCards", root.transform, new Vector2(600, 900)).gameObject.AddComponent<SongCardContainer>();
            var card = Node("SongSelect.SongCard", scene.leftSongCardContainer.transform, new Vector2(500, 160));
            card.gameObject.SetActive(false);
            scene.leftSongCardContainer.songCardPrefab = card.gameObject.AddComponent<SongCard>();
            var jacket = Node("SongSelect.SongCard.Jacket", card.transform, new Vector2(140, 140));
            jacket.gameObject.AddComponent<MeshRenderer>();
            jacket.gameObject.AddComponent<MeshFilter>();
            jacket.gameObject.AddComponent<BoxCollider>();
            jacket.constrained2DTransform.renderableTargetMaterial = new Material { name = "SongCard.Jacket", mainTexture = Texture2D.whiteTexture };
            scene.leftSongCardContainer.songCardPrefab.jacket = jacket;
            var sort = Button("SongSelect.Sort", root.transform, SongSelectSortingButton.Labels[0], scene, _ => new SongSelectScene._Jc { _BR = scene }._vp());
            scene.songSelectSortingButton = sort.gameObject.AddComponent<SongSelectSortingButton>();
            scene.songSelectSortingButton.button = sort;
            return scene;
        }

        /// <summary>Builds the results screen of a finished play; the caller runs its Start().</summary>
        public static ResultsScene OpenResults(DataAccess data, GameResult result)
        {
            var root = Node("Results", null, new Vector2(1920, 1080));
            var scene = root.gameObject.AddComponent<ResultsScene>();
            scene.dataAccess = data;
            scene.result = result;
            scene.scoreText = Text("Results.Score", root.transform, "", 6);
            return scene;
        }

        /// <summary>Builds the gameplay settings panel, closed; _WF() opens it.</summary>
        public static UiSettingGameplayPanel CreateSettings()
        {
            var root = Node("GameplaySettings", null, new Vector2(1920, 1080));
            root.gameObject.SetActive(false);
            var panel = root.gameObject.AddComponent<UiSettingGameplayPanel>();
            var options = Node("GameplaySettings.Options", root.transform, new Vector2(1600, 895));
            panel.optionsScrollView = options.gameObject.AddComponent<UIScrollView>();
            panel.optionsScrollView.contentContainer = Node("GameplaySettings.Content", options.transform, new Vector2(1600, 895));
            panel.optionsScrollView.contentContainerTransform = panel.optionsScrollView.contentContainer.transform;
            panel.optionsScrollView.ContentContainerBoundY = 600;
            var content = panel.optionsScrollView.contentContainer.transform;
            panel.assistMode = Selector(Category(content, "GameplaySettings.AssistMode", "辅助模式", -300), "辅助模式", "关闭");
            panel.visualNovelContainer = Category(content, "GameplaySettings.TextSpeed", "文字速度", -200);
            Selector(panel.visualNovelContainer, "文字速度", "普通");
            var bar = Node("GameplaySettings.ScrollBar", root.transform, new Vector2(30, 895));
            panel.scrollBarIconContainer = bar.gameObject.AddComponent<UiProgressVerticalSliderContainer>();
            panel.scrollBarIconContainer.self = Node("GameplaySettings.ScrollBar.Thumb", bar.transform, new Vector2(26, 300));
            return panel;
        }

        private static Constrained2D Category(Transform parent, string name, string title, float y)
        {
            var category = Node(name, parent, new Vector2(1500, 100), new Vector2(0, y));
            Text(name + ".Title", category.transform, title, 3.6f);
            return category;
        }

        private static UiSettingMultiselectorArrow Selector(Constrained2D category, string title, string value)
        {
            var node = Node(category.name + ".Selector", category.transform, new Vector2(900, 80));
            var selector = node.gameObject.AddComponent<UiSettingMultiselectorArrow>();
            selector.self = node;
            selector.titleTexts = new[] { Text(category.name + ".Selector.Name", node.transform, title, 3.2f) };
            selector.valueText = new[] { Text(category.name + ".Selector.Value", node.transform, value, 3.2f) };
            Button(category.name + ".Selector.Previous", node.transform, "<", null, _ => selector.Choose(selector.index - 1));
            Button(category.name + ".Selector.Next", node.transform, ">", null, _ => selector.Choose(selector.index + 1));
            return selector;
        }

        private static Constrained2D Node(string name, Transform parent, Vector2 pixels, Vector2 offset = default)
        {
            var gameObject = new GameObject(name);
            gameObject.transform.SetParent(parent, false);
            var node = gameObject.AddComponent<Constrained2D>();
            node.constrained2DTransform = new Constrained2DTransform
            {
                transform = gameObject.transform, type = Constrained2DType.Static, anchor = new Vector2(.5f, .5f),
                sizeInPixels = pixels, offset = offset, renderableScale = Vector2.one, color = Color.white
            };
            return node;
        }

        private static FastText.FastText Text(string name, Transform parent, string value, float size)
        {
            var node = Node(name, parent, new Vector2(400, 60));
            var text = node.gameObject.AddComponent<FastText.FastText>();
            text.meshRenderer = node.gameObject.AddComponent<MeshRenderer>();
            text.meshFilter = node.gameObject.AddComponent<MeshFilter>();
            text.fontFamilyAsset = family ??= new FastTextFontFamily { name = "Game.Font", settings = new Material(), behaviours = new Material() };
            text.SetTextNonLocalized(value);
            text.SetFontSize(size, FastText.FastText.UpdateType.Instant);
            node.constrained2DTransform.meshRenderer = text.meshRenderer;
            node.constrained2DTransform.meshFilter = text.meshFilter;
            node.constrained2DTransform.fastText = text;
            return text;
        }

        private static UIButton Button(string name, Transform parent, string label, InputReceiver owner, Action<UIButton> clicked)
        {
            var node = Node(name, parent, new Vector2(200, 60));
            var button = node.gameObject.AddComponent<UIButton>();
            button.constrained2D = node;
            button.ButtonCollider = node.gameObject.AddComponent<BoxCollider>();
            Text(name + ".Text", node.transform, label, 3.4f);
            button._DSA(clicked);
            UIManager._ftA()._mtA(button, owner);
            return button;
        }

        /// <summary>Clicks the registered button of that object name (or ending in "." and that
        /// name): it must be active, enabled, and belong to the receiver at the head of the input
        /// stack. Returns false when no such button takes the click.</summary>
        public static bool Click(string name)
        {
            var button = UIManager._ftA().Buttons
                .Where(pair => pair.Key != null && (pair.Key.name == name || pair.Key.name.EndsWith("." + name, StringComparison.Ordinal)))
                .Where(pair => pair.Key.gameObject.activeInHierarchy && pair.Key.state != _m._dI.Disabled)
                .Where(pair => pair.Value == null || InputManager.Instance.IsHeadOfStack(pair.Value))
                .Select(pair => pair.Key).FirstOrDefault();
            if (button is null) return false;
            button.Click();
            return true;
        }

        /// <summary>A key press with its modifiers, handed to the head of the input stack.</summary>
        public static bool Key(Key key, bool ctrl = false, bool shift = false)
        {
            var modifiers = new CurrentKeyboardModifiersState { IsCtrlPressed = ctrl, IsShiftPressed = shift };
            // Input System's ButtonControl.isPressed has only a getter; this stub lets the shift
            // state be set, and it is cleared again after the key is handled.
            Keyboard.current.shiftKey.isPressed = shift;
            try { return InputManager.Instance.Head?._OvA(key, Engine.FrameCount / 60.0, ref modifiers) == true; }
            finally { Keyboard.current.shiftKey.isPressed = false; }
        }

        public static void Type(string text)
        {
            foreach (var character in text)
                if (InputManager.Instance.Head is { ReceiveTextEvents: true } head) head.OnText(character);
        }

        public static bool Wheel(float y)
        {
            var modifiers = new CurrentKeyboardModifiersState();
            return InputManager.Instance.Head?._pvA(new Vector2(0, y), ref modifiers) == true;
        }

        /// <summary>Picks the option at that index in a settings selector.</summary>
        public static void Choose(UiSettingMultiselectorArrow selector, int index) => selector.Choose(index);

        /// <summary>Every active, non-empty text: its object name and text, in creation order.</summary>
        public static IEnumerable<(string Name, string Text)> Screen() =>
            Component.Live.OfType<FastText.FastText>().Where(t => t.gameObject.activeInHierarchy && t.Text.Length > 0).Select(t => (t.name, t.Text)).ToArray();

        /// <summary>Every live texture made at run time, with its RGBA pixels (rows bottom-first).</summary>
        public static IEnumerable<(string Name, int Width, int Height, byte[] Rgba)> Textures() =>
            Texture2D.Live.Select(t => (t.name, t.width, t.height, (byte[])t.pixels.Clone())).ToArray();

        /// <summary>Names the file the clipboard stand-in writes, for this process and its native code.</summary>
        public static void SetClipboardFile(string path)
        {
            Environment.SetEnvironmentVariable("POTENTIAL_CLIPBOARD_FILE", path);
            if (!OperatingSystem.IsWindows()) setenv("POTENTIAL_CLIPBOARD_FILE", path, 1);
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>Destroys every object and forgets registrations and loads.</summary>
        public static void Reset()
        {
            foreach (var gameObject in GameObject.Live.ToArray()) UnityEngine.Object.Destroy(gameObject);
            UIManager._ftA().Buttons.Clear();
            UIManager._ftA().ScrollViews.Clear();
            while (InputManager.Instance.Head is { } head) InputManager.Instance.ReleaseInputControl(head);
            Addressables.Catalog.Clear();
        }
    }

    /// <summary>Answers every GET on 127.0.0.1 with one file's bytes.</summary>
    public sealed class FileServer : IDisposable
    {
        private readonly TcpListener listener = new(IPAddress.Loopback, 0);
        private readonly byte[] body;
        public FileServer(string file)
        {
            body = File.ReadAllBytes(file);
            listener.Start();
            _ = Task.Run(Serve);
        }
        public string Url => $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        private async Task Serve()
        {
            try
            {
                while (true)
                {
                    using var client = await listener.AcceptTcpClientAsync();
                    var stream = client.GetStream();
                    var request = new List<byte>();
                    var buffer = new byte[4096];
                    while (!request.ToArray().AsSpan().EndsWith("\r\n\r\n"u8))
                    {
                        var read = await stream.ReadAsync(buffer);
                        if (read == 0) break;
                        request.AddRange(buffer.AsSpan(0, read).ToArray());
                    }
                    var head = System.Text.Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(head);
                    await stream.WriteAsync(body);
                }
            }
            catch (ObjectDisposedException) { }
            catch (SocketException) { }
        }
        public void Dispose() => listener.Stop();
    }
}
