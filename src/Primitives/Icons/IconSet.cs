using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Jalronor.Sdk.Ui.Primitives.Icons;

/// <summary>
/// The implementation of <see cref="IIconSet"/>. It reads a set of icons into memory once per identity and hands the markup of a name back to
/// its consumers. Where two sources carry the same name, it refuses every icon with a message that names both sources.
/// </summary>
internal sealed partial class IconSet : IIconSet
{
    private const string Light = "-light.svg";
    private const string Dark = "-dark.svg";
    private const string Vector = ".svg";

    /// <summary>
    /// Shared by every instance, so each embedded set is read once per process; the Lazy keeps a
    /// set from being read twice when two threads ask for it at once.
    /// </summary>
    private readonly static ConcurrentDictionary<EmbeddedIcons, Lazy<ReadIcons>> Embedded = new();

    private readonly IReadOnlyDictionary<string, IconGlyph> _glyphs;
    private readonly string? _refusal;
    private readonly ILogger<IconSet> _log;

    /// <summary>The embedded icon sets the application has registered.</summary>
    public IconSet(
        IEnumerable<EmbeddedIcons> icons,
        ILogger<IconSet> log)
        : this(ReadAll(icons), log)
    {
    }

    /// <summary>
    /// A set that is given its sources outright instead of finding them in embedded resources.
    /// </summary>
    internal IconSet(
        IEnumerable<IconSource> sources,
        ILogger<IconSet> log)
        : this(Read(sources), log)
    {
    }

    /// <summary>
    /// Records the names already reported, so each missing name is logged once per instance however
    /// often it is drawn.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _missing = new(StringComparer.Ordinal);

    private IconSet(
        IReadOnlyList<ReadIcons> read,
        ILogger<IconSet> log)
    {
        ArgumentNullException.ThrowIfNull(log);

        (_glyphs, _refusal) = Together(read);
        _log = log;
    }

    /// <summary>
    /// Reads an embedded set of icons ahead of its first use, so that the cache already holds the set before any icon set is built from it.
    /// </summary>
    internal static void ReadAhead(EmbeddedIcons icons) => Of(icons);

    public IconGlyph? Glyph(string name)
    {
        // Every lookup throws while the sources clash, even for a name only one source carries.
        if (_refusal is not null)
            throw new InvalidOperationException(_refusal);

        // A known name returns before validation, so the common path never runs the regular
        // expression.
        if (name is not null && _glyphs.TryGetValue(name, out var glyph))
            return glyph;

        // Only an unknown name reaches here: a malformed one throws, while a well-formed but
        // absent one is logged and yields null.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (!AName().IsMatch(name))
            throw new ArgumentException($"'{name}' is not a name of the set of icons: a name is a path of segments of letters, digits, '-', '_' and '@', " +
                "separated by '/', with no extension.", nameof(name));

        if (_missing.TryAdd(name, true))
            TheGlyphIsMissing(_log, name);

        return null;
    }

    private static ReadIcons Of(EmbeddedIcons icons)
        => Embedded.GetOrAdd(icons, key => new(() => ReadIcons.Of(IconSource.Embedded(key)))).Value;

    private static ReadIcons[] ReadAll(
        IEnumerable<EmbeddedIcons> icons)
    {
        ArgumentNullException.ThrowIfNull(icons);

        // Distinct keeps one set from being read twice, so a set registered twice does not clash
        // with itself on every name.
        return [.. icons.Distinct().Select(Of)];
    }

    private static ReadIcons[] Read(
        IEnumerable<IconSource> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);

        return [.. sources.Select(ReadIcons.Of)];
    }

    private static (IReadOnlyDictionary<string, IconGlyph> Glyphs, string? Refusal) Together(
        IReadOnlyList<ReadIcons> read)
    {
        Dictionary<string, string> owner = new(StringComparer.Ordinal);
        Dictionary<string, IconGlyph> glyphs = new(StringComparer.Ordinal);

        foreach (var icons in read)
        {
            foreach (var name in icons.Names)
            {
                // Names are claimed per source before its glyphs are merged, so a clash is found
                // even where neither source could build a glyph for the name.
                if (owner.TryGetValue(name, out var first))
                    return (glyphs, $"The icon '{name}' is carried by two sources of the set, {first} and {icons.Name}: a name of the set " +
                        "belongs to one source only, so the icon of the app needs a name the kit does not use.");

                owner[name] = icons.Name;
            }

            foreach (var (name, glyph) in icons.Glyphs)
                glyphs[name] = glyph;
        }

        return (glyphs, null);
    }

    /// <summary>
    /// The light and dark suffixes are tried before the plain one, because "a-light.svg" also ends
    /// in ".svg" and would otherwise give the name "a-light".
    /// </summary>
    private static string? NameOf(string path) => path switch
    {
        _ when path.EndsWith(Light, StringComparison.Ordinal) => path[..^Light.Length],
        _ when path.EndsWith(Dark, StringComparison.Ordinal) => path[..^Dark.Length],
        _ when path.EndsWith(Vector, StringComparison.Ordinal) => path[..^Vector.Length],
        _ => null
    };

    [LoggerMessage(EventId = 1, Level = LogLevel.Warning, Message = "No icon named '{Name}' is carried by the set of icons, so nothing was drawn in its place.")]
    private static partial void TheGlyphIsMissing(ILogger log, string name);

    /// <summary>
    /// What was read from a source: the name the source is known by, the names of the icons it carries, and the glyphs read from it.
    /// </summary>
    private sealed record ReadIcons
    {
        public required string Name { get; init; }
        public required IReadOnlyList<string> Names { get; init; }
        public required IReadOnlyDictionary<string, IconGlyph> Glyphs { get; init; }

        public static ReadIcons Of(IconSource source)
        {
            var files = source.Files.ToHashSet(StringComparer.Ordinal);
            // A name is listed once however many of its three files exist; a path with none of the
            // suffixes gives no name.
            List<string> names = [.. source.Files.Select(NameOf).OfType<string>().Distinct(StringComparer.Ordinal)];
            Dictionary<string, IconGlyph> glyphs = new(StringComparer.Ordinal);

            // A name that fails the pattern is still claimed by the source but gets no glyph.
            foreach (var name in names.Where(name => AName().IsMatch(name)))
            {
                // A pair is used only when both variants exist; with one variant missing, the
                // plain file is used if there is one.
                if (files.Contains(name + Light) && files.Contains(name + Dark))
                {
                    IconGlyph glyph = new()
                    {
                        Markup = source.Read(name + Light),
                        DarkMarkup = source.Read(name + Dark)
                    };
                    // Run for its checks on the pair; its result is not kept.
                    IconPair.Of(glyph);
                    glyphs[name] = glyph;
                    continue;
                }

                if (files.Contains(name + Vector))
                    glyphs[name] = new IconGlyph { Markup = source.Read(name + Vector) };
            }

            return new ReadIcons
            {
                Name = source.Name,
                Names = names,
                Glyphs = glyphs
            };
        }
    }

    [GeneratedRegex(@"^[A-Za-z0-9_@][A-Za-z0-9_@-]*(/[A-Za-z0-9_@][A-Za-z0-9_@-]*)*$")]
    private static partial Regex AName();
}
