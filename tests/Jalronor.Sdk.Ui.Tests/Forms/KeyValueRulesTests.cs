/*
 * Covers the plain-text form of key-value rows, a component that draws nothing and only reports
 * its lifetime, and value equality of search queries. KeyValueBulkText.Write turns rows into
 * lines, and Read parses lines back while taking descriptions and secret rows from the rows that
 * came before, so a round trip loses neither. The line watch type is not public, so it is found
 * through reflection and rendered with parameters passed by name.
 */
using Jalronor.Sdk.Ui.Components.Forms;
using Microsoft.AspNetCore.Components;

namespace Jalronor.Sdk.Ui.Tests.Forms;

public class KeyValueRulesTests : KitTest
{
    /// <summary>
    /// One instance serves both as input and as the expected final row, since records compare by
    /// value.
    /// </summary>
    private static readonly KeyValueRow Secret = new() { Name = "token", Value = "s3", Enabled = true, Secret = true };

    [Fact]
    public void TheTextWrittenReadsBackAsTheRowsWithTheSecretsKeptLast()
    {
        IReadOnlyList<KeyValueRow> rows =
        [
            Secret,
            new() { Name = "Accept", Value = "text/html", Enabled = true, Description = "Media types" },
            new() { Name = "Host", Value = "a:80", Enabled = false },
            new() { Name = "Empty", Value = null, Enabled = true }
        ];

        // Write leaves the secret row out, prefixes the disabled row with //, writes a null value
        // as the name alone and drops descriptions, joining lines with \n.
        var text = KeyValueBulkText.Write(rows);

        Assert.Equal("Accept: text/html\n//Host: a:80\nEmpty", text);
        // Read gives the parsed rows in text order, the empty row coming back with value ""
        // instead of null, with Accept's description taken from the earlier row of that name and
        // the earlier secret row added last.
        Assert.Equal([rows[1], rows[2], rows[3] with { Value = "" }, Secret], KeyValueBulkText.Read(text, rows));
    }

    /// <summary>
    /// Worked cases: a line splits at its first colon, so a: b: c keeps b: c as the value; a
    /// leading // disables the row and is removed before splitting; spaces and \r around name and
    /// value are trimmed; no colon makes the whole line the name; a bare // is an empty disabled
    /// row.
    /// </summary>
    [Theory]
    [InlineData("a: b: c", "a", "b: c", true)]
    [InlineData("  //x :  y  \r", "x", "y", false)]
    [InlineData("name only", "name only", "", true)]
    [InlineData(": lone value", "", "lone value", true)]
    [InlineData("//", "", "", false)]
    public void ALineIsSplitAtItsFirstColonAfterTheMarker(string line, string name, string value, bool enabled)
    {
        // The lines around the case are blank or hold only \r, and each yields no row, so exactly
        // one row comes back.
        var row = Assert.Single(KeyValueBulkText.Read("\n" + line + "\n\r\n", []));

        Assert.Equal(new KeyValueRow { Name = name, Value = value, Enabled = enabled }, row);
    }

    [Fact]
    public void ARowTakesTheDescriptionItsNameFirstHadButNeverASecretOne()
    {
        IReadOnlyList<KeyValueRow> before =
        [
            new() { Name = "token", Value = "1", Enabled = true, Secret = true, Description = "secret note" },
            new() { Name = "a", Value = "1", Enabled = true, Description = "first" },
            new() { Name = "a", Value = "2", Enabled = true, Description = "second" }
        ];

        // Worked example: both a lines take "first" from the first earlier row named a; A gets ""
        // because names match case-sensitively; token gets "" because its earlier row is secret;
        // the secret row, note kept, is added fifth.
        var rows = KeyValueBulkText.Read("a: 3\nA: 4\ntoken: 5\na", before);

        Assert.Equal(["first", "", "", "first", "secret note"], rows.Select(row => row.Description));
    }

    [Fact]
    public async Task ALineWatchDrawsNothingAndTellsOnceDrawnAndOnceGone()
    {
        var drawn = new List<int>();
        var gone = new List<int>();
        var watch = typeof(KeyValueRow).Assembly.GetType("Jalronor.Sdk.Ui.Components.Forms.KeyValueLineWatch")!;
        // The same value must come back through both Drawn and Gone.
        var at = 3;
        var host = Render(builder =>
        {
            builder.OpenComponent(0, watch);
            builder.AddComponentParameter(1, "At", at);
            builder.AddComponentParameter(2, "Drawn", (Func<int, Task>)(line => { drawn.Add(line); return Task.CompletedTask; }));
            builder.AddComponentParameter(3, "Gone", (Action<int>)gone.Add);
            builder.CloseComponent();
        });

        // Rendering the host again still leaves one Drawn call, so it is reported once, not on
        // every render.
        host.Render();

        Assert.Equal("", host.Markup);
        Assert.Equal([3], drawn);
        Assert.Empty(gone);
        // Disposing the rendered components is what raises Gone with the At value.
        await DisposeComponentsAsync();
        Assert.Equal([3], gone);
    }

    /// <summary>
    /// Each case sets one of MatchCase or Regex to a value the default query lacks, so either
    /// option alone makes queries unequal.
    /// </summary>
    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public void AQueryIsTheSameOnlyUnderTheSameOptions(bool matchCase, bool regex)
    {
        var query = new SearchQuery { Text = "a.b" };

        Assert.Equal(query, new SearchQuery { Text = "a.b" });
        Assert.NotEqual(query, query with { MatchCase = matchCase, Regex = regex });
        // Text is compared case-sensitively, whatever the options say.
        Assert.NotEqual(query, query with { Text = "A.B" });
    }
}
