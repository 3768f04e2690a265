/*
 * Immutable record of a pinned window: native handle, title, process name and pin timestamp.
 */
namespace CynoTra.Models;

public sealed record PinnedWindowInfo(
    nint Handle,
    string Title,
    string ProcessName,
    long PinnedAtUtc);
