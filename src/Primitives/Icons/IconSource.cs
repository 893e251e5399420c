using System.IO;
using System.Reflection;

namespace Jalronor.Sdk.Ui.Primitives.Icons;

/// <summary>
/// Where an icon set is read from, in the form that reading it needs. It holds a label for the place, the path of every file in the tree, and
/// how the text at one of those paths is read. An embedded set is the usual source. The other kind is a set whose files are given outright.
/// </summary>
internal sealed class IconSource
{
    public required string Name { get; init; }
    public required IReadOnlyCollection<string> Files { get; init; }
    public required Func<string, string> Read { get; init; }

    /// <summary>
    /// The source for an <see cref="EmbeddedIcons"/>: the resources of the assembly under its prefix. Each path is where that resource falls
    /// within the set.
    /// </summary>
    public static IconSource Embedded(EmbeddedIcons icons)
    {
        var assembly = icons.Assembly;
        // Backslashes become '/' so a path matches the slash-separated names; two resources that
        // map to one path make ToDictionary throw.
        var resources = assembly.GetManifestResourceNames()
            .Where(resource => resource.StartsWith(icons.Prefix, StringComparison.Ordinal))
            .ToDictionary(
                resource => resource[icons.Prefix.Length..].Replace('\\', '/'),
                resource => resource,
                StringComparer.Ordinal);

        // The label is used only in the message that reports a clash, and it names the prefix and
        // the assembly, for example "Icons. in Jalronor.Sdk.Ui".
        return new()
        {
            Name = icons.Prefix + " in " + assembly.GetName().Name,
            Files = resources.Keys,
            Read = path => Text(assembly, resources[path])
        };
    }

    private static string Text(
        Assembly assembly,
        string resource)
    {
        // The stream is taken to exist, since the path comes from the assembly's own list of
        // resources.
        using var stream = assembly.GetManifestResourceStream(resource)!;
        using var reader = new StreamReader(stream);

        return reader.ReadToEnd();
    }
}
