/*
 * Builds the plug-in's UI out of copies of the game's own objects: a text label, a cover graphic
 * that ignores input, and an entry button on song select. Each copy is instantiated under a
 * parent, renamed with the InFalsus.PotentialSystem. prefix and passed through
 * PotentialView.Repoint so its layouts refer to its own components. If setup throws, the copy is
 * destroyed before the exception continues. NativeLabel rewrites its text through Set only when
 * the text, the tint or the language mapped from the system language differs from what it last
 * showed.
 */
using ifapp.Game.Scenes;
using ifapp.Game.UI.Common;
using Lowiro.UI.Projection;
using UnityEngine;
using Localization = Str.Strings.Localization;

namespace InFalsusMod.Potential;

/// <summary>
/// A copy of one of the game's texts, with the plug-in's font, that rewrites itself only when its
/// text, colour or language changes.
/// </summary>
internal sealed class NativeLabel : IDisposable
{
    /// <summary>
    /// These hold the values last written by Set. shown starts null, so the first Set with any
    /// non-null text always writes.
    /// </summary>
    private string? shown;
    private Color color;
    private Localization language;

    internal NativeLabel(FastText.FastText template, Transform parent, string name, Vector2 anchor, Constrained2DAlignment alignment, Vector2 offset = default, float? fontSize = null)
    {
        // Passing false keeps the template's local position, rotation and scale relative to the
        // new parent.
        var copy = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
        copy.name = "InFalsus.PotentialSystem." + name;
        try
        {
            PotentialView.Repoint(copy);
            Text = copy.GetComponent<FastText.FastText>();
            var constrained = copy.GetComponent<Constrained2D>();
            // The layout is read out, changed and written back as a whole, the same way every
            // layout edit in this file works.
            var layout = constrained.constrained2DTransform;
            layout.anchor = anchor;
            layout.parentAlignment = alignment;
            layout.offset = offset;
            constrained.constrained2DTransform = layout;
            PotentialFonts.Apply(Text);
            // The size falls back to the template's when none is given.
            Text.SetFontSize(fontSize ?? template.FontSize, FastText.FastText.UpdateType.Instant);
            copy.SetActive(true);
            constrained._rQA();
            constrained._PQA(63);
        }
        catch
        {
            UnityEngine.Object.Destroy(copy);
            throw;
        }
    }

    internal FastText.FastText Text { get; }

    internal bool Set(string text, Color tint)
    {
        var current = CurrentLanguage();
        // When nothing differs, Set returns false and touches nothing, so callers can tell from
        // the result whether the label was rewritten.
        if (text == shown && tint == color && current == language) return false;
        Text.SetTextNonLocalized(text);
        Text.SetTextColor(tint, FastText.FastText.UpdateType.VERTICES);
        // The text is marked dirty for both its text and its localization and processed at once,
        // so the new text, tint and language show without waiting for a later update.
        Text.targetLocalization = current;
        Text.dirtyFlags |= FastText.FastText.DirtyFlags.Text | FastText.FastText.DirtyFlags.Localization;
        Text.EnsureDirtyFlagsProcessed();
        (shown, color, language) = (text, tint, current);
        return true;
    }

    /// <summary>
    /// Only Traditional Chinese, Japanese and English map to themselves; every other system
    /// language, including Simplified Chinese and French, falls through to ChineseSimplified.
    /// </summary>
    internal static Localization CurrentLanguage() => Application.systemLanguage switch
    {
        SystemLanguage.ChineseTraditional => Localization.ChineseTraditional,
        SystemLanguage.Japanese => Localization.Japanese,
        SystemLanguage.English => Localization.English,
        _ => Localization.ChineseSimplified
    };

    public void Dispose()
    {
        // Unity's overloaded null check also treats a label whose object was already destroyed as
        // null, so it is skipped.
        if (Text != null) UnityEngine.Object.Destroy(Text.gameObject);
    }
}

