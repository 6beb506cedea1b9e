// Stand-in for the game's UI layer: the Constrained2D layout (as numbers against a 1920×1080
// camera), FastText, strings, buttons, scroll views and sliders, and the UI manager that keeps the
// registered controls. No renderer: sizes, texts and states are plain data.
using FastText.Data;
using ifapp.Game.Input;
using ifapp.Game.UI.Common;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public static class _m
{
    public enum _lI { X, Y }
    /// <summary>A button's state; 1 is the normal one.</summary>
    public enum _dI { Disabled = 0, Normal = 1, Selected = 2 }

    /// <summary>The layout tables, indexed by Constrained2D.Id: Dynamic layouts in _Pib, the others in
    /// _qib. _ERA recomputes them.</summary>
    public static class _wi
    {
        public static ChildAccessCalculated[] _Pib = Array.Empty<ChildAccessCalculated>();
        public static ChildAccessCalculated[] _qib = Array.Empty<ChildAccessCalculated>();

        public static void _ERA(bool force)
        {
            var table = new ChildAccessCalculated[Constrained2D.Count];
            var done = new bool[table.Length];
            Vector2 Size(Constrained2D constrained)
            {
                if (done[constrained.Id]) return table[constrained.Id].CalculatedNormalizedSizeOfScreen;
                var parent = constrained.transform.parent?.GetComponentInParent<Constrained2D>();
                var outer = parent is null ? Vector2.one : Size(parent);
                var layout = constrained.constrained2DTransform;
                var camera = Lowiro.UI.Projection.ProjectionValues.CameraPixelSize;
                var size = new Vector2(
                    layout.sizeInParentNormalized.x != 0 ? outer.x * layout.sizeInParentNormalized.x : layout.sizeInPixels.x / camera.x,
                    layout.sizeInParentNormalized.y != 0 ? outer.y * layout.sizeInParentNormalized.y : layout.sizeInPixels.y / camera.y);
                table[constrained.Id] = new ChildAccessCalculated { CalculatedNormalizedSizeOfScreen = size, CachedWorldScale = Vector2.one, CalculatedZFromCamera = 10 + layout.zPosition };
                done[constrained.Id] = true;
                return size;
            }
            foreach (var constrained in Component.Live.OfType<Constrained2D>().ToArray()) Size(constrained);
            _Pib = _qib = table;
        }
    }
}

public static class _B
{
    public enum _Kb { English, Japanese, Chinese, ChineseTraditional, Korean }
}

namespace Lowiro.UI.Projection
{
    public static class ProjectionValues
    {
        public static Vector2 CameraPixelSize => new(1920, 1080);
        /// <summary>One world unit a pixel at every depth.</summary>
        public static Vector2 GetWorldSize(float zFromCamera, Vector2 pixels) => pixels;
    }
}

namespace Str
{
    public static class Strings
    {
        public enum Localization { English, Japanese, ChineseSimplified, ChineseTraditional, Korean }
    }

    public sealed class TextParameters : Il2CppSystem.Object
    {
        private TextParameters(string text) => Text = text;
        public string Text { get; }
        public static TextParameters CreateDirectString(string text) => new(text);
    }
}

namespace FastText.Data
{
    public enum AlignmentOptions { Left, Center, Right }

    public sealed class FastTextAsset : ScriptableObject
    {
        public string Identifier;
        public Il2CppStructArray<byte> RawBytes;
        public float PointSizeMultiplier;
    }

    public sealed class FastTextFontFamily : ScriptableObject
    {
        public UnityEngine.Object settings;
        public UnityEngine.Object behaviours;
        public bool supportsLocalization = true;
        public Il2CppReferenceArray<FastTextAsset> fontAssets;
    }
}

namespace FastText
{
    /// <summary>Keeps text, colour, size, alignment and language; its width is measured from the
    /// text's length and the font size.</summary>
    public sealed class FastText : MonoBehaviour
    {
        public enum UpdateType { Instant, LAYOUT, VERTICES }
        [Flags] public enum DirtyFlags { None = 0, Text = 1, Localization = 2, Layout = 4 }
        [Flags] public enum FastTextPresentation { None = 0, CapMaxToTransformSize = 1, ApplyNewFontSize = 2 }

