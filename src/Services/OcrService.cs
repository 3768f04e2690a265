namespace CynoTra.Services;

/// <summary>
/// Stored as an origin plus width and height, not as two corner points.
/// </summary>
public readonly record struct OcrRect(double X, double Y, double Width, double Height);

public sealed record OcrWordBox(string Text, OcrRect Bounds);
