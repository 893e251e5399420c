namespace Jalronor.Sdk.Ui.Theme;

/// <summary>The colours a page is drawn in.</summary>
public enum ThemeAppearance
{
    /// <summary>Those the system prefers.</summary>
    System,
    Light,
    Dark,
    /// <summary>Light colours, with a light header too.</summary>
    LightWithLightHeader
}
