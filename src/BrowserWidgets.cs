/*
 * Builds mod UI inside the song select scene and keeps every object it creates, so all of it can
 * be torn down together. Containers, jacket-based graphics, top-bar-based labels and
 * back-button-like buttons take their sizes in pixels. Place turns those pixel sizes into
 * fractions of the parent container, whose size LayoutSize measures from the table that ReadLayout
 * reads. Hit-area colliders start disabled and are sized and enabled only by SyncHitAreas.
 */
using Il2CppInterop.Runtime.InteropTypes;
using ifapp.Game.Input;
using ifapp.Game.Scenes;
using ifapp.Game.UI.Common;
using Lowiro.UI.Projection;
using UnityEngine;

namespace InFalsusMod.Potential;

internal sealed class BrowserWidgets : IDisposable
{
    private readonly SongSelectScene scene;
    private readonly InputReceiver owner;
    private readonly List<BrowserGraphic> graphics = [];
    private readonly List<UIButton> buttons = [];
    /// <summary>
    /// Holds the delegates given to buttons and to Keep while the widgets live; Dispose clears it.
    /// </summary>
    private readonly List<Il2CppSystem.Delegate> callbacks = [];
    /// <summary>
    /// Only containers created with hitArea set to true are listed, each paired with the collider
    /// that SyncHitAreas resizes.
    /// </summary>
    private readonly List<(Constrained2D Layout, BoxCollider Collider)> hitAreas = [];

    internal BrowserWidgets(SongSelectScene scene, InputReceiver owner)
    {
        this.scene = scene;
        this.owner = owner;
        // Container reads scene and adds to hitAreas, so scene must be assigned first. The root is
        // made with size zero, so Place leaves its parent fraction untouched.
        Root = Container(scene.scene.transform, "Results", Vector2.zero);
        try
        {
            Root.constrained2DTransform = Root.constrained2DTransform with
            {
                sizeInParentNormalized = new Vector2(.96f, .94f),
                zPosition = -1,
                overrideMaterialRenderQueueOffset = 100
            };
            Root._PQA(0x3f);
        }
        catch
        {
            // If configuring the root fails, Dispose destroys the half-built root before the
            // exception is rethrown.
            Dispose();
            throw;
        }
    }

    internal Constrained2D Root { get; }
    internal Vector2 Size => LayoutSize(Root);

    internal static ChildAccessCalculated ReadLayout(Constrained2D constrained)
    {
        // Dynamic and static layouts are looked up in separate tables, indexed by the control's
        // Id.
        var layouts = constrained.constrained2DTransform.type == Constrained2DType.Dynamic
            ? _m._wi._Pib
            : _m._wi._qib;
        var id = constrained.Id;
        // An Id of ushort.MaxValue, a missing table or an Id past the table's end means the
        // control has no registered layout, so an InvalidOperationException is thrown.
        if (id == ushort.MaxValue || layouts is null || id >= layouts.Length)
        {
            throw new InvalidOperationException($"原生 UI 控件尚未登记布局：{constrained.name} (Id={id})。");
        }

        return layouts[id];
    }

    private static Vector2 LayoutSize(Constrained2D constrained)
    {
        // Pixels are the normalized screen size times camera pixels, divided by the cached world
        // scale. For example, 0.5 by 0.25 of a 1920 by 1080 camera at scale (2, 1) gives 480 by
        // 270.
        _m._wi._ERA(false);
        var layout = ReadLayout(constrained);
        var cameraPixels = ProjectionValues.CameraPixelSize;
        var scale = layout.CachedWorldScale;
        var size = new Vector2(
            layout.CalculatedNormalizedSizeOfScreen.x * cameraPixels.x / scale.x,
            layout.CalculatedNormalizedSizeOfScreen.y * cameraPixels.y / scale.y);
        // A zero scale gives infinity and an uncomputed layout gives zero, so both are rejected as
        // not ready.
        if (!float.IsFinite(size.x) || !float.IsFinite(size.y) || size.x <= 0 || size.y <= 0)
        {
            throw new InvalidOperationException("原生 UI 容器的布局范围尚未就绪。");
        }

        return size;
    }

