namespace Jalronor.Sdk.Ui.Components.Editor.Assists;

using System.Buffers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Localization;

/// <summary>The inspections for JSON text: a document that does not read whole, and a key that appears more than once.</summary>
/// <remarks>
/// <para>
/// The reader survives a syntax problem, so a broken document still gives back every key that opened a scope before it, and those are checked for repeats.
/// </para>
/// </remarks>
public sealed class JsonInspections(IStringLocalizer<JsonInspections> texts)
{
    /// <summary>The deepest nesting read.</summary>
    private const int Deepest = 256;

    /// <summary>The inspections in JSON text; a text that does not open an object or an array has none.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="text"/> is null.</exception>
    public IReadOnlyList<CodeProblem> Of(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Only a text opening an object or array after leading whitespace is inspected; a bare
        // value or empty text gives no problems.
        if (text.AsSpan().TrimStart() is not ['{' or '[', ..])
        {
            return [];
        }

        // The reader reports byte positions, so TextPlaces maps them back to characters, lines and
        // columns.
        byte[] utf8 = Encoding.UTF8.GetBytes(text);
        TextPlaces places = new(text, utf8);
        List<CodeProblem> problems = [];

        // Nesting deeper than Deepest stops the reader with a JsonException, reported as an error
        // like any syntax problem.
        Utf8JsonReader reader = new(utf8, new JsonReaderOptions { MaxDepth = Deepest });
        // One entry per open scope: a key set for an object, null for an array, which has no keys.
        Stack<HashSet<string>?> scopes = new();

        try
        {
            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonTokenType.StartObject:
                        // Ordinal, so keys differing only in case are different keys.
                        scopes.Push(new(StringComparer.Ordinal));
                        break;

                    case JsonTokenType.StartArray:
                        scopes.Push(null);
                        break;

                    case JsonTokenType.EndObject or JsonTokenType.EndArray:
                        scopes.Pop();
                        break;

                    case JsonTokenType.PropertyName:
                        (string unescaped, string written) = KeyOf(ref reader);

                        if (scopes.Peek()?.Add(unescaped) is false)
                        {
                            // TokenStartIndex is the opening quote and ValueSpan the raw key, so
                            // adding 2 ends after the closing quote; e.g. "id" at byte 10 spans 10
                            // to 14.
                            int at = (int)reader.TokenStartIndex;
                            problems.Add(places.Problem(
                                CodeProblemSeverity.Warning,
                                texts["JsonInspections_DuplicateKey", written],
                                at,
                                at + reader.ValueSpan.Length + 2));
                        }

                        break;
                }
            }
        }
        catch (JsonException exception)
        {
            // The reader's line and byte are zero-based; missing values fall back to the start of
            // the text.
            int at = places.ByteOf((int)(exception.LineNumber ?? 0), (int)(exception.BytePositionInLine ?? 0));

            // Warnings found before the failure stay; the error spans the one character where
            // reading stopped.
            problems.Add(places.Problem(
                CodeProblemSeverity.Error,
                Error(text, places.CharacterOf(at)),
                at,
                places.NextCharacter(at)));
        }

        return problems;
    }

    private static (string Unescaped, string Written) KeyOf(ref Utf8JsonReader reader)
    {
        try
        {
            // GetString throws InvalidOperationException when the key does not unescape to valid
            // text, such as an escaped lone surrogate.
            string key = reader.GetString()!;
            return (key, key);
        }
        catch (InvalidOperationException)
        {
            // The written bytes are then unescaped by hand, so such a key still takes part in the
            // repeat check.
            string written = Encoding.UTF8.GetString(reader.ValueSpan);
            return (Unescaped(written), written);
        }
    }

    /// <summary>The escapes in JSON text written back as the characters they are.</summary>
    private static string Unescaped(string written)
    {
        StringBuilder text = new(written.Length);

        for (int at = 0; at < written.Length; at++)
        {
            if (written[at] != '\\')
            {
                text.Append(written[at]);
                continue;
            }

            switch (written[++at])
            {
                case 'b':
                    text.Append('\b');
                    break;
                case 'f':
                    text.Append('\f');
                    break;
                case 'n':
                    text.Append('\n');
                    break;
                case 'r':
                    text.Append('\r');
                    break;
                case 't':
                    text.Append('\t');
                    break;
                case 'u':
                    text.Append(Convert.ToChar(int.Parse(
                        written.AsSpan(at + 1, 4),
                        System.Globalization.NumberStyles.AllowHexSpecifier,
                        System.Globalization.CultureInfo.InvariantCulture)));
                    at += 4;
                    break;
                // Covers \", \\ and \/, which stand for the character itself.
                default:
                    text.Append(written[at]);
                    break;
            }
        }

        return text.ToString();
    }

    /// <summary>What a stray character means to say, from how the reader stopped.</summary>
    private string Error(string text, int character)
    {
        int at = character;
        // Skips whitespace so the message names the next character the reader could not take, or
        // the end of the text.
        while (at < text.Length && char.IsWhiteSpace(text[at]))
        {
            at++;
        }

        if (at >= text.Length)
        {
            return texts["JsonInspections_Invalid", texts["JsonInspections_Reason_End"]];
        }

        // A surrogate pair is quoted whole, not as half a character.
        int after = char.IsHighSurrogate(text[at]) && at + 1 < text.Length ? 2 : 1;

        LocalizedString reason = texts["JsonInspections_Reason_Unexpected", text.Substring(at, after)];
        return texts["JsonInspections_InvalidWithRest", reason];
    }

    /// <summary>Where each UTF-8 byte's character is, and which characters open each line.</summary>
    private sealed class TextPlaces
    {
        private readonly string _text;
        private readonly int[] _characterOfByte;
        private readonly List<int> _lineStarts;
        private readonly List<int> _lineByteStarts;

        public TextPlaces(string text, byte[] bytes)
        {
            _text = text;

            // The character each byte belongs to; the last entry is the end of the text.
            _characterOfByte = new int[bytes.Length + 1];

            _lineStarts = [0];
            _lineByteStarts = [0];

            int inBytes = 0;
            for (int at = 0; at < text.Length; at++)
            {
                // A surrogate pair is four UTF-8 bytes; any other single char is counted as the
                // encoder counts it, so positions follow the bytes GetBytes produced.
                int encoded = char.IsHighSurrogate(text[at]) && at + 1 < text.Length && char.IsLowSurrogate(text[at + 1])
                    ? 4
                    : Encoding.UTF8.GetByteCount(text.AsSpan(at, 1));

                for (int taken = 0; taken < encoded && inBytes + taken < bytes.Length; taken++)
                {
                    // Every byte of a character, both halves of a pair included, maps to the
                    // character's first index.
                    _characterOfByte[inBytes + taken] = at;
                }

                if (encoded == 4)
                {
                    // Skips the low surrogate, already counted.
                    at++;
                }

                inBytes += encoded;

                // Lines split on '\n' only, as the reader counts them; "\r\n" ends its line at the
                // '\n'.
                if (text[at] == '\n')
                {
                    _lineStarts.Add(at + 1);
                    _lineByteStarts.Add(inBytes);
                }
            }

            // The byte just past the end maps to the end of the text.
            _characterOfByte[bytes.Length] = text.Length;
        }

        public int CharacterOf(int at) => _characterOfByte[at];

        /// <summary>Where a position in the reader's counting of a line falls in the text's bytes.</summary>
        public int ByteOf(int line, int byteInLine) =>
            Math.Min(_lineByteStarts[Math.Clamp(line, 0, _lineByteStarts.Count - 1)] + byteInLine, _characterOfByte.Length - 1);

        /// <summary>The first byte after the character a byte is part of.</summary>
        /// <remarks>
        /// <para>
        /// At the end of the text, or at a line ending, the problem has nothing to land on past it, so it is left empty rather than set one character off the edge.
        /// </para>
        /// </remarks>
        public int NextCharacter(int at)
        {
            int character = _characterOfByte[at];
            if (character >= _text.Length || _text[character] is '\n' or '\r')
            {
                return at;
            }

            int after = at + 1;
            // E.g. a two-byte character at byte 5 gives 7; the last index, the end of the text, is
            // never passed.
            while (after < _characterOfByte.Length - 1 && _characterOfByte[after] == character)
            {
                after++;
            }

            return after;
        }

        public CodeProblem Problem(CodeProblemSeverity severity, string message, int from, int to)
        {
            (int fromLine, int fromColumn) = Place(_characterOfByte[from]);
            (int toLine, int toColumn) = Place(_characterOfByte[to]);

            return new CodeProblem
            {
                Severity = severity,
                Message = message,
                Line = fromLine,
                Column = fromColumn,
                EndLine = toLine,
                EndColumn = toColumn,
            };
        }

        private (int Line, int Column) Place(int character)
        {
            int line = _lineStarts.BinarySearch(character);
            if (line < 0)
            {
                line = ~line - 1;
            }

            // Lines and columns are one-based, columns in UTF-16 characters.
            return (line + 1, character - _lineStarts[line] + 1);
        }
    }
}
