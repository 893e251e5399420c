namespace Jalronor.Sdk.Ui.Theme;

/// <summary>The page classes a Jalronor theme names, as literals.</summary>
public static class ThemeClasses
{
    /// <summary>The light colors, in full.</summary>
    public const string Light = "theme-light";

    /// <summary>The dark colors.</summary>
    public const string Dark = "theme-dark";

    /// <summary>The light colors with the dark header and footer.</summary>
    public const string LightHeader = "theme-light-header";

    /// <summary>A compact density.</summary>
    public const string Compact = "density-compact";

    /// <summary>A Jalronor's own window rather than a page beside it.</summary>
    public const string AppWindow = "app-window";

    /// <summary>The classes a page's appearance and density name together.</summary>
    /// <exception cref="ArgumentOutOfRangeException">The density or the appearance is not one either names.</exception>
    public static string For(ThemeAppearance appearance, ThemeDensity density)
        => density switch
        {
            ThemeDensity.Comfortable => appearance switch
            {
                ThemeAppearance.System => "",
                ThemeAppearance.Light => Light,
                ThemeAppearance.Dark => Dark,
                ThemeAppearance.LightWithLightHeader => $"{Light} {LightHeader}",
                _ => throw new ArgumentOutOfRangeException(nameof(appearance), appearance, "The appearance is not one of the theme."),
            },
            ThemeDensity.Compact => appearance switch
            {
                ThemeAppearance.System => Compact,
                ThemeAppearance.Light => $"{Light} {Compact}",
                ThemeAppearance.Dark => $"{Dark} {Compact}",
                ThemeAppearance.LightWithLightHeader => $"{Light} {LightHeader} {Compact}",
                _ => throw new ArgumentOutOfRangeException(nameof(appearance), appearance, "The appearance is not one of the theme."),
            },
            _ => throw new ArgumentOutOfRangeException(nameof(density), density, "The density is not one of the theme."),
        };
}