    internal Constrained2D Container(Transform parent, string name, Vector2 size, bool hitArea = false)
    {
        var gameObject = new GameObject("InFalsus.PotentialSystem." + name);
        gameObject.SetActive(false);
        gameObject.layer = scene.backButton.gameObject.layer;
        gameObject.transform.SetParent(parent, false);
        try
        {
            BoxCollider? collider = null;
            if (hitArea)
            {
                // The collider starts disabled; SyncHitArea enables it once the layout has a
                // positive size.
                collider = gameObject.AddComponent<BoxCollider>();
                collider.enabled = false;
            }

            var constrained = gameObject.AddComponent<Constrained2D>();
            constrained.constrained2DTransform = constrained.constrained2DTransform with
            {
                transform = gameObject.transform,
                type = Constrained2DType.Dynamic,
                sizeInPixels = size,
                sizeInParentNormalized = Vector2.zero,
                anchor = new Vector2(.5f, .5f),
                parentAlignment = Constrained2DAlignment.Center,
                offset = Vector2.zero,
                renderableScale = Vector2.one,
                color = Color.white
            };
            // The object is activated only after the transform is filled in. Any failure before
            // the return destroys the new object and rethrows.
            gameObject.SetActive(true);
            constrained._rQA();
            constrained._RQA();
            constrained._PQA(0x3f);
            // Converts the pixel size into a parent fraction. With size zero, as for the root, all
            // values already match and Place returns early.
            Place(constrained, Vector2.zero, size);
            if (collider != null)
            {
                hitAreas.Add((constrained, collider));
            }

            return constrained;
        }
        catch
        {
            UnityEngine.Object.Destroy(gameObject);
            throw;
        }
    }

    /// <summary>
    /// Stores center as the offset and size as sizeInPixels. For a Dynamic layout with a non-zero
    /// size, the parent fraction is recomputed against the nearest Constrained2D on the parent
    /// transform or above it, so 100 by 60 in a 1000 by 600 parent gives 0.1 by 0.1. Static layouts
    /// and zero sizes keep the stored fraction.
    /// </summary>
    internal static void Place(Constrained2D constrained, Vector2 center, Vector2 size)
    {
        var layout = constrained.constrained2DTransform;
        var parentNormalized = layout.sizeInParentNormalized;
        if (layout.type == Constrained2DType.Dynamic && size != Vector2.zero)
        {
            var parent = constrained.transform.parent.GetComponentInParent<Constrained2D>()
                         ?? throw new InvalidOperationException("原生 UI 控件缺少父布局容器。");
            var parentSize = LayoutSize(parent);
            parentNormalized = new Vector2(size.x / parentSize.x, size.y / parentSize.y);
        }

        // When nothing has changed, the transform is not written back and _PQA is not called.
        if (layout.offset == center && layout.sizeInPixels == size && layout.sizeInParentNormalized == parentNormalized)
        {
            return;
        }

        layout.offset = center;
        layout.sizeInPixels = size;
        layout.sizeInParentNormalized = parentNormalized;
        constrained.constrained2DTransform = layout;
        constrained._PQA(0x3f);
    }

    internal BrowserGraphic Graphic(Transform parent, string name, Texture texture, Color color)
    {
        // Clones the jacket object of the song card prefab and reuses its layout, renderer and
        // mesh components.
        var source = scene.leftSongCardContainer.songCardPrefab.jacket.gameObject;
        var gameObject = UnityEngine.Object.Instantiate(source, parent, false);
        gameObject.name = "InFalsus.PotentialSystem." + name;
        try
        {
            foreach (var collider in gameObject.GetComponentsInChildren<Collider>(true))
            {
                collider.enabled = false;
            }

            var constrained = gameObject.GetComponent<Constrained2D>();
            var layout = constrained.constrained2DTransform;
            var material = layout.renderableTargetMaterial
                ?? throw new InvalidOperationException("原生图形缺少材质。");
            layout.transform = gameObject.transform;
            layout.meshRenderer = gameObject.GetComponent<MeshRenderer>();
            layout.meshFilter = gameObject.GetComponent<MeshFilter>();
            layout.type = Constrained2DType.Static;
            layout.sizeInParentNormalized = Vector2.zero;
            layout.anchor = new Vector2(.5f, .5f);
            layout.parentAlignment = Constrained2DAlignment.Center;
            layout.renderableScale = Vector2.one;
            layout.color = color;
            layout.zPosition = -.02f;
            layout.overrideMaterialRenderQueueOffset = 0;
            layout.spriteBlendEffect = default;
            constrained.constrained2DTransform = layout;

            // Each graphic gets its own copy of the prefab's material to carry its texture.
            // BrowserGraphic owns that copy and later destroys it; the source material is never
            // destroyed here.
            var renderedMaterial = new Material(material)
            {
                name = gameObject.name,
                hideFlags = HideFlags.HideAndDontSave,
                mainTexture = texture
            };
            constrained._irA(renderedMaterial, false);
            var graphic = new BrowserGraphic(constrained, renderedMaterial);
            graphics.Add(graphic);
            gameObject.SetActive(true);
            constrained._rQA();
            constrained._PQA(0x3f);
            return graphic;
        }
        catch
        {
            UnityEngine.Object.Destroy(gameObject);
            throw;
        }
    }

