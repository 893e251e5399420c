namespace Jalronor.Sdk.Ui.Theme;

/// <summary>How closely a page's controls are set.</summary>
public enum ThemeDensity
{
    Comfortable,
    Compact
}
