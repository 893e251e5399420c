using Microsoft.Extensions.Localization;

namespace Jalronor.Sdk.Ui.Components.Editor.Assists;

public sealed partial class ValueHints(IStringLocalizer<ValueHints> texts, TimeProvider clock)
{
    public IReadOnlyList<CodeHint> Of(string text) => Index(text).Hints;

    public ValueHintIndex Index(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var values = new List<ValueHintIndex.Entry>();
        foreach (var value in Values(text))
        {
            values.Add(new ValueHintIndex.Entry
            {
                Line          = value.Line,
                Column        = value.Column,
                EndColumn     = value.EndColumn,
                Hint          = new CodeHint { Line = value.Line, Text = value.Instant is null ? value.Kind : texts["ValueHints_WithInstant", value.Kind, value.Instant] },
                Documentation = new CodeDocumentation { Header = value.Kind, Text = value.Instant, Style = CodeDocumentationStyle.Info }
            });
        }

        return new ValueHintIndex(values);
    }

    public CodeDocumentation? At(CodeLocation location)
    {
        ArgumentNullException.ThrowIfNull(location);
        // Each call rescans the whole text and builds a fresh index before looking up the
        // position.
        return Index(location.Text).At(location.Line, location.Column);
    }

    /// <summary>Writes <paramref name="instant"/> in the viewer's zone, followed by that zone.</summary>
    public string WriteInstant(DateTimeOffset instant)
    {
        // The conversion keeps the moment and changes only the offset, so ZoneOf writes the
        // viewer's offset that held at that moment, daylight saving included.
        var here = TimeZoneInfo.ConvertTime(instant, clock.LocalTimeZone);
        return texts["ValueHints_InstantInZone", here.ToString("G", System.Globalization.CultureInfo.CurrentCulture), ZoneOf(here.Offset)];
    }

    /// <summary>Characters that glue to a number and make it part of a longer token (a version, a date, an identifier).</summary>
    private static bool Glues(char character)
        => char.IsLetterOrDigit(character) || character is '-' or '+' or '.' or '_';

