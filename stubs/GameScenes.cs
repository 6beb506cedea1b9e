// Stand-in for the game's input layer, scenes, settings panel and data: the receiver stack, song
// select with its native sort, the results screen, the gameplay settings panel, the song library,
// the save's best records and the asset mapping of chart files.
using System.Runtime.CompilerServices;
using FastText;
using ifapp.Game.Data;
using ifapp.Game.DataManagement.MusicChart;
using ifapp.Game.Input;
using ifapp.Game.UI;
using ifapp.Game.UI.Common;
using ifapp.Game.Ui.SongSelect;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Str;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;

namespace ifapp.Game.Input
{
    public struct CurrentKeyboardModifiersState
    {
        public bool IsCtrlPressed;
        public bool IsShiftPressed;
        public bool IsAltPressed;
    }

    public enum InputReceiverMouseButton { Left, Right, Middle }

    public class InputReceiver : MonoBehaviour
    {
        public InputReceiver() { }
        public InputReceiver(IntPtr pointer) : base(pointer) { }
        public virtual bool ReceiveTextEvents => false;
        public virtual bool _OvA(Key key, double time, ref CurrentKeyboardModifiersState modifiers) => false;
        public virtual bool _uwA(InputReceiverMouseButton button, Vector2 screenPosition, Vector2 normalizedPosition, double time, ref Ray ray) => false;
        public virtual void OnText(char character) { }
        public virtual bool _pvA(Vector2 delta, ref CurrentKeyboardModifiersState modifiers) => false;
    }

    /// <summary>The receiver stack: the head gets keyboard, text and wheel input.</summary>
    public sealed class InputManager
    {
        private readonly List<InputReceiver> stack = new();
        public static InputManager Instance { get; } = new();
        internal InputReceiver Head => stack.LastOrDefault(receiver => receiver != null);
        public void TakeInputControl(InputReceiver receiver) { stack.Remove(receiver); stack.Add(receiver); }
        public void ReleaseInputControl(InputReceiver receiver) => stack.Remove(receiver);
        public bool IsHeadOfStack(InputReceiver receiver) => receiver != null && Head == receiver;
        public void RequestLastMouseMoveReplay() { }
    }
}

namespace ifapp.Game.DataManagement.MusicChart
{
    [Flags] public enum ChartDifficulty : byte { Minimal = 1, Evolved = 2, Ultimate = 4, Forbidden = 8 }
    public enum ResultClearType { Failed = 0, Clear = 1, FullCombo = 2, AllPerfect = 3 }
}

namespace ifapp.Game.Common
{
    public sealed class StreamingAssetsMapping
    {
        public sealed class Entry
        {
            public string FullLookupPath;
            public string Guid;
            public long FileLength;
        }
        public List<Entry> Entries = new();
    }
}

namespace ifapp.Game.Data
{
    using ifapp.Game.Common;

    public sealed class SongChartInfo
    {
        public string Id;
        public ChartDifficulty Difficulty;
        public int Rating;
        public bool Available = true;
    }

    public sealed class SongInfo
    {
        public ushort Id;
        public string Title, Artist;
        public AssetReferenceT<Material> Jacket;
        public List<SongChartInfo> ChartInfos = new();
    }

    public sealed class GameResult
    {
        public ushort SongId;
        public ChartDifficulty Difficulty;
        /// <summary>10,000,000 is a perfect score.</summary>
        public ulong Score;
        public ResultClearType ResultClear;
    }

    public sealed class SongLibrary { public List<SongInfo> allSongInfo = new(); }
    public sealed class DlcRuntimePackConfiguration
    {
        public string DlcId;
        public List<StreamingAssetsMapping.Entry> StreamingAssets = new();
    }
    public sealed class DlcRuntimeConfiguration { public List<DlcRuntimePackConfiguration> Entries = new(); }

    public sealed class DataAccess : Il2CppSystem.Object
    {
        internal readonly SongLibrary library = new();
        internal readonly StreamingAssetsMapping mapping = new();
        internal readonly DlcRuntimeConfiguration dlc = new();
        /// <summary>The save's best record per chart.</summary>
        public List<GameResult> playerResults = new();
        public SongLibrary _oLA() => library;
        public StreamingAssetsMapping _OLA() => mapping;
        public DlcRuntimeConfiguration _pLA() => dlc;
    }
}

namespace ifapp.Game.Ui.SongSelect
{
    public enum SongSortMode { Id, Title, Rating }

    public sealed class UiTopBar : MonoBehaviour { public FastText.FastText text; }
    public sealed class SongCard : MonoBehaviour { public Constrained2D jacket; }
    public sealed class SongCardContainer : MonoBehaviour { public SongCard songCardPrefab; }

