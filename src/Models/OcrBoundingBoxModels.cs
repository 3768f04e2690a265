/*
 * Immutable records for OCR output: recognized lines with their bounds and word boxes, an
 * availability flag with an error key, and per-token boxes.
 */
using System.Collections.Generic;
using CynoTra.Services;

namespace CynoTra.Models;

public sealed record OcrLineBox(string Text, OcrRect Bounds, IReadOnlyList<OcrWordBox> Words);

public sealed record OcrRecognitionResult(
    bool IsAvailable,
    string? ErrorKey,
    IReadOnlyList<OcrLineBox> Lines);

public sealed record BigBangToken(
    int Index,
    int LineIndex,
    string Text,
    bool IsCjk,
    OcrRect Bounds);