        private string text = "";
        private Color color = Color.white;
        private float fontSize = 4;
        public FastTextFontFamily fontFamilyAsset;
        public MeshRenderer meshRenderer;
        public MeshFilter meshFilter;
        public Str.Strings.Localization targetLocalization;
        public DirtyFlags dirtyFlags;
        public FastTextPresentation presention;
        internal AlignmentOptions alignment;
        internal int maxAutoLineBreakPixelWidth;

        internal string Text => text;
        public float FontSize => fontSize;
        public void SetFontFamilyAsset(FastTextFontFamily family) => fontFamilyAsset = family;
        public void SetTextNonLocalized(string value) { text = value ?? ""; dirtyFlags |= DirtyFlags.Text; }
        public void SetTextColor(Color value, UpdateType update) => color = value;
        public void SetFontSize(float value, UpdateType update) { fontSize = value; dirtyFlags |= DirtyFlags.Layout; }
        public void SetAlignment(AlignmentOptions value, UpdateType update) => alignment = value;
        public void SetMaxAutoLineBreakPixelWidth(int value, UpdateType update) => maxAutoLineBreakPixelWidth = value;
        public void EnsureDirtyFlagsProcessed() => dirtyFlags = DirtyFlags.None;
        /// <summary>Ten pixels a character per unit of font size; one line twelve units high.</summary>
        internal Vector2 Measure() => text.Length == 0 ? Vector2.zero : new Vector2(text.Length * fontSize * 10, fontSize * 12);
    }
}

namespace ifapp.Game.UI.Common
{
    public enum Constrained2DType { ZERO, Relative, Dynamic, Static }
    public enum Constrained2DAlignment { CENTER, LEFT, RIGHT, TOP, BOTTOM, Center = CENTER, Left = LEFT, Right = RIGHT, Top = TOP, Bottom = BOTTOM }

    public struct SpriteBlendEffect { public float amount; }

    public struct ChildAccessCalculated
    {
        public Vector2 CalculatedNormalizedSizeOfScreen;
        public Vector2 CachedWorldScale;
        public float CalculatedZFromCamera;
    }

    public struct Constrained2DTransform
    {
        public Transform transform;
        public MeshRenderer meshRenderer;
        public MeshFilter meshFilter;
        public FastText.FastText fastText;
        public Constrained2DType type;
        public Vector2 anchor;
        public Constrained2DAlignment parentAlignment;
        public Vector2 offset;
        public Vector2 sizeInPixels;
        public Vector2 sizeInParentNormalized;
        public Vector2 renderableScale;
        public Color color;
        public float zPosition;
        public int overrideMaterialRenderQueueOffset;
        public Material renderableTargetMaterial;
        public SpriteBlendEffect spriteBlendEffect;
    }

    public sealed class Constrained2D : MonoBehaviour
    {
        private static ushort next;
        internal static int Count => next;
        public Constrained2DTransform constrained2DTransform;
        public ushort Id { get; private set; } = ushort.MaxValue;
        internal float alpha = 1;
        internal override void Cloned() { Id = next++; base.Cloned(); }

        public void LayoutIfEnabled() { }
        public void ReflowIfEnabled() { }
        public void ApplyPortalRemaskRecursive(byte mask) { }
        public void ApplyMaterialRenderTweenAndMaterial(Material material, bool animate)
        {
            constrained2DTransform.renderableTargetMaterial = material;
            if (GetComponent<MeshRenderer>() is { } renderer) renderer.material = material;
        }
        public void _rQA() => LayoutIfEnabled();
        public void _RQA() => ReflowIfEnabled();
        public void _PQA(byte mask) => ApplyPortalRemaskRecursive(mask);
        public void _irA(Material material, bool animate) => ApplyMaterialRenderTweenAndMaterial(material, animate);
        /// <summary>Sets the offset's y.</summary>
        public void _TQA(float y) => constrained2DTransform.offset.y = y;
        /// <summary>Sets the offset.</summary>
        public void _wQA(float x, float y) => constrained2DTransform.offset = new Vector2(x, y);
        /// <summary>Sets the alpha.</summary>
        public void _jrA(float value) => alpha = value;
        /// <summary>The content's measured size in pixels: a text's, else the layout's own.</summary>
        public Vector2 _mrA() => GetComponent<FastText.FastText>() is { } text ? text.Measure() : constrained2DTransform.sizeInPixels;
    }

