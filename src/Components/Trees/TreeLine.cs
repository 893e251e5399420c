namespace Jalronor.Sdk.Ui.Components.Trees;

/// <summary>One drawn row of the whole tree: which row, and whether it's a group's <see cref="TreeItem.SeparatorBefore"/> rule rather than an item.</summary>
internal readonly record struct TreeLine(int Row, bool Separator);