internal static class PotentialView
{
    /// <summary>
    /// Points every layout of a copied object at the copy's own transform, renderer, filter and
    /// text.
    /// </summary>
    internal static void Repoint(GameObject copy)
    {
        foreach (var constrained in copy.GetComponentsInChildren<Constrained2D>(true))
        {
            var layout = constrained.constrained2DTransform;
            layout.transform = constrained.transform;
            layout.meshRenderer = constrained.GetComponent<MeshRenderer>();
            layout.meshFilter = constrained.GetComponent<MeshFilter>();
            layout.fastText = constrained.GetComponent<FastText.FastText>();
            constrained.constrained2DTransform = layout;
        }
    }

    /// <summary>
    /// A copy of the jacket graphic under parent that never catches input.
    /// </summary>
    internal static Constrained2D CloneGraphic(Constrained2D jacket, Transform parent, string name)
    {
        var copy = UnityEngine.Object.Instantiate(jacket.gameObject, parent, false);
        copy.name = "InFalsus.PotentialSystem." + name;
        try
        {
            // Colliders on inactive children are disabled as well, because the lookup passes true.
            foreach (var collider in copy.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            PotentialView.Repoint(copy);
            var constrained = copy.GetComponent<Constrained2D>();
            var layout = constrained.constrained2DTransform;
            // The jacket's own placement is replaced with a static, centred layout at unit scale
            // and zero normalized size.
            layout.type = Constrained2DType.Static;
            layout.sizeInParentNormalized = Vector2.zero;
            layout.anchor = new Vector2(.5f, .5f);
            layout.parentAlignment = Constrained2DAlignment.Center;
            layout.renderableScale = Vector2.one;
            constrained.constrained2DTransform = layout;
            copy.SetActive(true);
            constrained._rQA();
            constrained._PQA(63);
            return constrained;
        }
        catch
        {
            UnityEngine.Object.Destroy(copy);
            throw;
        }
    }
}

internal static class NativeButtons
{
    /// <summary>
    /// A copy of the scene's back button at the top centre, registered under the scene.
    /// </summary>
    internal static UIButton Entry(SongSelectScene scene, UIButton._EI clicked)
    {
        var copy = UnityEngine.Object.Instantiate(scene.backButton.gameObject, scene.scene.transform, false);
        copy.name = "InFalsus.PotentialSystem.Entry";
        try
        {
            PotentialView.Repoint(copy);
            var button = copy.GetComponent<UIButton>();
            // These five fields and UserComponent are cleared on the copy before its own layout,
            // collider and click handler are set.
            button._Gjb = button._hjb = button._Hjb = button._ijb = button._Ijb = null;
            button.UserComponent = null;
            button.constrained2D = copy.GetComponent<Constrained2D>();
            button.ButtonCollider = copy.GetComponent<BoxCollider>();
            button._DSA(clicked);
            // The button is 360 × 72 px, centred 60 px below the top edge. With a camera 1080 px
            // high, its y is 540 − 60 = 480.
            BrowserWidgets.Place(button.constrained2D, new Vector2(0, ProjectionValues.CameraPixelSize.y / 2 - 60), new Vector2(360, 72));
            foreach (var text in copy.GetComponentsInChildren<FastText.FastText>(true))
            {
                text.name = copy.name + ".Text";
                PotentialFonts.Apply(text);
            }
            UIManager._ftA()._mtA(button, scene);
            // The button starts enabled and not selected, which is native state 1.
            SetState(button, true, false);
            return button;
        }
        catch
        {
            UnityEngine.Object.Destroy(copy);
            throw;
        }
    }

    /// <summary>
    /// The native states: 0 disabled, 1 normal, 2 selected.
    /// </summary>
    internal static void SetState(UIButton button, bool enabled, bool selected) =>
        button._dSA((_m._dI)(!enabled ? 0 : selected ? 2 : 1));
}