    public sealed class UIButton : MonoBehaviour
    {
        public sealed class _EI : Il2CppSystem.MulticastDelegate
        {
            private _EI(Action<UIButton> target) : base(target) { }
            public static implicit operator _EI(Action<UIButton> target) => target == null ? null : new(target);
        }
        public sealed class _fI : Il2CppSystem.MulticastDelegate
        {
            private _fI(Action<UIButton, bool> target) : base(target) { }
            public static implicit operator _fI(Action<UIButton, bool> target) => target == null ? null : new(target);
        }
        [Flags] public enum Flags { None = 0, AllowHold = 1, DispatchHeldWhilePressed = 2, Root = 4, Observable = 8 }

        public Il2CppSystem.Delegate _Gjb, _hjb, _Hjb, _ijb, _Ijb;
        public Il2CppSystem.Object UserComponent;
        public Constrained2D constrained2D;
        public BoxCollider ButtonCollider;
        public int button;
        public int sfxSetType;
        public Flags flags;
        internal _EI clicked;
        internal _fI hovered;
        internal _m._dI state = _m._dI.Normal;

        public void _DSA(_EI callback) => clicked = callback;
        public void _eSA(_fI callback) => hovered = callback;
        public void _dSA(_m._dI value) => state = value;
        internal void Click() => clicked?.DynamicInvoke(this);
    }

    /// <summary>Keeps the registered buttons and scroll views with their owning receivers.</summary>
    public sealed class UIManager
    {
        private static readonly UIManager instance = new();
        internal readonly Dictionary<UIButton, InputReceiver> Buttons = new();
        internal readonly Dictionary<UIScrollView, InputReceiver> ScrollViews = new();
        public static UIManager _ftA() => instance;
        public void _mtA(UIButton button, InputReceiver owner) => Buttons[button] = owner;
        public void _ktA(UIButton button) => Buttons.Remove(button);
        public void _KtA(UIScrollView scroll, InputReceiver owner) => ScrollViews[scroll] = owner;
        public void _ItA(UIScrollView scroll) => ScrollViews.Remove(scroll);
    }

    public sealed class UIScrollView : MonoBehaviour
    {
        public BoxCollider boxCollider;
        public Constrained2D contentContainer;
        public Transform contentContainerTransform;
        public _m._lI scrollDirection;
        public float weight, maxForce;
        public bool constrainScrollToBounds;
        public Vector3 _gkb;
        internal Rect bounds;
        public float ContentContainerBoundY { get; set; }
        public void _QTA(Rect value) => bounds = value;
        public void _sTA() => ContentContainerBoundY = bounds.height;
    }
}

namespace ifapp.Game.UI
{
    using ifapp.Game.UI.Common;

    public sealed class UiProgressVerticalSliderContainer : MonoBehaviour
    {
        public sealed class _ab : Il2CppSystem.MulticastDelegate
        {
            private _ab(Action<UiProgressVerticalSliderContainer, float> target) : base(target) { }
            public static implicit operator _ab(Action<UiProgressVerticalSliderContainer, float> target) => target == null ? null : new(target);
        }

        public InputReceiver inputLayer;
        public Constrained2D line, pipIcon, pipSelectorC2D, self;
        public UIButton pipSelector;
        public BoxCollider boxCollider;
        internal float value = 1, thumb;
        internal _ab changed;
        public void _BE(_ab callback) => changed = callback;
        /// <summary>Sets the shown value, 1 at the top.</summary>
        public void _cE(float shown) => value = shown;
        /// <summary>Sets the thumb's length.</summary>
        public void _ky(float length) => thumb = length;
    }
}
