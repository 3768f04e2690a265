/*
 * Describes one clipboard history entry and its optional extra details. The details live as a JSON
 * string in MetaJson and are read on demand into ClipMetadata. A missing, empty, "null" or
 * malformed string yields empty metadata instead of an error.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace CynoTra.Models;

public sealed class ClipItem
{
    public long Id { get; set; }
    /// <summary>
    /// Both keys default to "__global__", the same fallback AppSettings.ResolveProfileKey returns
    /// for a blank key.
    /// </summary>
    public string AppKey { get; set; } = "__global__";
    public string ProfileKey { get; set; } = "__global__";
    public ClipContentType ContentType { get; set; }
    public string? Title { get; set; }
    public string? Note { get; set; }
    public string PreviewText { get; set; } = string.Empty;
    public string? PlainText { get; set; }
    public byte[]? ThumbnailPng { get; set; }
    /// <summary>
    /// Serialized ClipMetadata. It stays a string here and is only parsed by ParseMetadata.
    /// </summary>
    public string? MetaJson { get; set; }
    public PinScope PinScope { get; set; }
    public int PinOrder { get; set; }
    public long SortOrder { get; set; }
    public bool IsFavorite { get; set; }
    public long TotalBytes { get; set; }
    public long CreatedAtUtc { get; set; }
    public long UpdatedAtUtc { get; set; }
    public int UseCount { get; set; }
    public string ContentHash { get; set; } = string.Empty;

    /// <summary>
    /// Parses MetaJson again on every call and returns a new object. Changing the result does not
    /// update MetaJson.
    /// </summary>
    public ClipMetadata ParseMetadata()
    {
        if (string.IsNullOrWhiteSpace(MetaJson))
        {
            return new ClipMetadata();
        }

        try
        {
            // The JSON literal "null" deserializes to null, so the fallback also produces empty
            // metadata.
            return JsonSerializer.Deserialize<ClipMetadata>(MetaJson) ?? new ClipMetadata();
        }
        catch
        {
            // Any parse failure is swallowed, so callers never see a JSON exception from this
            // method.
            return new ClipMetadata();
        }
    }
}

public sealed class ClipMetadata
{
    public int ImageWidth { get; set; }
    public int ImageHeight { get; set; }
    public int FileCount { get; set; }
    public int LineCount { get; set; }
    public int CharCount { get; set; }
    public List<string> FilePaths { get; set; } = new();
    public List<string> FormatNames { get; set; } = new();
    public bool TruncatedOversizedFormats { get; set; }
}
