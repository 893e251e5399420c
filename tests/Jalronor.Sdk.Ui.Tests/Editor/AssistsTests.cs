/*
 * Tests the JSON assists of the code editor: JsonInspections turns a text into syntax errors and
 * duplicate-key warnings with 1-based line and column spans, ValueHints finds UUIDs and epoch
 * numbers that carry a moment and writes it in the viewer's zone, and ChangedLines lists the lines
 * a new text changed. ValueHints is built by hand, with the localizer from the test services and a
 * clock whose local zone is a fixed offset.
 */
using System.Globalization;
using Jalronor.Sdk.Ui.Components.Editor;
using Jalronor.Sdk.Ui.Components.Editor.Assists;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Jalronor.Sdk.Ui.Tests.Editor;

public class AssistsTests : KitTest
{
    /// <summary>
    /// A clock whose local zone is a custom zone at the given offset with no daylight rules, so a
    /// written instant depends only on that offset.
    /// </summary>
    private sealed class Zoned(TimeSpan offset) : TimeProvider
    {
        public override TimeZoneInfo LocalTimeZone { get; } = TimeZoneInfo.CreateCustomTimeZone("zone", offset, "zone", "zone");
    }

    private ValueHints Hints(TimeSpan offset)
    {
        // With the invariant culture the dates come out in month/day/year order whatever the
        // machine's culture is.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        return new(Services.GetRequiredService<IStringLocalizer<ValueHints>>(), new Zoned(offset));
    }

    private JsonInspections Inspections => Services.GetRequiredService<JsonInspections>();

    [Fact]
    public void ASyntaxErrorIsAnErrorAtItsLineAndColumn()
    {
        var problem = Assert.Single(Inspections.Of("{\n  \"a\": 1,\n  \"b\" 2\n}"));

        Assert.Equal((CodeProblemSeverity.Error, 3, 7, 3, 8), (problem.Severity, problem.Line, problem.Column, problem.EndLine, problem.EndColumn));
        Assert.Equal("Invalid JSON: unexpected \"2\". The rest of the text is not inspected.", problem.Message);
    }

    [Fact]
    public void ATextThatEndsTooEarlyIsAnErrorAtItsEnd()
    {
        var problem = Assert.Single(Inspections.Of("[1, 2"));

        Assert.Equal("Invalid JSON: the text ends too early", problem.Message);
        Assert.Equal((1, 6, 1, 6), (problem.Line, problem.Column, problem.EndLine, problem.EndColumn));
    }

    [Fact]
    public void ARepeatedKeyInTheSameObjectIsAWarningOverTheKey()
    {
        var problems = Inspections.Of("{\"a\": {\"x\": 1}, \"b\": {\"x\": 2}, \"\\u0061\": 3, \"😀\": 1, \"😀\": 2}");

        Assert.Equal(
            [("Duplicate key \"a\"", 1, 32, 40), ("Duplicate key \"😀\"", 1, 54, 58)],
            problems.Select(problem => (problem.Message, problem.Line, problem.Column, problem.EndColumn)));
        Assert.All(problems, problem => Assert.Equal(CodeProblemSeverity.Warning, problem.Severity));
    }

    /// <summary>
    /// An empty text, a lone string and a lone number each give no problems at all.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("\"text\"")]
    [InlineData("42")]
    public void OnlyAnObjectOrAnArrayIsInspected(string text) => Assert.Empty(Inspections.Of(text));

    /// <summary>
    /// The hint names the UUID's version and writes its moment in UTC, as the zone here has no
    /// offset.
    /// </summary>
    [Theory]
    [InlineData("c232ab00-9414-11ec-b3c8-9f6bdeced846", "UUID v1: 02/22/2022 19:22:22 UTC")]
    [InlineData("1ec9414c-232a-6b00-b3c8-9f6bdeced846", "UUID v6: 02/22/2022 19:22:22 UTC")]
    [InlineData("0190b7b0-1d2e-7a3b-8c4d-5e6f70819203", "UUID v7: 07/15/2024 18:38:10 UTC")]
    public void AUuidThatCarriesItsMomentIsHintedWithIt(string uuid, string hint) =>
        Assert.Equal(hint, Assert.Single(Hints(TimeSpan.Zero).Of($"{{\"id\": \"{uuid}\"}}")).Text);

    [Theory]
    [InlineData("550e8400-e29b-41d4-a716-446655440000")]
    [InlineData("0190b7b0-1d2e-7a3b-cc4d-5e6f70819203")]
    [InlineData("ffffffff-ffff-7fff-bfff-ffffffffffff")]
    public void AUuidWithoutAMomentItCanTellIsNotHinted(string uuid) =>
        Assert.Empty(Hints(TimeSpan.Zero).Of($"{{\"id\": \"{uuid}\"}}"));

    [Fact]
    public void EpochNumbersUnderKeysOfTimeAreHintedAsSecondsOrMilliseconds()
    {
        // Only createdAt, expires_on and the array under times give hints, thirteen digits read as
        // milliseconds and ten as seconds; count is not taken as a key of time, and the values
        // under at, end and startDate give none.
        var index = Hints(TimeSpan.Zero).Index("""
            {"createdAt": 1700000000, "expires_on": 1700000000123, "count": 1700000000,
             "times": [1700000000], "at": 0170000000, "end": 1700000000.5, "startDate": 170000000}
            """);

        Assert.Equal(
            [(1, "Epoch seconds: 11/14/2023 22:13:20 UTC"), (1, "Epoch milliseconds: 11/14/2023 22:13:20 UTC"), (2, "Epoch seconds: 11/14/2023 22:13:20 UTC")],
            index.Hints.Select(hint => (hint.Line, hint.Text)));
        Assert.Equal("Epoch seconds", index.At(1, 15)?.Header);
        Assert.Null(index.At(1, 25));
    }

    /// <summary>
    /// The offset is written as hours and minutes after UTC, with the Unicode minus sign for a zone
    /// behind it.
    /// </summary>
    [Theory]
    [InlineData(5.5, "11/15/2023 03:43:20 UTC+5:30")]
    [InlineData(-3, "11/14/2023 19:13:20 UTC\u22123")]
    public void TheInstantIsWrittenInTheViewersZone(double hours, string written) =>
        Assert.Equal(written, Hints(TimeSpan.FromHours(hours)).WriteInstant(DateTimeOffset.FromUnixTimeSeconds(1700000000)));

    [Fact]
    public void TheChangedLinesAreThoseTheNewTextChanged()
    {
        // Line numbers are 1-based lines of the new text: a replaced line counts and an inserted
        // line counts, while removing lines or changing nothing gives none.
        Assert.Equal([2, 4], ChangedLines.Between("a\nb\nc\nd", "a\nB\nc\nD"));
        Assert.Equal([2], ChangedLines.Between("a\nc", "a\nb\nc"));
        Assert.Empty(ChangedLines.Between("a\nb\nc", "a\nc"));
        Assert.Empty(ChangedLines.Between("same", "same"));
    }
}
