/*
 * Checks TextField: reported input, input types, password reveal, the digits-only filter,
 * validation tooltips, list completion, errors for invalid settings, and text marks. Dollars
 * builds marks by finding each "$" word with a regex and describing it. Layer reads the marks
 * layer back as text pieces, with each marked span written as [index:text:class]. Script calls are
 * checked on the modules for the TextField and Validation script paths.
 */
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Microsoft.AspNetCore.Components;

namespace Jalronor.Sdk.Ui.Tests.Inputs;

public class TextFieldTests : KitTest
{
    const string Script = "./_content/Jalronor.Sdk.Ui/Primitives/Inputs/TextField.js";
    const string Validation = "./_content/Jalronor.Sdk.Ui/Primitives/Inputs/Validation.js";

    [Fact]
    public void TypedTextIsReported()
    {
        string? typed = null;
        var field = Render<TextField>(p => p.Add(f => f.Label, "Name").Add(f => f.ValueChanged, text => typed = text));

        field.Find("input").Input("Ada");

        Assert.Equal("Ada", typed);
        // Text is the default type.
        Assert.Equal("text", field.Find("input").GetAttribute("type"));
    }

    [Fact]
    public void AnEmailFieldIsTypedSo()
    {
        var field = Render<TextField>(p => p.Add(f => f.Label, "Mail").Add(f => f.Type, TextFieldType.Email));

        Assert.Equal("email", field.Find("input").GetAttribute("type"));
    }

    [Fact]
    public void APasswordIsRevealedByItsButton()
    {
        var field = Render<TextField>(p => p.Add(f => f.Label, "Secret").Add(f => f.Type, TextFieldType.Password).Add(f => f.Value, "hunter2"));
        Assert.Equal("password", field.Find("input").GetAttribute("type"));
        Assert.Equal("Show password", field.Find(".text-field-reveal").GetAttribute("aria-label"));

        // The reveal button switches the input to text and its label to "Hide password".
        field.Find(".text-field-reveal").Click();

        Assert.Equal("text", field.Find("input").GetAttribute("type"));
        Assert.Equal("Hide password", field.Find(".text-field-reveal").GetAttribute("aria-label"));
    }

    [Fact]
    public void ANumberFieldKeepsOnlyDigitsAndAsksTheScriptToKeepLettersOut()
    {
        var module = JSInterop.SetupModule(Script);
        var values = new List<string>();
        var field = Render<TextField>(p => p.Add(f => f.Label, "Count").Add(f => f.Type, TextFieldType.Number).Add(f => f.Value, "12")
            .Add(f => f.ValueChanged, text => values.Add(text)));

        // A number field sets inputmode to numeric and asks the script for digitsOnly.
        Assert.Equal("numeric", field.Find("input").GetAttribute("inputmode"));
        module.VerifyInvoke("digitsOnly");
        // The same digits raise nothing; only ASCII digits are kept.
        field.Find("input").Input("12a");
        // "12a" filters to "12", the current value, so nothing is reported. Spaces, hyphens and
        // the two non-ASCII digits are dropped from the second input, which leaves "123".
        field.Find("input").Input("1 2-3٤５");

        Assert.Equal(["123"], values);
    }

    [Theory]
    [InlineData(false, null, "fit")]
    [InlineData(true, null, "below")]
    [InlineData(false, ValidationPlacement.Above, "above")]
    public void AnErrorIsHeldAsATooltipOnItsSide(bool cell, ValidationPlacement? placement, string side)
    {
        var module = JSInterop.SetupModule(Validation);
        var field = Render<TextField>(p => p.Add(f => f.Label, "Name").Add(f => f.Error, "Too short").Add(f => f.Cell, cell)
            .Add(f => f.ValidationPlacement, placement));

        var tooltip = field.Find(".text-field-validation");
        Assert.Equal("Too short", tooltip.TextContent);
        // The input is described by the tooltip's own id.
        Assert.Equal(tooltip.Id, field.Find("input").GetAttribute("aria-describedby"));
        Assert.Equal(side, module.VerifyInvoke("hold").Arguments[2]);

        // Clearing Error removes the tooltip and calls letGo on the validation script.
        field.Render(p => p.Add(f => f.Error, null));

        Assert.Empty(field.FindAll(".text-field-validation"));
        module.VerifyInvoke("letGo");
    }

