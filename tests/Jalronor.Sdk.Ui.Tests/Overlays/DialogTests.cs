/*
 * Exercises Dialog, its in-memory IDialogSizes store, DialogGroup and NameDialog against a stubbed
 * Dialog.js module that answers attach and measure with fixed sizes. Tests drive the components by
 * key events, clicks or public handlers called through InvokeAsync, then read the script calls,
 * the section's style and the callbacks. NameDialog tests put a HandClock in as TimeProvider, so
 * the validation pause moves only when the test passes time.
 */
using Jalronor.Sdk.Ui.Components.Forms;
using Jalronor.Sdk.Ui.Components.Overlays;
using Jalronor.Sdk.Ui.Primitives.Actions;
using Jalronor.Sdk.Ui.Primitives.Feedback;
using Jalronor.Sdk.Ui.Primitives.Inputs;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace Jalronor.Sdk.Ui.Tests.Overlays;

public class DialogTests : KitTest
{
    private const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Overlays/Dialog.js";

    private readonly BunitJSModuleInterop _module;

    public DialogTests()
    {
        _module = JSInterop.SetupModule(TheModule);
        // attach answers with 1000 by 800, which the size tests treat as the window: nine tenths
        // of 1000 gives the 900 width cap.
        _module.Setup<int[]?>("attach", _ => true).SetResult([1000, 800]);
        // measure answers with the panel's drawn size, 400 by 300, from which the first keyboard
        // step starts.
        _module.Setup<int[]?>("measure", _ => true).SetResult([400, 300]);
    }

    /// <summary>
    /// A SizeKey makes the dialog resizable and kept in IDialogSizes, and a drag is clamped to no
    /// less than 200 by 100.
    /// </summary>
    private IRenderedComponent<Dialog> Sized(string key = "sized") => Render<Dialog>(parameters => parameters
        .Add(dialog => dialog.Title, "Sized")
        .Add(dialog => dialog.SizeKey, key)
        .Add(dialog => dialog.MinimumWidth, 200)
        .Add(dialog => dialog.MinimumHeight, 100));

    [Fact]
    public async Task ADialogIsHeldModalAndAnsweredByEscapeAClickOutsideOrItsScriptsSubmit()
    {
        var answers = new List<string>();
        var dialog = Render<Dialog>(parameters => parameters
            .Add(dialog => dialog.Title, "Settings")
            .Add(dialog => dialog.CancelledByAClickOutside, true)
            .Add(dialog => dialog.OnCancel, () => answers.Add("cancel"))
            .Add(dialog => dialog.OnSubmit, () => answers.Add("submit"))
            .Add(dialog => dialog.OnHeld, () => answers.Add("held"))
            .Add(dialog => dialog.OnHelp, () => answers.Add("help")));

        var section = dialog.Find("section[role=dialog]");
        Assert.Equal("Settings", dialog.Find("#" + section.GetAttribute("aria-labelledby")).TextContent);
        // The dialog is held through one hold call on the section's id, and OnHeld fires before
        // any answer.
        var hold = Assert.Single(_module.Invocations, invocation => invocation.Identifier == "hold");
        Assert.Equal(section.Id, hold.Arguments[1]);
        Assert.Equal("Help", dialog.FindComponent<Help>().Instance.Label);

        // Escape on the backdrop cancels, and the scrim click cancels only because
        // CancelledByAClickOutside is set. SubmitAsync is then called directly, as the script's
        // submit would.
        dialog.Find(".dialog-backdrop").KeyDown(new KeyboardEventArgs { Key = "Escape" });
        dialog.Find(".dialog-scrim").Click();
        await dialog.InvokeAsync(dialog.Instance.SubmitAsync);

        Assert.Equal(["held", "cancel", "cancel", "submit"], answers);
        await DisposeComponentsAsync();
        Assert.Contains(_module.Invocations, invocation => invocation.Identifier == "release" && Equals(invocation.Arguments[0], section.Id));
    }

