/*
 * Collapses hints into one entry per line, with texts joined by a separator, and can sort the
 * result by line once it grows past a limit.
 */
using System.Diagnostics.CodeAnalysis;

namespace Jalronor.Sdk.Ui.Components.Editor;

using Microsoft.AspNetCore.Components;

internal sealed record CodeEditorHint
{
    public required int Line {
        get;
        init;
    }

    public required string Text {
        get;
        init;
    }

    public static CodeEditorHint[] Of(IEnumerable<CodeHint> hints, string separator)
    {
        return hints.GroupBy(hint => hint.Line).Select(line => new CodeEditorHint
        {
            Line = line.Key,
            Text = string.Join(separator, line.Select(hint => hint.Text)),
        }).ToArray();
    }

    public static CodeEditorHint[] Of(IEnumerable<CodeHint> hints, string separator, int mostDrawnAtOnce)
    {
        var all = Of(hints, separator);

        // Up to mostDrawnAtOnce lines keep first-appearance order; only more get sorted.
        if (all.Length <= mostDrawnAtOnce) {
            return all;
        }

        return all.OrderBy(hint => hint.Line).ToArray();
    }
}
