namespace Jalronor.Sdk.Ui.Primitives.Icons;

/// <summary>The icons an <see cref="Icon"/> draws, by name.</summary>
public interface IIconSet
{
    /// <summary>The glyph of the name, or <see langword="null"/> when no icon has it.</summary>
    IconGlyph? Glyph(string name);
}