    /// <summary>True for letters (with accents as their own character), digits and the identifier marks ($ and _).</summary>
    private static bool IsOfAWord(char character)
        => char.IsLetterOrDigit(character) || System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) == System.Globalization.UnicodeCategory.NonSpacingMark ||
           character is '$' or '_';

    /// <summary>Whether the key names a moment in time: one of its words, alone or with a final "s", is a word of time.</summary>
    private static bool IsOfTime(string? key)
    {
        if (key is null) return false;
        // Accents are dropped first, so "criação" matches "criacao" in WordsOfTime.
        key = WithoutAccents(key);

        // Word by word, split at every character that is no letter or digit and at each change
        // from lower to upper case ("createdAt", "end_date", "CREATED_AT"), also trying each word without a final "s".
        var start = 0;
        for (var i = 0; i <= key.Length; i++)
            if (i == key.Length || !char.IsLetterOrDigit(key[i]) || i > start && char.IsLower(key[i - 1]) && char.IsUpper(key[i]))
            {
                var word = key.AsSpan(start, i - start);
                var it = IsAWordOfTime(word);
                // "dates" is tried again as "date". A lone "s" is never cut down to an empty word.
                if (!it && word.Length > 1 && word[^1] is 'S' or 's') it = IsAWordOfTime(word[..^1]);
                if (it) return true;
                // A separator is skipped, while at a case change the upper-case letter starts the
                // next word.
                start = i < key.Length && !char.IsLetterOrDigit(key[i]) ? i + 1 : i;
            }

        return false;
    }

    /// <summary>The name without its accents, after canonical decomposition ("criação" becomes "criacao").</summary>
    private static string WithoutAccents(string name)
    {
        // Pure ASCII has no accents to strip, so the normalized copy is spared.
        if (System.Text.Ascii.IsValid(name)) return name;

        var normalized = name.Normalize(System.Text.NormalizationForm.FormD);
        var result = new System.Text.StringBuilder(normalized.Length);
        foreach (var character in normalized)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) != System.Globalization.UnicodeCategory.NonSpacingMark)
                result.Append(character);

        return result.ToString();
    }

    private static bool IsAWordOfTime(ReadOnlySpan<char> word)
        => WordsOfTime.GetAlternateLookup<ReadOnlySpan<char>>().Contains(word);

    /// <summary>
    /// Where the string literal opened at <paramref name="start"/> ends: its closing quote, the line break that cuts it, or the end of the text.
    /// A backslash escapes the character after it.
    /// </summary>
    private static int StringEnd(string text, int start)
    {
        var quote = text[start];
        var index = start + 1;
        while (index < text.Length && text[index] != quote && text[index] != '\n')
            index += text[index] == '\\' && index + 1 < text.Length && text[index + 1] != '\n' ? 2 : 1;

        return index;
    }

    /// <summary>"UTC", "UTC−3" or "UTC+5:30": the zone by its offset alone.</summary>
    private static string ZoneOf(TimeSpan offset)
    {
        if (offset == TimeSpan.Zero) return "UTC";

        // This is the minus sign U+2212, not a hyphen. For example, −3:00 gives "UTC−3" and +5:30
        // gives "UTC+5:30".
        var sign = offset < TimeSpan.Zero ? '−' : '+';
        var magnitude = offset.Duration();
        return magnitude.Minutes == 0
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"UTC{sign}{magnitude.Hours}")
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"UTC{sign}{magnitude.Hours}:{magnitude.Minutes:00}");
    }

    private const int UuidLength = 36;

    /// <summary>The canonical form of a UUID: 36 characters, four hyphens at their place, the rest of hexadecimals.</summary>
    private static bool IsUuid(ReadOnlySpan<char> text)
    {
        if (text.Length != UuidLength) return false;

        for (var i = 0; i < UuidLength; i++)
        {
            // Hyphens at 8, 13, 18 and 23 make the 8-4-4-4-12 groups, and hexadecimals of either
            // case pass.
            bool it = i is 8 or 13 or 18 or 23 ? text[i] == '-' : char.IsAsciiHexDigit(text[i]);
            if (!it) return false;
        }

        return true;
    }

    private static readonly DateTimeOffset GregorianReform = new(1582, 10, 15, 0, 0, 0, TimeSpan.Zero);
    private static readonly long LatestMilliseconds = DateTimeOffset.MaxValue.ToUnixTimeMilliseconds();

    /// <remarks>
    ///     Words that, within a key, mark a moment in time; compared ignoring case.
    /// </remarks>
    private static readonly System.Collections.Frozen.FrozenSet<string> WordsOfTime = System.Collections.Frozen.FrozenSet.ToFrozenSet(new[]
    {
        "time", "timestamp", "ts", "date", "datetime", "at", "on", "epoch",
        "created", "updated", "modified", "deleted", "expires", "expiry", "expiration", "issued", "since", "until", "start", "started", "end", "ended",
        "iat", "exp", "nbf",
        "hora", "horario", "em", "instante", "criacao", "criado", "atualizacao", "atualizado", "validade", "vencimento", "inicio", "fim"
    }, StringComparer.OrdinalIgnoreCase);

    /// <summary>A value with something to tell: what it is and when it happened.</summary>
    /// <remarks>
    ///     <see cref="Instant"/> is <see langword="null"/> for a value with no instant to write.
    /// </remarks>
    private sealed record Value
    {
        public required string Kind    { get; init; }
        public          string? Instant { get; init; }
        public required int    Line    { get; init; }
        public required int    Column  { get; init; }
        public required int    EndColumn { get; init; }
    }

    /// <param name="IsObject">the scope is an object, where a ":" marks the key of its pair.</param>
    /// <param name="Key">the key of the pair being filled.</param>
    private sealed class Scope
    {
        public required bool IsObject { get; init; }
        public          string? Key   { get; set; }
    }

    /// <summary>The values of a text worth a hint: UUIDs in double quotes and epoch numbers under a key of time.</summary>
    private IEnumerable<Value> Values(string text)
    {
        var line     = 1;
        var lineStart = 0;
        // Each "{" or "[" pushes a scope and each "]" or "}" pops one. An extra closer pops
        // nothing, since TryPop fails quietly on an empty stack.
        var scopes   = new Stack<Scope>();
        string? name   = null;

        // The key of the innermost scope: an array takes over the key of the pair that holds it.
        static string? KeyOf(Stack<Scope> scopes) => scopes.TryPeek(out var scope) ? scope.Key : null;

        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (character == '\n')
            {
                line++;
                lineStart = index + 1;
                continue;
            }

            // A quoted string: it names what follows it, and a UUID in double quotes gets its hint.
            if (character is '"' or '\'')
            {
                var end = StringEnd(text, index);
                // name holds the content without its quotes, even for an unclosed literal, so a
                // quoted key before ':' still becomes the key.
                name = text[(index + 1)..end];
                // Only a closed, double-quoted UUID gets a hint. Columns count from 1, and
                // EndColumn is one past the closing quote. For example, a literal opening at
                // column 5 spans 38 characters, so EndColumn is 43.
                if (character == '"' && end < text.Length && text[end] == '"' && IsUuid(name) && this.UuidOf(name) is { } uuid)
                    yield return uuid with { Line = line, Column = index - lineStart + 1, EndColumn = end - lineStart + 2 };

                // Stopping just before a line break lets the next pass count the new line.
                index = end < text.Length && text[end] == '\n' ? end - 1 : end;
                continue;
            }

            if (character is '{')
            {
                scopes.Push(new Scope { IsObject = true });
                name = null; continue;
            }

            if (character is '[')
            {
                // An array inherits the key of its pair, so each number in "times": [ ... ] is
                // judged by that key.
                scopes.Push(new Scope { IsObject = false, Key = KeyOf(scopes) });
                name = null; continue;
            }

            if (character is ']' or '}')
            {
                scopes.TryPop(out _); name = null; continue;
            }

            if (character is ',' or ':')
            {
                if (scopes.TryPeek(out var scope) && scope.IsObject)
                    scope.Key = character == ':' ? name : null;

                name = null; continue;
            }

            // A word: the key of a pair or a bare value (true, null...).
            if (IsOfAWord(character) && !char.IsAsciiDigit(character))
            {
                var cursor = index;
                while (cursor < text.Length && IsOfAWord(text[cursor]))
                    cursor++;
                name  = text[index..cursor];
                index = cursor - 1;
                continue;
            }

            // A digit right after a gluing character, as in "v2" or "1.5", belongs to a longer
            // token and is skipped.
            if (!char.IsAsciiDigit(character) || index > 0 && Glues(text[index - 1])) continue;

            // The whole run of digits, and none glued to a version, a date or an identifier.
            var digitsEnd = index;
            while (digitsEnd < text.Length && char.IsAsciiDigit(text[digitsEnd])) digitsEnd++;

            // For example, under "createdAt" the number 1700000000 has 10 digits and is read as
            // seconds. A run followed by ".", "-" or a letter is skipped.
            if ((digitsEnd == text.Length || !Glues(text[digitsEnd])) && IsOfTime(KeyOf(scopes)) && this.EpochOf(text.AsSpan(index, digitsEnd - index)) is { } stamp)
                yield return stamp with { Line = line, Column = index - lineStart + 1, EndColumn = digitsEnd - lineStart + 1 };

            // name takes the digits, so a numeric key followed by ':' still sets the key.
            name  = text[index..digitsEnd];
            index = digitsEnd - 1;
        }
    }

    /// <summary>The instant <paramref name="digits"/> give as a Unix epoch: 10 digits are seconds, 13 milliseconds; <see langword="null"/> for any other length or a leading zero.</summary>
    private Value? EpochOf(ReadOnlySpan<char> digits)
    {
        // A leading zero is refused, so zero-padded numbers are never read as epochs.
        if (digits.Length is not (10 or 13) || digits[0] == '0') return null;

        // NumberStyles.None accepts digits only. Thirteen digits always fit in a long and stay
        // within the range FromUnixTimeMilliseconds accepts.
        var epoch = long.Parse(digits, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture);
        return digits.Length != 10
            ? this.Hinted(texts["ValueHints_EpochMilliseconds"], DateTimeOffset.FromUnixTimeMilliseconds(epoch))
            : this.Hinted(texts["ValueHints_EpochSeconds"], DateTimeOffset.FromUnixTimeSeconds(epoch));
    }

    /// <summary>The value for an instant: what it is, and the instant written in the viewer's zone.</summary>
    private Value Hinted(string kind, DateTimeOffset instant)
        => new() { Kind = kind, Instant = this.WriteInstant(instant), Line = 0, Column = 0, EndColumn = 0 };
}
