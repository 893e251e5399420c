namespace Jalronor.Sdk.Ui.Components.Graphs;

/// <summary>Which way the layers of a graph follow one another.</summary>
public enum GraphDirection
{
    LeftToRight,
    TopToBottom
}