    [Fact]
    public void AReadOnlyFieldIsNeverInvalid()
    {
        // ReadOnly takes precedence over Error: no tooltip is shown and aria-invalid is absent.
        var field = Render<TextField>(p => p.Add(f => f.Label, "Name").Add(f => f.ReadOnly, true).Add(f => f.Error, "Wrong"));

        Assert.Empty(field.FindAll(".text-field-validation"));
        Assert.False(field.Find("input").HasAttribute("aria-invalid"));
    }

    [Fact]
    public void AFieldCompletedFromAListNamesItsActiveOption()
    {
        // CompletedFromList makes the input a combobox that controls ListId, names the active
        // option and turns browser autocomplete off.
        var field = Render<TextField>(p => p.Add(f => f.Label, "Find").Add(f => f.CompletedFromList, true)
            .Add(f => f.ListId, "found").Add(f => f.ActiveOptionId, "found-2"));

        var input = field.Find("input");
        Assert.Equal("combobox", input.GetAttribute("role"));
        Assert.Equal("found", input.GetAttribute("aria-controls"));
        Assert.Equal("found-2", input.GetAttribute("aria-activedescendant"));
        Assert.Equal("off", input.GetAttribute("autocomplete"));
    }

    [Theory]
    [InlineData(0, TextFieldType.Text, null, null, true, "one line at least")]
    [InlineData(2, TextFieldType.Email, null, null, true, "takes only Type Text")]
    [InlineData(null, TextFieldType.Text, "inline/browse", null, true, "without an InlineLabel")]
    [InlineData(null, TextFieldType.Text, "inline/browse", "...", true, "a glyph or a text")]
    [InlineData(null, TextFieldType.Text, null, null, false, "only a password")]
    public void AMisconfiguredFieldSaysWhy(int? rows, TextFieldType type, string? icon, string? text, bool revealable, string why)
    {
        var failure = Assert.Throws<InvalidOperationException>(() => Render<TextField>(p => p.Add(f => f.Label, "Odd")
            .Add(f => f.Rows, rows).Add(f => f.Type, type).Add(f => f.InlineIcon, icon).Add(f => f.InlineText, text)
            .Add(f => f.InlineLabel, text is null ? null : "Go").Add(f => f.Revealable, revealable)));

        // The message quotes the field's Label, and the why fragment names the rule that was
        // broken.
        Assert.Contains("'Odd'", failure.Message);
        Assert.Contains(why, failure.Message);
    }

    /// <summary>
    /// Marks each "$" followed by word characters. "$known" is Known and every other match is
    /// Unknown. Describe titles the hint with the marked text and adds one line holding title. A
    /// zero Interval lets marks be found without waiting.
    /// </summary>
    static TextMarks Dollars(string title = "a variable") => new()
    {
        Find = (text, _) => Task.FromResult<IReadOnlyList<TextMark>>(
            System.Text.RegularExpressions.Regex.Matches(text, @"\$\w+")
                .Select(m => new TextMark { Start = m.Index, Length = m.Length, Tone = m.Value == "$known" ? TextMarkTone.Known : TextMarkTone.Unknown })
                .ToList()),
        Describe = (mark, text, _) => Task.FromResult(new TextMarkDescription { Title = text[mark.Start..mark.End], Lines = [new() { Text = title }] }),
        Interval = TimeSpan.Zero
    };

    /// <summary>
    /// A child that is an element with data-mark becomes [index:text:class]; any other node becomes
    /// its text. Empty pieces are dropped, so adjacent marks leave no gap between them.
    /// </summary>
    static string[] Layer(IRenderedComponent<TextField> field) =>
        field.Find(".text-field-marks").ChildNodes.Select(node => node is AngleSharp.Dom.IElement { } span && span.HasAttribute("data-mark")
            ? $"[{span.GetAttribute("data-mark")}:{span.TextContent}:{span.ClassName}]" : node.TextContent).Where(piece => piece.Length > 0).ToArray();