    public sealed class SongSelectSortingButton : MonoBehaviour
    {
        internal static readonly string[] Labels = { "编号", "曲名", "等级" };
        public SongSortMode sortMode;
        public UIButton button;

        /// <summary>Steps the mode through the native cycle and rewrites the label.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _cO(int step)
        {
            var count = Labels.Length;
            sortMode = (SongSortMode)((((int)sortMode + step) % count + count) % count);
            button.GetComponentInChildren<FastText.FastText>(true).SetTextNonLocalized(Labels[(int)sortMode]);
        }
    }
}

namespace ifapp.Game.Scenes
{
    public sealed class SongSelectScene : InputReceiver
    {
        /// <summary>The sort button's click, bound to its scene.</summary>
        public sealed class _Jc
        {
            public SongSelectScene _BR;
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void _vp()
            {
                _BR.songSelectSortingButton._cO(1);
                _BR._Ao();
            }
        }

        public Constrained2D scene;
        public UiTopBar topBar;
        public UIButton backButton;
        public SongCardContainer leftSongCardContainer;
        public SongSelectSortingButton songSelectSortingButton;
        public DataAccess dataAccess;
        public ushort selectedSongId;
        public ChartDifficulty selectedDifficulty = ChartDifficulty.Minimal;
        /// <summary>The visible song list, in the shown order.</summary>
        public List<SongInfo> songs = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            songs = dataAccess._oLA().allSongInfo.Where(song => song.ChartInfos.Any(chart => chart.Available)).ToList();
            if (selectedSongId == 0 && songs.Count > 0) selectedSongId = songs[0].Id;
            InputManager.Instance.TakeInputControl(this);
            _Ao();
        }

        /// <summary>Orders the songs by the sort button's mode.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _Ao()
        {
            int Rating(SongInfo song) => song.ChartInfos.FirstOrDefault(c => c.Available && c.Difficulty == selectedDifficulty)?.Rating ?? int.MaxValue;
            songs = (songSelectSortingButton.sortMode switch
            {
                SongSortMode.Title => songs.OrderBy(song => song.Title, StringComparer.Ordinal),
                SongSortMode.Rating => songs.OrderBy(Rating),
                _ => songs.OrderBy(song => song.Id)
            }).ThenBy(song => song.Id).ToList();
        }
    }

    public sealed class ResultsScene : MonoBehaviour
    {
        public DataAccess dataAccess;
        /// <summary>The finished play.</summary>
        public GameResult result;
        public FastText.FastText scoreText;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() => scoreText.SetTextNonLocalized(result.Score.ToString("N0", System.Globalization.CultureInfo.InvariantCulture));
    }
}

namespace ifapp.Game.UI.Settings
{
    public sealed class UiSettingMultiselectorArrow : MonoBehaviour
    {
        public Constrained2D self;
        public Il2CppReferenceArray<FastText.FastText> titleTexts;
        public Il2CppReferenceArray<FastText.FastText> valueText;
        internal TextParameters[] labels = Array.Empty<TextParameters>();
        internal Il2CppSystem.Action<UiSettingMultiselectorArrow, int> changed;
        internal Il2CppSystem.Action<UiSettingMultiselectorArrow, bool> hovered;
        internal int index;
        internal _B._Kb language;

        public void _rg(UiSettingGameplayPanel panel, Il2CppReferenceArray<TextParameters> options, Il2CppSystem.Action<UiSettingMultiselectorArrow, bool> hover, Il2CppSystem.Action<UiSettingMultiselectorArrow, int> change)
        {
            labels = options.ToArray();
            hovered = hover;
            changed = change;
        }
        public void _sg(_B._Kb value) => language = value;
        /// <summary>Shows the option at that index.</summary>
        public void _Tg(int value)
        {
            index = value;
            if (value >= 0 && value < labels.Length)
                foreach (var text in valueText) text.SetTextNonLocalized(labels[value].Text);
        }
        /// <summary>A click on an option: the callback gets its index.</summary>
        internal void Choose(int value) => changed?.Invoke(this, value);
    }

    public sealed class UiSettingGameplayPanel : MonoBehaviour
    {
        public UIScrollView optionsScrollView;
        public Constrained2D visualNovelContainer;
        public UiSettingMultiselectorArrow assistMode;
        public UiProgressVerticalSliderContainer scrollBarIconContainer;
        /// <summary>The scroll position, 1 at the top.</summary>
        public float _Yi = 1;

        /// <summary>Opens the panel.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _WF()
        {
            gameObject.SetActive(true);
            _xF(1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() { }

        /// <summary>Scrolls the options to a position, 1 at the top.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void _xF(float position)
        {
            _Yi = Mathf.Clamp(position, 0, 1);
            optionsScrollView.contentContainer._TQA((1 - _Yi) * optionsScrollView.ContentContainerBoundY);
        }
    }
}
