namespace Jalronor.Sdk.Ui.Components.Charts;

/// <summary>How the values of a chart are written.</summary>
public enum ChartValueFormat
{
    Number,
    /// <summary>A fraction, written as a percentage.</summary>
    Percent,
    /// <summary>Processor cores, in thousandths below one.</summary>
    Cores,
    /// <summary>Bytes, in binary multiples.</summary>
    Bytes,
    /// <summary>A rate per second.</summary>
    PerSecond
}
