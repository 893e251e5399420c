/*
 * Turns chart values into text by format: percent, millicores, binary byte units, per-second rates
 * or plain numbers. Each path ends in Grouped, which rounds the magnitude exactly through Rounded,
 * inserts the culture's separators and trims trailing fractional zeros.
 */
using System.Text;
namespace Jalronor.Sdk.Ui.Components.Charts
{
internal static class ChartValueWriter
{
private static readonly string[] Units = ["B", "KiB", "MiB", "GiB", "TiB", "PiB"];

/// <summary>
/// Percent expects a fraction, so 0.125 gives "12.5%". Cores treats 250 as "250m" but 1500 as
/// "1.5", with no suffix.
/// </summary>
public static string Write(double value, ChartValueFormat format, System.Globalization.NumberFormatInfo numbers) => format switch
{
ChartValueFormat.Percent => Grouped(value * 100, 1, numbers) + "%",
ChartValueFormat.Cores => value == 0 ? "0" : Math.Abs(value) < 1000 ? Grouped(value, 0, numbers) + "m" : Grouped(value / 1000, 2, numbers),
ChartValueFormat.Bytes => InBytes(value, numbers),
ChartValueFormat.PerSecond => Grouped(value, 2, numbers) + "/s",
_ => Grouped(value, 2, numbers)
};

private static string InBytes(double value, System.Globalization.NumberFormatInfo numbers)
{
var scaled = Math.Abs(value);

var unit = 0;

// Dividing by 1024 until below it, or at PiB, turns 1536 into "1.5 KiB".
while (scaled >= 1024 && unit < Units.Length - 1)
{
scaled /= 1024;

unit++;
}

return Grouped(Math.Sign(value) * scaled, unit == 0 ? 0 : 1, numbers) + " " + Units[unit];
}
private static string Grouped(double value, int decimals, System.Globalization.NumberFormatInfo numbers)
{

var scaled = Rounded(Math.Abs(value), decimals);

var digits = scaled.ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(decimals + 1, '0');

var whole = digits[..^decimals];

var fraction = digits[^decimals..].TrimEnd('0');

// The sign is dropped when rounding gives zero, so -0.004 at two decimals prints "0".
var text = new StringBuilder(value < 0 && (whole is not "0" || fraction.Length > 0) ? "-" : string.Empty);

for (var index = 0; index < whole.Length; index++)
{
if (index > 0 && (whole.Length - index) % 3 is 0) text.Append(numbers.NumberGroupSeparator);

text.Append(whole[index]);
}

if (fraction.Length > 0) text.Append(numbers.NumberDecimalSeparator).Append(fraction);

return text.ToString();
}
private static System.Numerics.BigInteger Rounded(double magnitude, int decimals)
{
var bits = BitConverter.DoubleToInt64Bits(magnitude);

var exponent = (int)(bits >> 52 & 0x7FF);

var mantissa = bits & 0xFFFFFFFFFFFFFL;

// Subnormals use exponent one without the implicit leading bit.
if (exponent is 0) exponent = 1;
else mantissa |= 1L << 52;

var scaled = new System.Numerics.BigInteger(mantissa) * System.Numerics.BigInteger.Pow(10, decimals);

var exponentOfTwo = exponent - (1023 + 52);

if (exponentOfTwo >= 0) return scaled << exponentOfTwo;

var above = System.Numerics.BigInteger.One << -exponentOfTwo;

// Adding half the divisor before dividing rounds halves up, so 2.5 with no decimals yields 3.
return (scaled * 2 + above) / (above * 2);
}
}
}