    internal NativeLabel Label(Transform parent, string name, float fontSize)
    {
        // The label is centred on its parent, and its render queue offset and parent fraction are
        // reset to zero.
        var label = new NativeLabel(scene.topBar.text, parent, name, new Vector2(.5f, .5f),
            Constrained2DAlignment.Center, Vector2.zero, fontSize);
        label.Text.SetAlignment(FastText.Data.AlignmentOptions.Center, FastText.FastText.UpdateType.Instant);
        var constrained = label.Text.GetComponent<Constrained2D>();
        constrained.constrained2DTransform = constrained.constrained2DTransform with
        {
            overrideMaterialRenderQueueOffset = 0,
            sizeInParentNormalized = Vector2.zero
        };
        constrained._PQA(0x3f);
        return label;
    }

    internal UIButton Button(Transform parent, string name, string text, Action clicked)
    {
        var area = Container(parent, name, new Vector2(100, 60), true);
        var button = area.gameObject.AddComponent<UIButton>();
        buttons.Add(button);
        button.constrained2D = area;
        button.ButtonCollider = area.GetComponent<BoxCollider>();
        button.button = scene.backButton.button;
        button.sfxSetType = scene.backButton.sfxSetType;
        button.flags = UIButton.Flags.AllowHold | UIButton.Flags.DispatchHeldWhilePressed;
        // The backing's base colour 0x283951 is the colour the hover callback restores when
        // hovered is false. The 3.4 font size is the base that PlaceButton multiplies by its
        // scale.
        var background = Graphic(button.transform, name + ".Backing", Texture2D.whiteTexture,
            PotentialPresentation.Color(0x283951));
        Label(button.transform, name + ".Text", 3.4f).Set(text, Color.white);

        UIButton._EI clickedCallback = new Action<UIButton>(_ => clicked());
        UIButton._fI hoveredCallback = new Action<UIButton, bool>((_, hovered) =>
            background.Tint(PotentialPresentation.Color(hovered ? 0x425b7c : 0x283951)));
        callbacks.Add(clickedCallback);
        callbacks.Add(hoveredCallback);
        button._DSA(clickedCallback);
        button._eSA(hoveredCallback);
        button._dSA((_m._dI)1);
        UIManager._ftA()._mtA(button, owner);
        return button;
    }

    /// <summary>
    /// Places the button area and fits every Static child layout, such as the backing graphic, to
    /// the full area. It then scales the text, sets its wrap width and re-centres it. For example,
    /// width 200 at scale 1.5 gives font size 5.1 and a wrap width of 164 pixels.
    /// </summary>
    internal static void PlaceButton(UIButton button, Vector2 center, Vector2 size, float scale)
    {
        Place(button.constrained2D, center, size);
        foreach (var layout in button.GetComponentsInChildren<Constrained2D>(true))
        {
            // The button's own layout is skipped, because it was just placed at the requested
            // center.
            if (layout != button.constrained2D && layout.constrained2DTransform.type == Constrained2DType.Static)
            {
                Place(layout, Vector2.zero, size);
            }
        }

        foreach (var text in button.GetComponentsInChildren<FastText.FastText>(true))
        {
            text.SetFontSize(3.4f * scale, FastText.FastText.UpdateType.Instant);
            text.SetMaxAutoLineBreakPixelWidth((int)(size.x - 24 * scale), FastText.FastText.UpdateType.Instant);
            text.EnsureDirtyFlagsProcessed();
        }

        CenterButtonText(button);
    }

