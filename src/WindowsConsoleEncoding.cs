namespace InFalsusMod.Potential;

using System.Text;
using BepInEx.Logging;

internal static class WindowsConsoleEncoding
{
    /// <summary>
    /// On Windows the console is switched to UTF-8 so the Chinese log reads; elsewhere nothing
    /// changes. A failure is logged as a warning and never thrown.
    /// </summary>
    internal static void EnsureUtf8(ManualLogSource log)
    {
        if (!OperatingSystem.IsWindows()) return;
        try { Console.OutputEncoding = Encoding.UTF8; }
        catch (Exception exception) { log.LogWarning($"控制台 UTF-8 输出设置失败：{exception.Message}"); }
    }
}