    [Fact]
    public async Task MarksArePaintedUnderTheTextAndDescribedWhereThePointerRests()
    {
        var module = JSInterop.SetupModule(Script);
        var field = Render<TextField>(p => p.Add(f => f.Label, "Expression").Add(f => f.Value, "$known+$x").Add(f => f.Marks, Dollars()));

        // "$known+$x" gives two marks around the plain "+", numbered 0 and 1 in order.
        field.WaitForAssertion(() => Assert.Equal(
            ["[0:$known:text-mark text-mark-known]", "+", "[1:$x:text-mark text-mark-unknown]"], Layer(field)));
        module.VerifyInvoke("marks");

        // Point(1) rests on the second mark. The hint's text reads its title "$x" run together
        // with the line "a variable". Point(-1) then removes the hint.
        await field.InvokeAsync(() => field.Instance.Point(1));

        field.WaitForAssertion(() => Assert.Equal("$xa variable", field.Find(".text-field-mark-hint").TextContent), TimeSpan.FromSeconds(3));
        await field.InvokeAsync(() => field.Instance.Point(-1));
        field.WaitForAssertion(() => Assert.Empty(field.FindAll(".text-field-mark-hint")), TimeSpan.FromSeconds(3));
    }

    [Theory]
    [InlineData("$a", new[] { "[0:$a:text-mark text-mark-unknown]" })]
    [InlineData("x$a$b y", new[] { "x", "[0:$a:text-mark text-mark-unknown]", "[1:$b:text-mark text-mark-unknown]", " y" })]
    [InlineData("no marks", new[] { "no marks" })]
    public void MarksCutTheTextAtTheirEdges(string text, string[] pieces)
    {
        var field = Render<TextField>(p => p.Add(f => f.Label, "Expression").Add(f => f.Value, text).Add(f => f.Marks, Dollars()));

        field.WaitForAssertion(() => Assert.Equal(pieces, Layer(field)));
    }

    [Fact]
    public async Task MarksFollowTheTextTypedBeforeThemUntilTheyAreFoundAgain()
    {
        // A one-minute interval keeps the marks from being found again during the test, so the
        // result shows only how the edit moved them.
        var slow = Dollars() with { Interval = TimeSpan.FromMinutes(1) };
        var field = Render<TextField>(p => p.Add(f => f.Label, "Expression").Add(f => f.Value, "a $x b $y").Add(f => f.Marks, slow));
        // "a $x b $y" splits into four pieces: "a ", $x, " b ", $y.
        field.WaitForAssertion(() => Assert.Equal(4, Layer(field).Length));

        // Typing over the first mark drops it; the second moves with the text.
        await field.Find("input").InputAsync(new ChangeEventArgs { Value = "a $zz b $y" });

        // "$zz", typed over $x, joins the plain text until marks are found again. $y, one
        // character further right, is now mark 0.
        Assert.Equal(["a $zz b ", "[0:$y:text-mark text-mark-unknown]"], Layer(field));
    }

    [Fact]
    public void AFieldSelectedWhenDrawnIsWatchedFor()
    {
        // The renderer is set to interactive WebAssembly before rendering. The script calls below
        // are expected under this renderer.
        SetRendererInfo(new RendererInfo("WebAssembly", true));
        var module = JSInterop.SetupModule(Script);
        var field = Render<TextField>(p => p.Add(f => f.Label, "Name").Add(f => f.SelectsWhenDrawn, true).Add(f => f.SelectsOnFocus, true));

        module.VerifyInvoke("selectWhenDrawn");
        // SelectsWhenDrawn marks the input with data-selects-when-drawn. SelectsOnFocus adds the
        // selectOnFocus call.
        Assert.True(field.Find("input").HasAttribute("data-selects-when-drawn"));
        module.VerifyInvoke("selectOnFocus");
    }
}
