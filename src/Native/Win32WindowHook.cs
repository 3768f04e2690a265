using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using CynoTra.Infrastructure;
using CynoTra.Models;

namespace CynoTra.Native;

/// <summary>
/// Foreground window tracking: the WinEvent hook, shell windows to ignore, and the app behind a
/// window.
/// </summary>
public static class Win32WindowHook
{
    public delegate void WinEventDelegate(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);

    public const uint EVENT_SYSTEM_FOREGROUND = 0x0003;

    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    /// <summary>Taskbar, desktop, task switcher and tray overflow windows.</summary>
    private static readonly HashSet<string> ShellClassNames = new(StringComparer.Ordinal)
    {
        "Shell_TrayWnd", "Shell_SecondaryTrayWnd", "Progman", "WorkerW", "MultitaskingViewFrame",
        "ForegroundStaging", "NotifyIconOverflowWindow", "TaskListThumbnailWnd"
    };

    /// <summary>Processes whose CoreWindow is the start menu, search or another shell surface.</summary>
    private static readonly HashSet<string> ShellHostExeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "explorer.exe", "startmenuexperiencehost.exe", "searchhost.exe", "searchapp.exe", "searchui.exe",
        "shellexperiencehost.exe"
    };

    /// <summary>
    /// Display name and icon PNG per exe path: the version resource and the icon are read once,
    /// not on every foreground change.
    /// </summary>
    private static readonly Dictionary<string, (string DisplayName, byte[]? IconPng)> ExeInfoCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>With flags 0 (out of context) the callback arrives through the calling thread's message loop.</summary>
    [DllImport("user32.dll")]
    public static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc, WinEventDelegate proc, uint idProcess, uint idThread, uint dwFlags);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnhookWinEvent(IntPtr hook);

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetClassName(IntPtr hwnd, StringBuilder className, int maxCount);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr handle);

    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder exeName, ref uint size);

    /// <summary>
    /// True for taskbar, desktop, task switcher, tray overflow and shell-owned CoreWindows (start
    /// menu, search): focusing them keeps the previously tracked app.
    /// </summary>
    public static bool IsIgnoredSystemShellWindow(IntPtr hwnd)
    {
        var sb = new StringBuilder(256);
        if (GetClassName(hwnd, sb, sb.Capacity) <= 0) return false;
        string className = sb.ToString();
        if (ShellClassNames.Contains(className)) return true;
        if (className != "Windows.UI.Core.CoreWindow") return false;
        // Store apps use CoreWindow too, so only the shell's own hosts count.
        string? path = GetProcessPath(GetWindowProcessId(hwnd));
        return path != null && ShellHostExeNames.Contains(Path.GetFileName(path));
    }

    /// <summary>
    /// The app that owns the window: AppKey is the lower-case exe file name with ".exe",
    /// DisplayName the file description or else the file name. Null for our own process and on
    /// any failure. ProfileKey is left for the caller.
    /// </summary>
    public static AppProfile? ResolveAppFromWindow(IntPtr hwnd, int ownProcessId)
    {
        try
        {
            if (hwnd == IntPtr.Zero) return null;
            uint pid = GetWindowProcessId(hwnd);
            if (pid == 0 || pid == (uint)ownProcessId) return null;
            string? path = GetProcessPath(pid);
            if (path == null) return null;
            string fileName = Path.GetFileName(path);
            if (fileName.Length == 0) return null;

            var (displayName, iconPng) = GetExeInfo(path, fileName);
            return new AppProfile
            {
                AppKey = fileName.ToLowerInvariant(),
                DisplayName = displayName,
                ExePath = path,
                IconPng = iconPng,
                LastSeenAtUtc = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
        }
        catch (Exception ex)
        {
            AppLogger.LogError("Win32WindowHook.ResolveAppFromWindow", ex);
            return null;
        }
    }

    /// <summary>0 when the window is gone.</summary>
    internal static uint GetWindowProcessId(IntPtr hwnd)
    {
        GetWindowThreadProcessId(hwnd, out uint pid);
        return pid;
    }

    /// <summary>The full exe path of the process, or null when it cannot be queried.</summary>
    private static string? GetProcessPath(uint pid)
    {
        if (pid == 0) return null;
        IntPtr process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
        if (process == IntPtr.Zero) return null;
        try
        {
            var sb = new StringBuilder(1024);
            uint size = (uint)sb.Capacity;
            return QueryFullProcessImageName(process, 0, sb, ref size) ? sb.ToString(0, (int)size) : null;
        }
        finally
        {
            CloseHandle(process);
        }
    }

    /// <summary>
    /// The file description (else the file name) and the associated icon as a 32 px PNG (null
    /// when it cannot be read; UpsertApp then keeps the stored one).
    /// </summary>
    private static (string DisplayName, byte[]? IconPng) GetExeInfo(string exePath, string fileName)
    {
        lock (ExeInfoCache)
        {
            if (ExeInfoCache.TryGetValue(exePath, out var cached)) return cached;
        }

        string? description = null;
        try { description = FileVersionInfo.GetVersionInfo(exePath).FileDescription?.Trim(); }
        catch (Exception) { /* no readable version resource: the file name stands in */ }

        byte[]? png = null;
        try
        {
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
            if (icon != null)
            {
                using var bitmap = icon.ToBitmap();
                using var ms = new MemoryStream();
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                png = ms.ToArray();
            }
        }
        catch (Exception) { /* the icon is optional */ }

        var info = (string.IsNullOrEmpty(description) ? fileName : description, png);
        lock (ExeInfoCache)
        {
            ExeInfoCache[exePath] = info;
        }
        return info;
    }
}
