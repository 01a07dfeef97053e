/*
 * Reads and writes the game client's settings as values under one per-user registry key, with a
 * setter and a getter for each setting. Every call opens the key with CreateSubKey, so even a read
 * creates the key when it is absent, and the using declaration disposes the key when the method
 * ends. Flags are stored as DWORD 1 or 0 and the language as a string. When a value is missing,
 * the getters fall back to these defaults: window mode, sound and music on, resolution 8, volume
 * 10 and language "Spn".
 */
using Microsoft.Win32;

namespace LauncherSolneRo;

public static class RegManager
{
    /// <summary>
    /// Relative to HKEY_CURRENT_USER, so each Windows user has separate settings.
    /// </summary>
    private const string Root = @"Software\Webzen\Mu\Config";

    public static void SetLanguage(string code)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Root)!;
        key.SetValue("LangSelection", code, RegistryValueKind.String);
    }

    public static void SetResolution(int code)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Root)!;
        key.SetValue("Resolution", code, RegistryValueKind.DWord);
    }

    public static void SetSound(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Root)!;
        key.SetValue("SoundOnOFF", enabled ? 1 : 0, RegistryValueKind.DWord);
    }

    public static void SetMusic(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Root)!;
        key.SetValue("MusicOnOFF", enabled ? 1 : 0, RegistryValueKind.DWord);
    }

    public static void SetVolume(int level)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Root)!;
        // The level is stored exactly as given, and no range is enforced here.
        key.SetValue("VolumeLevel", level, RegistryValueKind.DWord);
    }

    public static void SetWindowMode(bool window)
    {
        using var key = Registry.CurrentUser.CreateSubKey(Root)!;
        key.SetValue("WindowMode", window ? 1 : 0, RegistryValueKind.DWord);
    }

    public static bool GetWindowMode()
    {
        using var key = Registry.CurrentUser.CreateSubKey(Root)!;
        var windowModeValue = key.GetValue("WindowMode", 1);
        // Only a stored 1 counts as true, so any other number, such as 2, reads as false.
        return Convert.ToInt32(windowModeValue) == 1;
    }

    public static int GetResolution()
    {
        using var key = Registry.CurrentUser.CreateSubKey(Root)!;
        var val = key.GetValue("Resolution", 8);
        return Convert.ToInt32(val);
    }

    public static string GetLanguage()
    {
        using var key = Registry.CurrentUser.CreateSubKey(Root)!;
        var val = key.GetValue("LangSelection", "Spn");
        return Convert.ToString(val) ?? "Spn";
    }

    public static bool GetSound()
    {
        using var key = Registry.CurrentUser.CreateSubKey(Root)!;
        var val = key.GetValue("SoundOnOFF", 1);
        return Convert.ToInt32(val) == 1;
    }

    public static bool GetMusic()
    {
        using var key = Registry.CurrentUser.CreateSubKey(Root)!;
        var val = key.GetValue("MusicOnOFF", 1);
        return Convert.ToInt32(val) == 1;
    }

    public static int GetVolume()
    {
        using var key = Registry.CurrentUser.CreateSubKey(Root)!;
        var val = key.GetValue("VolumeLevel", 10);
        return Convert.ToInt32(val);
    }
}
