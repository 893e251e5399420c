namespace Jalronor.Sdk.Ui.Components.Charts;

/// <summary>
/// Everything the chart needs for its first draw. Formatting, culture, time zone and height are set
/// once here, since the extension record carries none of them.
/// </summary>
internal sealed record LineChartModuleDrawing
{
    public required double From { get; init; }
    public required double To { get; init; }
    public required IReadOnlyList<LineChartDrawnSeries> Series { get; init; }
    public required IReadOnlyList<LineChartDrawnGuide> Guides { get; init; }
    public required IReadOnlyList<LineChartDrawnMark> Marks { get; init; }
    public required string Format { get; init; }
    public required string Decimal { get; init; }
    public required string Group { get; init; }
    public required string Culture { get; init; }
    public required string TimeZone { get; init; }
    public required int Height { get; init; }
    public required bool Empty { get; init; }
}

/// <summary>
/// Data for a later extension of an already drawn chart. It has no formatting or height fields, so
/// those stay as given in the drawing. Guides and marks use the same shapes as the drawing.
/// </summary>
internal sealed record LineChartModuleExtension
{
    public required double From { get; init; }
    public required double To { get; init; }
    public required IReadOnlyList<LineChartExtendedSeries> Series { get; init; }
    public required IReadOnlyList<LineChartDrawnGuide> Guides { get; init; }
    public required IReadOnlyList<LineChartDrawnMark> Marks { get; init; }
    public required bool Empty { get; init; }
}
