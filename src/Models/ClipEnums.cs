namespace CynoTra.Models;

/// <summary>
/// Stored as clip_items.pin_scope; the SQL relies on these numbers (0 = unpinned, 2 = global snippet).
/// </summary>
public enum PinScope
{
    None = 0,
    /// <summary>Pinned to the item's own app profile.</summary>
    AppPinned = 1,
    /// <summary>A global snippet, listed for every profile.</summary>
    GlobalPinned = 2
}

/// <summary>
/// Stored as clip_items.content_type. The Text filter covers Text and Code, the Other filter
/// RichText and Custom, so each pair stays adjacent.
/// </summary>
public enum ClipContentType
{
    Text = 0,
    Code = 1,
    Image = 2,
    Files = 3,
    RichText = 4,
    Custom = 5
}

/// <summary>
/// Which items the panel lists; not persisted.
/// </summary>
public enum ViewScopeMode
{
    CurrentApp,
    GlobalSnippets,
    AllHistory,
    ScreenshotHistory
}

/// <summary>
/// Persisted as an int in the settings JSON.
/// </summary>
public enum WindowDisplayMode
{
    Standard = 0,
    CompactHorizontal = 1,
    CompactVertical = 2
}

/// <summary>
/// Persisted as an int in the settings JSON. There is no Bottom: the bottom edge never docks.
/// </summary>
public enum DockEdge
{
    None = 0,
    Left = 1,
    Right = 2,
    Top = 3
}
