/*
 * Swaps FastText components onto font families built from fonts embedded in this assembly: one
 * family from three CJK font files for general text, and one from a single font for digits. Each
 * family is created on first use, taking the settings and behaviours of the text's current family
 * as its template. It is then cached in a static field and reused for every later text. Create
 * copies each embedded resource into a hidden FastTextAsset and fills the family's six font slots;
 * if any step throws, it destroys the objects already made and rethrows.
 */
namespace InFalsusMod.Potential;

using System.IO;
using System.Linq;
using FastText.Data;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

internal static class PotentialFonts {
    private static FastTextFontFamily? chinese;
    private static FastTextFontFamily? digits;

    internal static void Apply(FastText.FastText text) {
        // Apply sets the family only when it differs, while ApplyDigits below sets it on every
        // call.
        if (chinese == null) chinese = Create(text.fontFamilyAsset, false);
        if (text.fontFamilyAsset != chinese) text.SetFontFamilyAsset(chinese);
    }

    internal static void ApplyDigits(FastText.FastText text) {
        digits ??= Create(text.fontFamilyAsset, true);
        text.SetFontFamilyAsset(digits);
    }

    private static FastTextFontFamily Create(FastTextFontFamily template, bool numeric = false) {
        var bundled = new System.Collections.Generic.List<FastTextAsset>();
        FastTextFontFamily? family = null;
        try {
            foreach (var resource in numeric
                ? new[] { "Exo-SemiBold.ttf" }
                : new[] { "NotoSansCJKsc-Regular.otf", "NotoSansCJKsc-Bold.otf", "NotoSansCJKsc-Light.otf" }) {
                using var source = typeof(PotentialFonts).Assembly.GetManifestResourceStream($"PotentialSystem.Fonts.{resource}")
                    ?? throw new InvalidDataException($"缺少嵌入字体：{resource}");
                using var buffer = new MemoryStream();
                source.CopyTo(buffer);
                var asset = ScriptableObject.CreateInstance<FastTextAsset>();
                bundled.Add(asset);
                asset.name = asset.Identifier = $"PotentialSystem.{resource}";
                asset.hideFlags = HideFlags.HideAndDontSave;
                asset.RawBytes = new(buffer.ToArray());
                asset.PointSizeMultiplier = 1f;
            }
            family = ScriptableObject.CreateInstance<FastTextFontFamily>();
            family.name = numeric ? "PotentialSystem.Digits" : "PotentialSystem.Chinese";
            family.hideFlags = HideFlags.HideAndDontSave;
            family.settings = template.settings;
            family.behaviours = template.behaviours;
            family.supportsLocalization = false; // Prevent the game's language switch from discarding the Chinese font.
            // Fills six slots by resource index: digits repeat the one font, and text uses
            // Regular, Bold, Regular, Light, Regular, Bold.
            family.fontAssets = new(numeric
                ? Enumerable.Repeat(bundled[0], 6).ToArray()
                : [bundled[0], bundled[1], bundled[0], bundled[2], bundled[0], bundled[1]]);
            return family;
        } catch {
            if (family != null) Object.Destroy(family);
            foreach (var asset in bundled) Object.Destroy(asset);
            throw;
        }
    }
}
