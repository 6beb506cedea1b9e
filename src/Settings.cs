/*
 * Adds a cloned option row to the game's gameplay settings panel that lets the player pick a chart
 * constant source, stored as an integer config entry. Harmony postfixes on the panel's _WF and
 * Update hand the panel to Plugin.Settings, and a prefix on _xF lets Plugin.Settings take over
 * scrolling. PotentialSettingsView builds the row by copying the panel's visualNovelContainer
 * category, rebinding the copy's components and placing it one category gap past the assist-mode
 * category. It then widens the scroll bound by that gap. Its selector writes the config entry,
 * Refresh redraws labels only when the value or language changed, and Dispose removes the row and
 * restores the original bound.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using ifapp.Game.Input;
using ifapp.Game.UI.Common;
using ifapp.Game.UI.Settings;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Localization = Str.Strings.Localization;
using Lowiro.UI.Projection;
using Str;
using UnityEngine;

namespace InFalsusMod.Potential
{
    /// <summary>
    /// Owns one cloned row for one panel; the constructor either finishes or disposes whatever it
    /// built and rethrows.
    /// </summary>
    internal sealed class PotentialSettingsView : IDisposable
    {
        private readonly UiSettingGameplayPanel panel;
        private readonly ConfigEntry<int> source;
        private GameObject? root;
        private UiSettingMultiselectorArrow? selector;
        private Il2CppSystem.Action<UiSettingMultiselectorArrow, int>? changed;
        private Il2CppSystem.Action<UiSettingMultiselectorArrow, bool>? hovered;
        /// <summary>
        /// Value last written to the labels; null forces the next Refresh to redraw even if the
        /// config value is unchanged.
        /// </summary>
        private int? displayed;
        private Localization language;
        private readonly float originalBound;
        private readonly float addedHeight;
        /// <summary>
        /// Set by Scroll once the content bound has been widened, so Dispose restores originalBound
        /// only in that case, and only once.
        /// </summary>
        private bool boundsExtended;
        /// <summary>
        /// False once the panel or the cloned root is null, which is the case after Dispose.
        /// </summary>
        internal bool Alive => panel != null && root != null;

        internal PotentialSettingsView(UiSettingGameplayPanel panel, ConfigEntry<int> source)
        {
            this.panel = panel;
            this.source = source;
            try
            {
                // Read before anything is cloned so Dispose can put the bound back exactly.
                originalBound = panel.optionsScrollView.ContentContainerBoundY;
                if (!float.IsFinite(originalBound) || originalBound < 0f)
                {
                    throw new InvalidOperationException("原生设置内容边界无效。");
                }
                var visual = panel.visualNovelContainer ?? throw new InvalidOperationException("设置页缺少文字速度分类。");
                var assist = panel.assistMode.self.transform.parent.GetComponent<Constrained2D>()
                    ?? throw new InvalidOperationException("辅助模式缺少原生分类容器。");
                root = UnityEngine.Object.Instantiate(visual.gameObject, panel.optionsScrollView.contentContainerTransform, false);
                root.name = "InFalsus.PotentialSystem.Settings";
                root.SetActive(false);
                // Each layout record is read into a local, pointed at the clone's own transform,
                // renderer, filter and text, then written back.
                foreach (var constrained in root.GetComponentsInChildren<Constrained2D>(true))
                {
                    var transform = constrained.constrained2DTransform;
                    transform.transform = constrained.transform;
                    transform.meshRenderer = constrained.GetComponent<MeshRenderer>();
                    transform.meshFilter = constrained.GetComponent<MeshFilter>();
                    transform.fastText = constrained.GetComponent<FastText.FastText>();
                    constrained.constrained2DTransform = transform;
                }
                selector = root.GetComponentInChildren<UiSettingMultiselectorArrow>(true)
                    ?? throw new InvalidOperationException("定数来源控件复制失败。");
                // Clears five callback fields and UserComponent on every cloned button and binds
                // its layout and collider to the clone's own components.
                foreach (var button in root.GetComponentsInChildren<UIButton>(true))
                {
                    button._Gjb = null;
                    button._hjb = null;
                    button._Hjb = null;
                    button._ijb = null;
                    button._Ijb = null;
                    button.UserComponent = null;
                    button.constrained2D = button.GetComponent<Constrained2D>();
                    button.ButtonCollider = button.GetComponent<BoxCollider>();
                }
                // The selector index is stored directly as the enum value, so label order from
                // Enum.GetValues must line up with the enum's values.
                changed = new Action<UiSettingMultiselectorArrow, int>((_, index) =>
                {
                    if (!Enum.IsDefined(typeof(ChartConstantSource), index))
                    {
                        Plugin.Logger.LogWarning($"定数来源收到无效选项：{index}。");
                        return;
                    }
                    try
                    {
                        source.Value = index;
                        // Clearing displayed makes the following Refresh rewrite the labels.
                        displayed = null;
                        Refresh();
                    }
                    catch (Exception exception)
                    {
                        // A failed switch removes the row instead of throwing back into the
                        // selector; the config value may already be written.
                        Dispose();
                        Plugin.Logger.LogError($"定数来源切换失败，已释放本次控件：{exception}");
                    }
                });
                // No-op hover handler passed because _rg takes both callbacks.
                hovered = new Action<UiSettingMultiselectorArrow, bool>((_, _) => { });
                // One label per ChartConstantSource value, in Enum.GetValues order.
                var labels = Enum.GetValues<ChartConstantSource>().Select(value => TextParameters.CreateDirectString(CommunityConstants.DisplayName(value))).ToArray();
                selector._rg(panel, new Il2CppReferenceArray<TextParameters>(labels), hovered, changed);
                selector._sg(_B._Kb.Chinese);
                var parent = root.GetComponent<Constrained2D>();
                var layout = parent.constrained2DTransform;
                // Spacing between two native categories, e.g. assist at y -300 and visual at y
                // -200 gives 100, so the row lands at y -400.
                addedHeight = Math.Abs(assist.constrained2DTransform.offset.y - visual.constrained2DTransform.offset.y);
                if (!float.IsFinite(addedHeight) || addedHeight <= 0f)
                {
                    throw new InvalidOperationException("原生设置分类间距无效。");
                }
                layout.offset = assist.constrained2DTransform.offset - new Vector2(0f, addedHeight);
                parent.constrained2DTransform = layout;
                // Reactivated only after the offset is written, then every layout component in the
                // clone gets the same three calls.
                root.SetActive(true);
                foreach (var constrained in root.GetComponentsInChildren<Constrained2D>(true))
                {
                    constrained._rQA();
                    constrained._RQA();
                    constrained._PQA(63);
                }
                Refresh();
                _m._wi._ERA(false);
                // Position 1 clamps to the top of the slider range, so content and thumb start at
                // fraction 1.
                Scroll(1f);
                InputManager.Instance.RequestLastMouseMoveReplay();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        internal void Scroll(float position)
        {
            // Example: camera height 1080 gives height 895; with bound 895, thumb is 447.5, min
            // 0.25 and max about 0.705.
            var height = ProjectionValues.CameraPixelSize.y - 185f;
            var bound = originalBound + addedHeight;
            if (!float.IsFinite(position) || !float.IsFinite(height) || height <= 40f || !float.IsFinite(bound) || bound <= 0f)
            {
                throw new InvalidOperationException("原生设置滚动布局尚未就绪。");
            }
            // The thumb shrinks as the bound grows relative to the visible height.
            var thumb = height / (1f + bound / height);
            var min = thumb * 0.5f / height;
            var max = (height - thumb * 0.5f - 40f) / height;
            // Also rejects layouts where the 40-pixel margin leaves no travel for the thumb.
            if (max <= min)
            {
                throw new InvalidOperationException("原生设置滑块范围无效。");
            }
            var clamped = Mathf.Clamp(position, min, max);
            // Maps the clamped position to 0..1; in the example 0.705 gives 1 and 0.25 gives 0.
            var fraction = (clamped - min) / (max - min);
            panel.optionsScrollView.ContentContainerBoundY = bound;
            boundsExtended = true;
            panel.scrollBarIconContainer._ky(thumb);
            panel.scrollBarIconContainer.self._jrA(bound > 1f ? 1f : 0f);
            // Fraction 1 puts the content offset at 0 and the thumb at -185; fraction 0 gives
            // offset 895 and thumb -632.5 in the example.
            panel.optionsScrollView.contentContainer._TQA((1f - fraction) * bound);
            panel.scrollBarIconContainer.self._TQA(-185f - (height - thumb) * (1f - fraction));
            panel._Yi = clamped;
        }

        internal void Refresh()
        {
            // Returns quietly after Dispose, since the Update postfix may still reach here.
            if (!Alive || selector == null)
            {
                return;
            }
            var current = NativeLabel.CurrentLanguage();
            // Skips all text work when neither the stored value nor the game language changed
            // since the last draw.
            if (displayed == source.Value && language == current)
            {
                return;
            }
            selector._Tg(source.Value);
            foreach (var text in selector.titleTexts)
            {
                SetText(text, "谱面定数来源");
            }
            // Only direct children of the root are treated as the category heading.
            foreach (var text in root!.GetComponentsInChildren<FastText.FastText>(true))
            {
                if (text.transform.parent == root.transform)
                {
                    SetText(text, "潜力值系统");
                }
            }
            foreach (var text in selector.valueText)
            {
                SetText(text, CommunityConstants.DisplayName((ChartConstantSource)source.Value));
            }
            // Recorded last, so a throw above leaves displayed stale and the next call retries.
            displayed = source.Value;
            language = current;
        }

        private static void SetText(FastText.FastText text, string value)
        {
            // Rebinds renderer and filter before fonts and text are applied, then processes the
            // dirty flags at once instead of waiting.
            text.meshRenderer = text.GetComponent<MeshRenderer>();
            text.meshFilter = text.GetComponent<MeshFilter>();
            PotentialFonts.Apply(text);
            text.SetTextNonLocalized(value);
            text.targetLocalization = NativeLabel.CurrentLanguage();
            text.dirtyFlags |= FastText.FastText.DirtyFlags.Text | FastText.FastText.DirtyFlags.Localization;
            text.EnsureDirtyFlagsProcessed();
            text.GetComponent<Constrained2D>()._PQA(63);
        }

        public void Dispose()
        {
            // Safe to call twice: root and boundsExtended are cleared, so a second call does
            // nothing.
            if (root != null)
            {
                root.SetActive(false);
                foreach (var button in root.GetComponentsInChildren<UIButton>(true))
                {
                    // Each button is deregistered in its own try so one failure still lets the
                    // rest and the destroy run.
                    try
                    {
                        UIManager._ftA()?._ktA(button);
                    }
                    catch (Exception exception)
                    {
                        Plugin.Logger.LogError($"注销定数来源设置按钮失败：{exception}");
                    }
                }
                UnityEngine.Object.Destroy(root);
            }
            root = null;
            selector = null;
            changed = null;
            hovered = null;
            if (boundsExtended && panel != null && panel.optionsScrollView != null)
            {
                // Cleared before restoring so a throw here cannot trigger a second restore.
                boundsExtended = false;
                try
                {
                    panel.optionsScrollView.ContentContainerBoundY = originalBound;
                    // This call to _xF passes through the scroll prefix below.
                    panel._xF(1f);
                }
                catch (Exception exception)
                {
                    Plugin.Logger.LogError($"恢复原生设置滚动范围失败：{exception}");
                }
            }
        }
    }

    [HarmonyPatch(typeof(UiSettingGameplayPanel), nameof(UiSettingGameplayPanel._WF))]
    internal static class PotentialSettingsOpenPatch
    {
        [HarmonyPostfix]
        private static void Postfix(UiSettingGameplayPanel __instance)
        {
            // Exceptions are logged here so they don't propagate out of the patched _WF.
            try
            {
                Plugin.Settings?.Show(__instance);
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError($"潜力值设置接入失败：{exception}");
            }
        }
    }

    [HarmonyPatch(typeof(UiSettingGameplayPanel), nameof(UiSettingGameplayPanel.Update))]
    internal static class PotentialSettingsUpdatePatch
    {
        [HarmonyPostfix]
        private static void Postfix(UiSettingGameplayPanel __instance)
        {
            try
            {
                Plugin.Settings?.Refresh(__instance);
            }
            catch (Exception exception)
            {
                Plugin.Logger.LogError($"潜力值设置刷新失败：{exception}");
            }
        }
    }

    [HarmonyPatch(typeof(UiSettingGameplayPanel), nameof(UiSettingGameplayPanel._xF))]
    internal static class PotentialSettingsScrollPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(UiSettingGameplayPanel __instance, float __0)
        {
            // Skips the native _xF only when TryScroll returns true; with no settings object or a
            // false result the native code runs.
            return Plugin.Settings?.TryScroll(__instance, __0) != true;
        }
    }
}