    [Fact]
    public async Task ASizeGivenByKeysOrGripsIsFittedKeptAndReadTheNextTime()
    {
        var dialog = Sized();
        // attach gets 90 as its fifth argument, the same nine tenths that caps a drag below.
        Assert.Contains(_module.Invocations, invocation => invocation.Identifier == "attach" && (int)invocation.Arguments[4]! == 90);
        Assert.Equal(3, dialog.FindAll(".dialog-grip").Count);

        // The first step starts from the size the panel is drawn at.
        dialog.Find(".dialog-backdrop").KeyDown(new KeyboardEventArgs { Key = "ArrowRight", AltKey = true, ShiftKey = true });
        // Alt+Shift+ArrowRight widens the measured 400 by 16 to 416 and keeps the measured height
        // of 300.
        Assert.Contains("width: 416px; height: 300px", dialog.Find("section").GetAttribute("style"));

        // A drag is kept within the minimum and nine tenths of the window.
        await dialog.InvokeAsync(() => dialog.Instance.ResizedAsync(5000, 50));
        // A width of 5000 is cut to 900, nine tenths of the 1000-wide window, and a height of 50
        // is raised to the minimum of 100.
        Assert.Contains("width: 900px; height: 100px", dialog.Find("section").GetAttribute("style"));

        var sizes = Services.GetRequiredService<IDialogSizes>();
        // The size is stored asynchronously, so the read is retried. A second dialog with the same
        // key then opens at 900.
        dialog.WaitForAssertion(() => Assert.Equal(new DialogSize { Width = 900, Height = 100 }, sizes.ReadAsync("sized").AsTask().Result));
        Assert.Contains("width: 900px", Sized().Find("section").GetAttribute("style"));

        // RestoredAsync drops the explicit width from the style and forgets the size kept for the
        // key.
        await dialog.InvokeAsync(dialog.Instance.RestoredAsync);
        Assert.DoesNotContain(" width:", dialog.Find("section").GetAttribute("style"));
        dialog.WaitForAssertion(() => Assert.Null(sizes.ReadAsync("sized").AsTask().Result));
    }

    [Fact]
    public async Task AWindowThatShrinksFitsTheSizeAndADialogWithoutAKeyIsNotResized()
    {
        var dialog = Sized("shrinks");
        // 800 by 600 fits inside nine tenths of the 1000 by 800 window. The window then measures
        // 500 by 1000, so the width cap falls to 450, while 600 still fits under the new height
        // cap of 900.
        await dialog.InvokeAsync(() => dialog.Instance.ResizedAsync(800, 600));
        await dialog.InvokeAsync(() => dialog.Instance.WindowMeasuredAsync(500, 1000));

        // Without a SizeKey, neither a drag nor the keyboard step changes the style, which keeps
        // only the given Width, and no grips are drawn.
        var plain = Render<Dialog>(parameters => parameters.Add(dialog => dialog.Title, "Plain").Add(dialog => dialog.Width, "30em"));
        await plain.InvokeAsync(() => plain.Instance.ResizedAsync(800, 600));
        plain.Find(".dialog-backdrop").KeyDown(new KeyboardEventArgs { Key = "ArrowRight", AltKey = true, ShiftKey = true });

        dialog.WaitForAssertion(() => Assert.Contains("width: 450px; height: 600px", dialog.Find("section").GetAttribute("style")));
        Assert.Equal("width: 30em", plain.Find("section").GetAttribute("style"));
        Assert.Empty(plain.FindAll(".dialog-grip"));
    }

    [Fact]
    public async Task TheSizesInMemoryAreKeptByOrdinalKeyUntilForgotten()
    {
        // Keys are compared ordinally, so Key and key are different entries, and forgetting a key
        // never kept does not throw.
        var sizes = Services.GetRequiredService<IDialogSizes>();
        await sizes.KeepAsync("Key", new DialogSize { Width = 1, Height = 2 });

        Assert.Equal(new DialogSize { Width = 1, Height = 2 }, await sizes.ReadAsync("Key"));
        Assert.Null(await sizes.ReadAsync("key"));
        await sizes.ForgetAsync("Key");
        await sizes.ForgetAsync("never");
        Assert.Null(await sizes.ReadAsync("Key"));
    }

    [Fact]
    public void AnExpandableGroupAsksToOpenAndShowsItsFieldsOnlyWhenOpen()
    {
        // Clicking the toggle only reports the wish through ExpandedChanged; the child fields
        // appear once the host sets Expanded.
        var asked = new List<bool>();
        var group = Render<DialogGroup>(parameters => parameters
            .Add(group => group.Title, "Advanced")
            .Add(group => group.Expandable, true)
            .Add(group => group.ExpandedChanged, expanded => asked.Add(expanded))
            .AddChildContent("<input id=inner />"));

        Assert.Empty(group.FindAll("#inner"));
        group.Find(".dialog-group-toggle").Click();
        Assert.Equal([true], asked);

        group.Render(parameters => parameters.Add(group => group.Expanded, true));
        Assert.NotNull(group.Find("#inner"));
        Assert.Equal("true", group.Find(".dialog-group-toggle").GetAttribute("aria-expanded"));
    }

