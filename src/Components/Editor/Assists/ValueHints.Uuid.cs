using System.Globalization;

namespace Jalronor.Sdk.Ui.Components.Editor.Assists;

public sealed partial class ValueHints
{
    /// <summary>
    /// The value of a UUID in its canonical form that carries its moment: a version 1 or 6, counting 100 ns since the
    /// Gregorian reform, or a version 7, counting Unix milliseconds; <see langword="null"/> for any other.
    /// </summary>
    private Value? UuidOf(string uuid)
    {
        // Only the variant of RFC 9562 (10xx in the first digit of the fourth group) gives its
        // version digit that meaning.
        if (uuid[19] is not ('8' or '9' or 'a' or 'b' or 'A' or 'B')) return null;

        var hex = uuid.Replace("-", "", StringComparison.Ordinal);
        long Read(int start, int length) => long.Parse(hex.AsSpan(start, length), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);

        switch (hex[12])
        {
            case '1':
                // time_low, time_mid, then time_high after the version digit.
                return Hinted(texts["ValueHints_UuidV1"], GregorianReform.AddTicks(Read(13, 3) << 48 | Read(8, 4) << 32 | Read(0, 8)));
            case '6':
                // The same count as version 1, written from its highest bits down.
                return Hinted(texts["ValueHints_UuidV6"], GregorianReform.AddTicks(Read(0, 8) << 28 | Read(8, 4) << 12 | Read(13, 3)));
            case '7':
                // 48 bits of milliseconds reach past the last instant a DateTimeOffset holds.
                var milliseconds = Read(0, 12);
                return milliseconds > LatestMilliseconds ? null : Hinted(texts["ValueHints_UuidV7"], DateTimeOffset.FromUnixTimeMilliseconds(milliseconds));
            default:
                return null;
        }
    }
}
