/*
 * Draws one textured quad through a Constrained2D layout and owns the material it renders with.
 * Show clips the quad vertically to a band and hides it when nothing is left. It builds a new
 * cropping material only when the texture, scale or offset differs from the cached values.
 * SwapMaterial destroys the replaced material, and Dispose destroys the last one.
 */
using ifapp.Game.UI.Common;
using UnityEngine;

namespace InFalsusMod.Potential;

internal sealed class BrowserGraphic : IDisposable
{
    private Material? material;
    private Texture? displayedTexture;
    private Vector2 displayedScale = Vector2.one;
    private Vector2 displayedOffset;

    internal BrowserGraphic(Constrained2D layout, Material material)
    {
        Layout = layout;
        this.material = material;
        // Starting from the material's texture, with scale one and offset zero, lets a first
        // unclipped Show with that texture skip the swap.
        displayedTexture = material.mainTexture;
    }

    internal Constrained2D Layout { get; }

    public void Dispose()
    {
        if (material != null)
        {
            UnityEngine.Object.Destroy(material);
        }

        material = null;
    }

    internal void Depth(float value)
    {
        var transform = Layout.constrained2DTransform;
        transform.zPosition = value;
        Layout.constrained2DTransform = transform;
        Layout._PQA(0x3f);
    }

    internal void Tint(Color color)
    {
        var transform = Layout.constrained2DTransform;
        if (transform.color == color)
        {
            return;
        }

        transform.color = color;
        Layout.constrained2DTransform = transform;
        Layout._PQA(0x3f);
    }

    internal void Show(Vector2 center, Vector2 size, Texture texture,
        float lower = float.NegativeInfinity, float upper = float.PositiveInfinity)
    {
        // Example: center.y 0, size.y 100 and lower -20 give the band -20 to 50. That makes
        // scale.y 0.7 and offset.y 0.3, and the quad is placed at y 15 with height 70.
        var visibleLower = Math.Max(center.y - size.y / 2, lower);
        var visibleUpper = Math.Min(center.y + size.y / 2, upper);
        var visible = visibleUpper > visibleLower;
        Layout.gameObject.SetActive(visible);
        if (!visible)
        {
            return;
        }

        var targetScale = new Vector2(1, (visibleUpper - visibleLower) / size.y);
        var targetOffset = new Vector2(0, (visibleLower - center.y + size.y / 2) / size.y);
        if (material != null && (displayedTexture != texture
            || displayedScale != targetScale || displayedOffset != targetOffset))
        {
            material = BrowserWidgets.SwapMaterial(Layout, material, texture, targetScale, targetOffset);
            displayedTexture = texture;
            displayedScale = targetScale;
            displayedOffset = targetOffset;
        }

        BrowserWidgets.Place(Layout, new Vector2(center.x, (visibleUpper + visibleLower) / 2),
            new Vector2(size.x, visibleUpper - visibleLower));
    }
}
