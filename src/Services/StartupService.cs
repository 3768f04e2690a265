/*
 * Turns start at user sign-in on or off through a value under the current user's Windows Run
 * registry key, and reports whether that value is set. Both methods swallow registry errors, so a
 * failure reads as disabled or leaves the setting unchanged.
 */
using Microsoft.Win32;

namespace CynoTra.Services;

public static class StartupService
{
    private const string RunRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppValueName = "welvoVan";
    private const string LegacyValueName = "CynoTra";

    public static bool IsStartupEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunRegistryPath, writable: false);
            // Any non-blank string counts as enabled; the path it holds is not checked.
            return key?.GetValue(AppValueName) is string value && !string.IsNullOrWhiteSpace(value);
        }
        catch
        {
            return false;
        }
    }

    public static void SetStartupEnabled(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunRegistryPath, writable: true);
            // A missing Run key is not created, so nothing changes.
            if (key is null)
            {
                return;
            }

            // The value under the older name is removed on every call, whether enabling or
            // disabling.
            key.DeleteValue(LegacyValueName, throwOnMissingValue: false);
            if (enabled)
            {
                var processPath = System.Environment.ProcessPath;
                if (string.IsNullOrWhiteSpace(processPath))
                {
                    return;
                }

                // Quoting the executable path keeps a path with spaces as one command.
                key.SetValue(AppValueName, $"\"{processPath}\"");
            }
            else
            {
                key.DeleteValue(AppValueName, throwOnMissingValue: false);
            }
        }
        catch
        {
            // 开机启动失败不影响核心功能
        }
    }
}
