/*
 * Keeps one PotentialSettingsView per gameplay settings panel, keyed by the panel's native
 * pointer, and all of them share a single config entry for the chart constant source. Show must
 * run before Refresh or TryScroll has any effect, because those two only act on views already in
 * the dictionary. Dead views are pruned on each Show.
 */
namespace InFalsusMod.Potential;

using BepInEx.Configuration;
using ifapp.Game.UI.Settings;
using Il2CppInterop.Runtime.InteropTypes;

/// <summary>游玩面板的隔离设置区；失败会释放本次视图，不影响原生设置。</summary>
internal sealed class PotentialSettings : IDisposable
{
    private readonly ConfigEntry<int> source;
    internal ChartConstantSource Source => (ChartConstantSource)this.source.Value;
    private readonly Dictionary<nint, PotentialSettingsView> views = new();
    /// <summary>
    /// The accepted values are built from every ChartConstantSource member cast to int, so adding a
    /// member widens the list; the default is 1.
    /// </summary>
    internal PotentialSettings(ConfigFile config) => this.source = config.Bind("PotentialSystem", "ChartConstantSource", 1, new ConfigDescription("谱面定数来源：0 官方等级、1 安小璃（默认）、2 萌泪酱；缺失定数回退等级。", new AcceptableValueList<int>(Enum.GetValues<ChartConstantSource>().Select(value => (int)value).ToArray())));
    internal void Show(UiSettingGameplayPanel panel)
    {
        // ToArray snapshots the keys so entries can be removed while iterating.
        foreach (var key in this.views.Where(pair => !pair.Value.Alive).Select(pair => pair.Key).ToArray())
        {
            this.views[key].Dispose();
            this.views.Remove(key);
        }
        if (!this.views.TryGetValue(panel.Pointer, out _))
            this.views.Add(panel.Pointer, new PotentialSettingsView(panel, this.source));
        this.Refresh(panel);
    }
    internal void Refresh(UiSettingGameplayPanel panel)
    {
        if (!this.views.TryGetValue(panel.Pointer, out var view)) return;
        try { if (view.Alive) view.Refresh(); else { this.views.Remove(panel.Pointer); view.Dispose(); } }
        catch (Exception ex) { this.views.Remove(panel.Pointer); view.Dispose(); Plugin.Logger.LogError($"潜力值设置刷新失败，已释放本次控件：{ex}"); }
    }
    internal bool TryScroll(UiSettingGameplayPanel panel, float position)
    {
        // False tells the caller that no view handled the scroll.
        if (!this.views.TryGetValue(panel.Pointer, out var view) || !view.Alive) return false;
        try { view.Scroll(position); return true; }
        catch (Exception ex) { this.views.Remove(panel.Pointer); view.Dispose(); Plugin.Logger.LogError($"潜力值设置滚动更新失败，已恢复原生页面：{ex}"); return false; }
    }
    public void Dispose() { foreach (var view in this.views.Values) view.Dispose(); this.views.Clear(); }
}