    /// <summary>
    /// Centres each text by its rendered mesh bounds rather than its layout box. It resets the
    /// offset to zero and measures the bounds. It then divides the world gap from the button's
    /// position to the bounds centre by the world size of one pixel at the text's depth times its
    /// scale. For example, a 0.3 world-unit gap at 0.01 units per pixel shifts the text by 30.
    /// </summary>
    internal static void CenterButtonText(UIButton button)
    {
        foreach (var text in button.GetComponentsInChildren<FastText.FastText>(true))
        {
            var textLayout = text.GetComponent<Constrained2D>();
            Place(textLayout, Vector2.zero, textLayout.constrained2DTransform.sizeInPixels);
            text.EnsureDirtyFlagsProcessed();
            _m._wi._ERA(false);
            var bounds = text.meshRenderer.bounds;
            // Empty bounds, such as those of blank text, leave the text at offset zero.
            if (bounds.size.x <= 0 || bounds.size.y <= 0)
            {
                continue;
            }

            var layout = ReadLayout(textLayout);
            var unitWorldSize = ProjectionValues.GetWorldSize(layout.CalculatedZFromCamera, Vector2.one);
            var scale = layout.CachedWorldScale;
            var worldWidth = unitWorldSize.x * scale.x;
            var worldHeight = unitWorldSize.y * scale.y;
            if (Mathf.Abs(worldWidth) <= 0 || Mathf.Abs(worldHeight) <= 0)
            {
                continue;
            }

            var delta = (Vector3)button.transform.position - bounds.center;
            Place(textLayout,
                new Vector2(delta.x / worldWidth, delta.y / worldHeight),
                textLayout.constrained2DTransform.sizeInPixels);
        }
    }

    /// <summary>
    /// Applies a copy of current with the given texture, scale and offset to target. If applying
    /// fails, only the copy is destroyed and current stays in use. On success current is destroyed,
    /// so callers must keep the returned material, as BrowserGraphic.Show does.
    /// </summary>
    internal static Material SwapMaterial(Constrained2D target, Material current, Texture texture,
        Vector2 scale, Vector2 offset)
    {
        var replacement = new Material(current)
        {
            name = current.name,
            hideFlags = HideFlags.HideAndDontSave,
            mainTexture = texture,
            mainTextureScale = scale,
            mainTextureOffset = offset
        };
        try
        {
            target._irA(replacement, false);
        }
        catch
        {
            UnityEngine.Object.Destroy(replacement);
            throw;
        }

        UnityEngine.Object.Destroy(current);
        return replacement;
    }

    /// <summary>
    /// Sizes the collider to the layout's on-screen area. Normalized size times camera pixels gives
    /// pixels, GetWorldSize converts those to world units at the layout's depth, and dividing by
    /// the absolute lossy scale gives the local size. A zero size or zero scale disables the
    /// collider instead.
    /// </summary>
    internal static void SyncHitArea(Constrained2D constrained, BoxCollider collider)
    {
        var layout = ReadLayout(constrained);
        var cameraPixels = ProjectionValues.CameraPixelSize;
        var pixels = Vector2.Scale(layout.CalculatedNormalizedSizeOfScreen,
            new Vector2(cameraPixels.x, cameraPixels.y));
        if (pixels.x <= 0 || pixels.y <= 0)
        {
            collider.enabled = false;
            return;
        }

        var worldSize = ProjectionValues.GetWorldSize(layout.CalculatedZFromCamera, pixels);
        var globalScale = collider.transform.lossyScale;
        if (Mathf.Abs(globalScale.x) <= 0 || Mathf.Abs(globalScale.y) <= 0)
        {
            collider.enabled = false;
            return;
        }

        collider.center = Vector3.zero;
        collider.size = new Vector3(worldSize.x / Mathf.Abs(globalScale.x),
            worldSize.y / Mathf.Abs(globalScale.y), .01f);
        collider.enabled = true;
    }

    internal void SyncHitAreas()
    {
        _m._wi._ERA(false);
        foreach (var area in hitAreas)
        {
            SyncHitArea(area.Layout, area.Collider);
        }
    }

    internal void Keep(Il2CppSystem.Delegate callback) => callbacks.Add(callback);

    /// <summary>
    /// Hides the root and disables the colliders first, then unregisters the buttons, destroys the
    /// root and finally destroys each graphic's material. A failed unregistration is logged, and
    /// the remaining teardown continues.
    /// </summary>
    public void Dispose()
    {
        if (Root != null)
        {
            Root.gameObject.SetActive(false);
        }

        foreach (var area in hitAreas)
        {
            if (area.Collider != null)
            {
                area.Collider.enabled = false;
            }
        }

        hitAreas.Clear();
        foreach (var button in buttons)
        {
            // Buttons whose object or collider has already been destroyed are skipped.
            if (button != null && button.ButtonCollider != null)
            {
                try { UIManager._ftA()?._ktA(button); }
                catch (Exception exception)
                {
                    Plugin.Logger.LogError($"注销成绩页按钮失败：{exception}");
                }
            }
        }

        buttons.Clear();
        if (Root != null)
        {
            UnityEngine.Object.Destroy(Root.gameObject);
        }

        foreach (var graphic in graphics)
        {
            graphic.Dispose();
        }

        graphics.Clear();
        callbacks.Clear();
    }
}
