namespace CynoTra.Models;

public readonly record struct ScreenshotCacheStats(
  int EntryCount, long TotalBytes, string CacheDirectory);

public sealed class ScreenshotTargetInfo
{
  public string AppKey { get; set; } = string.Empty;
  public string AppName { get; set; } = string.Empty;
  public string WindowTitle { get; set; } = string.Empty;
}

public enum ScreenshotFrameStyle
{
  None,
  OuterBorder,
  Callout,
  Minimal,
  Card,
  Elevated
}

/// <summary>
/// What the screenshot overlay was closed with. None is the default when it closes without a choice.
/// </summary>
public enum ScreenshotAction
{
  None = 0,
  Cancel,
  CloseOnly,
  CopyToClipboard,
  ArchiveToScreenshotCache,
  SaveToLibraryAndCopy,
  SavePngFile
}

/// <summary>
/// BorderArgb packs alpha in the top byte, so the default 0xFF_D1D1D6 is fully opaque.
/// </summary>
public sealed record ScreenshotFrameOptions(
  ScreenshotFrameStyle Style = ScreenshotFrameStyle.None,
  uint BorderArgb = 0xFF_D1D1D6,
  int BorderThicknessPx = 2)
{
  /// <summary>
  /// Shared all-defaults instance with no frame style applied.
  /// </summary>
  public static ScreenshotFrameOptions None { get; } = new();
}