    private (IRenderedComponent<NameDialog> Dialog, HandClock Clock, List<string> Asked) Named(
        Action<ComponentParameterCollectionBuilder<NameDialog>> more)
    {
        // The HandClock is registered before the first render, so the dialog's validation pause
        // runs on time the test advances.
        var clock = new HandClock();
        Services.AddSingleton<TimeProvider>(clock);
        var asked = new List<string>();
        var dialog = Render<NameDialog>(parameters =>
        {
            parameters.Add(dialog => dialog.Title, "New").Add(dialog => dialog.Label, "Name")
                .Add(dialog => dialog.Validate, (name, _) =>
                {
                    // Each name Validate is asked about is recorded under a lock, because the test
                    // reads the same list.
                    lock (asked) asked.Add(name);
                    // A name with a space is refused with an error text, and null means the name
                    // is valid.
                    return Task.FromResult(name.Contains(' ') ? "No spaces" : null);
                });
            more(parameters);
        });
        return (dialog, clock, asked);
    }

    /// <summary>
    /// Typing is simulated by handing the TextField's ValueChanged the whole new text.
    /// </summary>
    private static Task WriteAsync(IRenderedComponent<NameDialog> dialog, string name) =>
        dialog.InvokeAsync(() => dialog.FindComponent<TextField>().Instance.ValueChanged.InvokeAsync(name));

    private static Button Submit(IRenderedComponent<NameDialog> dialog) =>
        dialog.FindComponents<Button>().Single(button => button.Instance.Variant == ButtonVariant.Primary).Instance;

    [Fact]
    public async Task ANameIsValidatedAfterThePauseAndSubmittedTrimmed()
    {
        var submitted = new List<string>();
        var (dialog, clock, asked) = Named(parameters => parameters
            .Add(dialog => dialog.Suggestion, "untitled")
            .Add(dialog => dialog.OnSubmit, name => submitted.Add(name)));
        // The suggestion is validated right after the first render, without waiting for the pause.
        dialog.WaitForAssertion(() => Assert.Equal(["untitled"], asked));
        Assert.Equal("OK", Submit(dialog).Label);

        await WriteAsync(dialog, "a");
        await WriteAsync(dialog, "a b");
        // Two edits within the pause validate only the last one: at 299 ms nothing is asked, at
        // 300 ms "a b" is asked, and "a" never is.
        clock.Pass(TimeSpan.FromMilliseconds(299));
        Assert.Equal(["untitled"], asked);
        clock.Pass(TimeSpan.FromMilliseconds(1));
        dialog.WaitForAssertion(() => Assert.Equal("No spaces", dialog.FindComponent<TextField>().Instance.Error));
        Assert.Equal(["untitled", "a b"], asked);
        Assert.True(Submit(dialog).Disabled);

        // Submitting asks at once what still waits, and offers the name only once it is valid.
        await WriteAsync(dialog, " ab ");
        // On submit, the padded text is validated at once and handed over trimmed as "ab".
        await dialog.InvokeAsync(() => dialog.FindComponent<Dialog>().Instance.SubmitAsync());
        dialog.WaitForAssertion(() => Assert.Equal(["ab"], submitted));
    }

    [Fact]
    public async Task ARenameToTheSameNameIsBlockedAndARefusalShowsUntilTheNameIsEdited()
    {
        // A Value of old disables submitting, and padding it with spaces still counts as the same
        // name.
        var (dialog, _, _) = Named(parameters => parameters.Add(dialog => dialog.Value, "old"));
        dialog.WaitForAssertion(() => Assert.True(Submit(dialog).Disabled));
        await WriteAsync(dialog, " old ");
        Assert.True(Submit(dialog).Disabled);

        // Refusal shows as the field's error and is cleared by the next edit.
        dialog.Render(parameters => parameters.Add(dialog => dialog.Refusal, "Taken"));
        Assert.Equal("Taken", dialog.FindComponent<TextField>().Instance.Error);
        await WriteAsync(dialog, "new");
        Assert.Null(dialog.FindComponent<TextField>().Instance.Error);

        // Busy, every control is stopped and a cancel does nothing.
        var cancelled = 0;
        // While Busy, the single Button found is disabled, the field is read-only, and Escape does
        // not reach OnCancel.
        dialog.Render(parameters => parameters.Add(dialog => dialog.Busy, true).Add(dialog => dialog.OnCancel, () => cancelled++));
        Assert.True(dialog.FindComponents<Button>().Single().Instance.Disabled);
        Assert.True(dialog.FindComponent<TextField>().Instance.ReadOnly);
        dialog.Find(".dialog-backdrop").KeyDown(new KeyboardEventArgs { Key = "Escape" });
        Assert.Equal(0, cancelled);
        // Leaving busy shows the Refusal parameter, still Taken, once more, even though the name
        // was edited.
        dialog.Render(parameters => parameters.Add(dialog => dialog.Busy, false));
        Assert.Equal("Taken", dialog.FindComponent<TextField>().Instance.Error);
    }
}
