/*
 * Sets up the potential system when the game loads the plugin and tears it down on unload. Load
 * registers an injected IL2CPP type, creates the settings and the two constants objects, attaches
 * a PotentialController component and applies every Harmony patch in the assembly. The patch
 * classes below forward song-select and results scene starts and native sort events to that shared
 * controller, and log any exception instead of letting it escape into the game's own code.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using ifapp.Game;
using ifapp.Game.Scenes;
using ifapp.Game.Ui.SongSelect;
using Il2CppInterop.Runtime.Injection;
using HarmonyLib;
using Lowiro.UI;
using System;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using UnityEngine;

namespace InFalsusMod.Potential;

[BepInPlugin("dortano.infalsus.potentialsystem", "In Falsus Potential System", "1.0.1")]
[BepInProcess("infalsus.exe")]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Kept so Load's failure path and Unload can remove exactly the patches this instance applied.
    /// </summary>
    private Harmony? harmony;

    internal static ManualLogSource Logger { get; private set; } = null!;
    internal static PotentialController? Controller { get; private set; }
    internal static PotentialSettings? Settings { get; private set; }
    internal static WelnoRoConstants? WelnoRo { get; private set; }
    internal static DortaNoConstants? DortaNo { get; private set; }

    public override void Load()
    {
        Logger = Log;
        WindowsConsoleEncoding.EnsureUtf8(Log);
        try
        {
            // Guarded so that a second Load does not register the type again; registration is done
            // before the controller is created.
            if (!ClassInjector.IsTypeRegisteredInIl2Cpp<PotentialInputReceiver>())
                ClassInjector.RegisterTypeInIl2Cpp<PotentialInputReceiver>();

            Settings = new PotentialSettings(Config);
            WelnoRo = new WelnoRoConstants(Paths.ConfigPath);
            DortaNo = new DortaNoConstants(Paths.ConfigPath);
            Controller = AddComponent<PotentialController>();
            harmony = new Harmony("dortano.infalsus.potentialsystem");
            // PatchAll finds every HarmonyPatch class in this assembly, which includes the five
            // patch classes in this file.
            harmony.PatchAll(typeof(Plugin).Assembly);
        }
        catch
        {
            // Undoes whatever was created before the failure, with each step skipping objects that
            // were never made, then rethrows so the loader still sees the error.
            harmony?.UnpatchSelf();
            Settings?.Dispose();
            Settings = null;
            WelnoRo?.Dispose();
            WelnoRo = null;
            DortaNo?.Dispose();
            DortaNo = null;
            if (Controller != null)
                UnityEngine.Object.Destroy(Controller);
            Controller = null;
            throw;
        }
        Log.LogInfo("潜力值系统 1.0.1 已加载，安小璃更新和萌泪酱新谱面计算将在后台完成。");
    }

    /// <summary>
    /// Uses the same teardown as the failure path, clearing each static so patches that run later
    /// find no controller.
    /// </summary>
    public override bool Unload()
    {
        harmony?.UnpatchSelf();
        harmony = null;
        Settings?.Dispose();
        Settings = null;
        WelnoRo?.Dispose();
        WelnoRo = null;
        DortaNo?.Dispose();
        DortaNo = null;
        if (Controller != null)
            UnityEngine.Object.Destroy(Controller);
        Controller = null;
        return true;
    }
}

[HarmonyPatch(typeof(SongSelectScene), nameof(SongSelectScene.Start))]
internal static class SelectionStartPatch
{
    [HarmonyPostfix]
    private static void Postfix(SongSelectScene __instance)
    {
        // Does nothing when the controller is missing or disabled, so a disabled plugin leaves the
        // scene untouched.
        PotentialController? controller = Plugin.Controller;
        if (controller == null || !controller.enabled)
            return;
        try { controller.EnterSelection(__instance); }
        catch (Exception exception) { Plugin.Logger.LogError($"潜力值选歌接入失败：{exception}"); }
    }
}

[HarmonyPatch(typeof(ResultsScene), nameof(ResultsScene.Start))]
internal static class ResultsStartPatch
{
    [HarmonyPostfix]
    private static void Postfix(ResultsScene __instance)
    {
        PotentialController? controller = Plugin.Controller;
        if (controller == null || !controller.enabled)
            return;
        try { controller.EnterResults(__instance); }
        catch (Exception exception) { Plugin.Logger.LogError($"潜力值结算接入失败：{exception}"); }
    }
}

[HarmonyPatch(typeof(SongSelectSortingButton), nameof(SongSelectSortingButton._cO))]
internal static class NativeSortCyclePatch
{
    [HarmonyPrefix]
    private static bool Prefix(SongSelectSortingButton __instance, int __0)
    {
        // A Harmony prefix that returns false skips the original method. The native cycle is
        // skipped only when TryCycleSort returns true; a null controller, a false result or an
        // exception lets it run.
        try { return Plugin.Controller?.TryCycleSort(__instance, __0) != true; }
        catch (Exception exception) { Plugin.Logger.LogError($"潜力值排序循环接入失败：{exception}"); return true; }
    }
}

[HarmonyPatch(typeof(SongSelectScene._Jc), nameof(SongSelectScene._Jc._vp))]
internal static class NativeSortRequestedPatch
{
    [HarmonyPrefix]
    private static void Prefix(SongSelectScene._Jc __instance)
    {
        // Runs before the native method, handing the controller the instance's _BR field.
        try { Plugin.Controller?.NativeSortRequested(__instance._BR); }
        catch (Exception exception) { Plugin.Logger.LogError($"潜力值排序入口通知失败：{exception}"); }
    }
}

[HarmonyPatch(typeof(SongSelectScene), nameof(SongSelectScene._Ao))]
internal static class NativeSortCompletedPatch
{
    [HarmonyPostfix]
    private static void Postfix(SongSelectScene __instance)
    {
        // Runs after _Ao has finished, so the controller acts on the scene's completed native
        // sort.
        try { Plugin.Controller?.NativeSortCompleted(__instance); }
        catch (Exception exception) { Plugin.Logger.LogError($"潜力值排序刷新失败：{exception}"); }
    }
}

/// <summary>
/// Image size plus its RGBA pixel bytes; record equality compares the byte array by reference, not
/// by content.
/// </summary>
internal sealed record PixelImage(int Width, int Height, byte[] Rgba);
