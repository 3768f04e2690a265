namespace CynoTra.Models;

/// <summary>
/// A source app as the apps table stores it. AppKey is the lower-case exe file name or "__global__";
/// ProfileKey is the group the app's clips are kept under (the app key itself when unmapped).
/// </summary>
public sealed class AppProfile
{
    public string AppKey { get; set; } = "__global__";
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>Null keeps the stored path on upsert.</summary>
    public string? ExePath { get; set; }
    /// <summary>Null keeps the stored icon on upsert.</summary>
    public byte[]? IconPng { get; set; }
    public string ProfileKey { get; set; } = "__global__";
    /// <summary>Unix milliseconds; zero or less is replaced by the current time on upsert.</summary>
    public long LastSeenAtUtc { get; set; }
}
