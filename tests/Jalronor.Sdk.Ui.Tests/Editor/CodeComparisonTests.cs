/*
 * Renders CodeComparison against the code editor's script module and checks that its compare call
 * carries the before text, the after text, the language name and both labels, and that Compared,
 * NextAsync, PreviousAsync and DisposeAsync lead to OnCompared and to the module calls in that
 * order.
 */
using Jalronor.Sdk.Ui.Components.Editor;

namespace Jalronor.Sdk.Ui.Tests.Editor;

public class CodeComparisonTests : KitTest
{
    [Fact]
    public async Task BeforeAndAfterAreComparedTheChangesCountedAndSteppedThrough()
    {
        var module = JSInterop.SetupModule(CodeEditorTests.Module);
        var compared = -1;
        var cut = Render<CodeComparison>(parameters => parameters
            .Add(comparison => comparison.Before, "a\nb")
            .Add(comparison => comparison.After, "a\nc")
            .Add(comparison => comparison.BeforeLabel, "Saved")
            .Add(comparison => comparison.AfterLabel, "Edited")
            .Add(comparison => comparison.Language, CodeLanguage.Json)
            .Add(comparison => comparison.OnCompared, count => compared = count));

        Assert.Equal(["a\nb", "a\nc", "Json", "Saved", "Edited"], module.Invocations["compare"].Single().Arguments.Skip(1).Take(5));
        // Compared is called with the number of changes, and OnCompared gets that number as it is.
        await cut.InvokeAsync(() => cut.Instance.Compared(1));
        await cut.Instance.NextAsync();
        await cut.Instance.PreviousAsync();
        await cut.Instance.DisposeAsync();

        Assert.Equal(1, compared);
        Assert.Equal(["compare", "nextChange", "previousChange", "uncompare"], module.Invocations.Select(call => call.Identifier));
    }
}
