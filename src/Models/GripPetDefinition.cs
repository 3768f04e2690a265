/*
 * Describes a grip pet's appearance as JSON. A mode string selects one of three optional payloads:
 * pixel grids with a palette, SVG path layers, or base64 images. Each payload can add named
 * per-state animations on top of its default frames. Two helpers read the active payload to report
 * how many states are defined and a short resolution label. The defaults describe the classic dots
 * pet, which has no payload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace CynoTra.Models;

public sealed class GripPetDefinition
{
    /// <summary>
    /// The schema version written into new definitions. Readers can compare a file's schemaVersion
    /// with this value.
    /// </summary>
    public const int CurrentSchemaVersion = 2;
    public const string ClassicDotsId = "dots";

    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;

    [JsonPropertyName("id")]
    public string Id { get; set; } = ClassicDotsId;

    [JsonPropertyName("name")]
    public string Name { get; set; } = "经典圆点";

    [JsonPropertyName("nameEn")]
    public string NameEn { get; set; } = "Classic Dots";

    [JsonPropertyName("author")]
    public string Author { get; set; } = "TalroVik";

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Matched without regard to case by the helpers below. "dots" selects the classic look, and
    /// any unknown value counts as one state with a "2D" label.
    /// </summary>
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "dots";

    [JsonPropertyName("fps")]
    public double Fps { get; set; } = 8.0;

    [JsonPropertyName("bouncePx")]
    public double BouncePx { get; set; } = 0.0;

    [JsonPropertyName("pixel")]
    public GripPetPixelData? Pixel { get; set; }

    [JsonPropertyName("svgPaths")]
    public GripPetSvgData? SvgPaths { get; set; }

    [JsonPropertyName("image")]
    public GripPetImageData? Image { get; set; }

    /// <summary>
    /// These runtime-only flags are left out of the JSON, so they must be set again after loading.
    /// </summary>
    [JsonIgnore]
    public bool IsBuiltIn { get; set; } = false;

    [JsonIgnore]
    public string? SourceFilePath { get; set; }

    /// <summary>
    /// Counts only states that have at least one frame, or an image with non-blank base64. Example:
    /// pixel states {idle: 2 frames, sleep: empty} give 1. Image mode never reports less than 1,
    /// but pixel and svg_paths modes can report 0 when every state map entry is empty. A missing
    /// state map counts as 1, and dots mode reports 0.
    /// </summary>
    public int GetDefinedStateCount()
    {
        return Mode.ToLowerInvariant() switch
        {
            "pixel" => Pixel?.States is { Count: > 0 } ? Pixel.States.Count(kv => kv.Value != null && kv.Value.Count > 0) : 1,
            "svg_paths" => SvgPaths?.States is { Count: > 0 } ? SvgPaths.States.Count(kv => kv.Value != null && kv.Value.Count > 0) : 1,
            "image" => Image?.StateImages is { Count: > 0 } ? Math.Max(1, Image.StateImages.Count(kv => kv.Value != null && !string.IsNullOrWhiteSpace(kv.Value.Base64))) : 1,
            ClassicDotsId => 0,
            _ => 1
        };
    }

    /// <summary>
    /// Pixel mode reports the grid size, "32×32" by default. An image counts as "GIF" only when its
    /// MIME type contains the lowercase text "gif", because the check is case-sensitive.
    /// </summary>
    public string GetResolutionLabel()
    {
        return Mode.ToLowerInvariant() switch
        {
            "pixel" => Pixel is not null ? $"{Pixel.Width}×{Pixel.Height}" : "2D",
            "svg_paths" => "SVG",
            "image" => Image is not null && Image.MimeType.Contains("gif") ? "GIF" : "IMG",
            _ => "2D"
        };
    }
}

/// <summary>
/// Frames are lists of strings, each drawn with colours from Palette. Palette keys are compared
/// ordinally, so case matters.
/// </summary>
public sealed class GripPetPixelData
{
    [JsonPropertyName("width")]
    public int Width { get; set; } = 32;

    [JsonPropertyName("height")]
    public int Height { get; set; } = 32;

    [JsonPropertyName("palette")]
    public Dictionary<string, string> Palette { get; set; } = new(StringComparer.Ordinal);

    [JsonPropertyName("frames")]
    public List<List<string>> Frames { get; set; } = new();

    /// <summary>
    /// A null state map is left out of the written JSON, and the default Frames are used instead.
    /// </summary>
    [JsonPropertyName("states")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, List<List<string>>>? States { get; set; }

    [JsonPropertyName("stateFps")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, double>? StateFps { get; set; }
}

/// <summary>
/// Width and height of the coordinate space the path data is drawn in. Each frame is a stack of
/// layers.
/// </summary>
public sealed class GripPetSvgData
{
    [JsonPropertyName("viewBoxWidth")]
    public double ViewBoxWidth { get; set; } = 32.0;

    [JsonPropertyName("viewBoxHeight")]
    public double ViewBoxHeight { get; set; } = 32.0;

    [JsonPropertyName("frames")]
    public List<List<GripPetSvgLayer>> Frames { get; set; } = new();

    [JsonPropertyName("states")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, List<List<GripPetSvgLayer>>>? States { get; set; }

    [JsonPropertyName("stateFps")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, double>? StateFps { get; set; }
}

public sealed class GripPetSvgLayer
{
    [JsonPropertyName("data")]
    public string Data { get; set; } = string.Empty;

    [JsonPropertyName("fill")]
    public string? Fill { get; set; }

    [JsonPropertyName("stroke")]
    public string? Stroke { get; set; }

    [JsonPropertyName("strokeWidth")]
    public double StrokeWidth { get; set; }
}

/// <summary>
/// The same type serves as the default image and as each per-state image, so a state image could
/// itself carry its own StateImages.
/// </summary>
public sealed class GripPetImageData
{
    [JsonPropertyName("mimeType")]
    public string MimeType { get; set; } = "image/png";

    [JsonPropertyName("base64")]
    public string Base64 { get; set; } = string.Empty;

    [JsonPropertyName("stateImages")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<string, GripPetImageData>? StateImages { get; set; }
}
