namespace CynoTra.Models;

/// <summary>
/// Stored as an int in the screenshot cache index, so the order is part of the file format.
/// XAML tool buttons name the members in their Tag.
/// </summary>
public enum AnnotationTool
{
    None = 0,
    Rectangle,
    Ellipse,
    Arrow,
    Freehand,
    Mosaic,
    Text,
    StepNumber
}
