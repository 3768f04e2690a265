/*
 * Immutable annotation records; Points, Text and StepNumber default to null or zero, so shapes
 * defined only by Start and End can omit them.
 */
using System.Collections.Generic;

namespace CynoTra.Models;

public readonly record struct AnnotationPoint(double X, double Y);

public sealed record ScreenshotAnnotation(
    AnnotationTool Tool,
    uint ArgbColor,
    double StrokeWidth,
    AnnotationPoint Start,
    AnnotationPoint End,
    IReadOnlyList<AnnotationPoint>? Points = null,
    string? Text = null,
    int StepNumber = 0);
