/*
 * Holds the user's preferences as one mutable object whose initializers are the defaults. Its two
 * methods turn a raw application key into the keys used elsewhere. ResolveProfileKey trims and
 * lowercases the key, then lets AppGroupMappings redirect it to a shared group. IsProcessIgnored
 * matches the key against IgnoredProcesses without regard to case. A blank key resolves to the
 * "__global__" profile and is never treated as ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace CynoTra.Models;

public sealed class AppSettings
{
    public string Language { get; set; } = "zh-CN";
    public string Theme { get; set; } = "glass-dark";
    public DockEdge DefaultDockEdge { get; set; } = DockEdge.None;
    public WindowDisplayMode DisplayMode { get; set; } = WindowDisplayMode.Standard;
    public bool AutoHideWhenDocked { get; set; } = false;
    /// <summary>
    /// Both delays are in milliseconds, so by default collapsing waits 350 ms and expanding waits
    /// 80 ms.
    /// </summary>
    public int CollapseDelayMs { get; set; } = 350;
    public int ExpandDelayMs { get; set; } = 80;
    public int EdgeStripThickness { get; set; } = 14;
    public double WindowOpacity { get; set; } = 0.96;
    public double WindowWidth { get; set; } = 344;
    public double WindowHeight { get; set; } = 590;
    /// <summary>
    /// The nullable position fields start as null, meaning no coordinate is stored. The
    /// non-nullable sizes beside them always have a value.
    /// </summary>
    public double? LastLeft { get; set; }
    public double? LastTop { get; set; }
    public double CompactHorizontalWidth { get; set; } = 520;
    public double? CompactHorizontalLeft { get; set; }
    public double? CompactHorizontalTop { get; set; }
    public double CompactVerticalHeight { get; set; } = 440;
    public double? CompactVerticalLeft { get; set; }
    public double? CompactVerticalTop { get; set; }
    public bool AutoCaptureClipboard { get; set; } = true;
    public bool AutoPasteOnClick { get; set; } = false;
    public bool AutoFollowForegroundApp { get; set; } = true;
    public string AppIconPetId { get; set; } = "pixel-cat";
    public bool ShowTopmostBorder { get; set; } = true;
    public bool RunAtStartup { get; set; } = false;
    public bool UnpinWindowsOnExit { get; set; } = true;
    public int MaxHistoryPerApp { get; set; } = 150;
    public int MaxGlobalHistory { get; set; } = 1500;
    public int MaxItemSizeMb { get; set; } = 50;
    public bool EnableScreenshotCache { get; set; } = true;
    public int ScreenshotCacheMaxMb { get; set; } = 100;
    public string GripPetId { get; set; } = "pixel-cat";
    /// <summary>
    /// Each hotkey is a pair of a modifier mask and a virtual-key code, stored as raw unsigned
    /// values.
    /// </summary>
    public uint HotkeyModifiers { get; set; } = 0x0001;
    public uint HotkeyVirtualKey { get; set; } = 0x56;
    public uint QuickSaveHotkeyModifiers { get; set; } = 0x0001;
    public uint QuickSaveHotkeyVirtualKey { get; set; } = 0x53;
    public uint ScreenshotHotkeyModifiers { get; set; } = 0x0001;
    public uint ScreenshotHotkeyVirtualKey { get; set; } = 0x41; // 'A'
    public uint PinWindowHotkeyModifiers { get; set; } = 0x0001;
    public uint PinWindowHotkeyVirtualKey { get; set; } = 0x54; // 'T'
    /// <summary>
    /// Process names are compared after trimming and without regard to case, so entries can be
    /// written in any case.
    /// </summary>
    public List<string> IgnoredProcesses { get; set; } = new()
    {
        "keepass.exe",
        "keepassxc.exe",
        "1password.exe",
        "bitwarden.exe",
        "lastpass.exe"
    };

    /// <summary>
    /// Maps a lowercased application key to a group name. Applications that share a group resolve
    /// to the same profile key.
    /// </summary>
    public Dictionary<string, string> AppGroupMappings { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Example: with the mapping "a.exe" → " Dev ", the input " A.EXE " becomes "a.exe" and then
    /// "dev". An unmapped key comes back only trimmed and lowercased.
    /// </summary>
    public string ResolveProfileKey(string appKey)
    {
        // Null, empty and whitespace keys all fall into the shared "__global__" profile, which is
        // also ClipItem's default key.
        if (string.IsNullOrWhiteSpace(appKey))
        {
            return "__global__";
        }

        var normalized = appKey.Trim().ToLowerInvariant();
        // A mapping whose group is blank is ignored, and the application keeps its own normalized
        // key.
        if (AppGroupMappings.TryGetValue(normalized, out var group) && !string.IsNullOrWhiteSpace(group))
        {
            return group.Trim().ToLowerInvariant();
        }

        return normalized;
    }

    public bool IsProcessIgnored(string appKey)
    {
        if (string.IsNullOrWhiteSpace(appKey))
        {
            return false;
        }

        var normalized = appKey.Trim().ToLowerInvariant();
        // Each entry is trimmed before the comparison, so " KeyApp.exe " matches "keyapp.exe".
        return IgnoredProcesses.Any(p => string.Equals(p.Trim(), normalized, StringComparison.OrdinalIgnoreCase));
    }
}
