using Jalronor.Sdk.Ui.Components.Shell;
using Jalronor.Sdk.Ui.Theme;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace Jalronor.Sdk.Ui.Tests.Primitives;

public class ServicesTests : KitTest
{
    /// <summary>
    /// There are three machines: a Mac browser, a non-Mac browser, and a desktop host where
    /// InBrowser is left at its default.
    /// </summary>
    private static readonly Keyboard Mac = new() { IsMac = true, InBrowser = true };
    private static readonly Keyboard Windows = new() { IsMac = false, InBrowser = true };
    private static readonly Keyboard Desktop = new() { IsMac = false };

    /// <summary>
    /// Any name other than "mac" or "windows" selects the desktop keyboard.
    /// </summary>
    private static Keyboard Of(string machine) => machine switch { "mac" => Mac, "windows" => Windows, _ => Desktop };

    [Theory]
    // The browser keeps Command+W and Command+N, so they move to Alt (Mac) or Alt+Shift (others).
    [InlineData("mac", "S", true, false, "⌘S", "Meta+S")]
    [InlineData("mac", "W", true, false, "⌥⌘W", "Alt+Meta+W")]
    [InlineData("mac", "Enter", true, true, "⇧⌘↵", "Shift+Meta+Enter")]
    [InlineData("windows", "S", true, false, "Ctrl+S", "Control+S")]
    [InlineData("windows", "N", true, false, "Alt+Shift+N", "Alt+Shift+N")]
    [InlineData("desktop", "W", true, false, "Ctrl+W", "Control+W")]
    [InlineData("desktop", "F3", false, true, "Shift+F3", "Shift+F3")]
    public void AShortcutIsWrittenForItsMachine(string machine, string key, bool command, bool shift, string written, string aria)
    {
        KeyShortcut shortcut = new() { Key = key, Command = command, Shift = shift };

        // Write gives the text a user reads, using symbols on the Mac; Aria gives the
        // aria-keyshortcuts form, with Control and Meta spelled out.
        Assert.Equal(written, Of(machine).Write(shortcut));
        Assert.Equal(aria, Of(machine).Aria(shortcut));
    }

    [Fact]
    public void AShortcutTheBrowserKeepsIsPressedWithItsStandIn()
    {
        KeyShortcut close = new() { Key = "W", Command = true };

        // Alt changes the letter a key writes, so the key's code decides.
        Assert.True(Windows.Presses(new KeyboardEventArgs { Key = "∑", Code = "KeyW", AltKey = true, ShiftKey = true }, close));
        Assert.False(Windows.Presses(new KeyboardEventArgs { Key = "w", Code = "KeyW", CtrlKey = true }, close));
        // On the desktop, Ctrl+W closes the tab by its letter. On the Mac browser, Meta+Alt closes
        // it by code, even though Alt turns the key into "∑".
        Assert.True(Desktop.ClosesTheTab(new KeyboardEventArgs { Key = "w", CtrlKey = true }));
        Assert.True(Mac.ClosesTheTab(new KeyboardEventArgs { Key = "∑", Code = "KeyW", MetaKey = true, AltKey = true }));
    }

    [Fact]
    public void TheGesturesFollowTheMachine()
    {
        KeyboardEventArgs control(string key) => new() { Key = key, CtrlKey = true };
        KeyboardEventArgs command(string key) => new() { Key = key, MetaKey = true };

        // On the Mac, saving takes Meta, not Ctrl. On Windows an upper-case "S" still saves, but
        // adding Shift turns it into something else.
        Assert.True(Mac.Saves(command("s")));
        Assert.False(Mac.Saves(control("s")));
        Assert.True(Windows.Saves(control("S")));
        Assert.False(Windows.Saves(new KeyboardEventArgs { Key = "s", CtrlKey = true, ShiftKey = true }));
        Assert.True(Windows.Finds(control("f")));
        Assert.True(Mac.Deletes(new KeyboardEventArgs { Key = "Backspace", MetaKey = true }));
        Assert.True(Windows.Deletes(new KeyboardEventArgs { Key = "Delete" }));
        // The step methods return -1, 0 or 1. Ctrl+Alt+ArrowDown moves between groups only when
        // Horizontal orientation is passed; with the default it gives 0.
        Assert.Equal(-1, Windows.TabStep(new KeyboardEventArgs { Key = "Tab", CtrlKey = true, ShiftKey = true }));
        Assert.Equal(1, Windows.TabMoveStep(new KeyboardEventArgs { Key = "PageDown", CtrlKey = true, ShiftKey = true }));
        Assert.Equal(-1, Mac.TabMoveStep(new KeyboardEventArgs { Key = "ArrowLeft", MetaKey = true, ShiftKey = true }));
        Assert.Equal(1, Windows.GroupStep(new KeyboardEventArgs { Key = "ArrowDown", CtrlKey = true, AltKey = true }, SplitterOrientation.Horizontal));
        Assert.Equal(0, Windows.GroupStep(new KeyboardEventArgs { Key = "ArrowDown", CtrlKey = true, AltKey = true }));
        Assert.Equal(-1, Desktop.OccurrenceStep(new KeyboardEventArgs { Key = "F3", ShiftKey = true }));
        Assert.True(Desktop.OpensTheMenu(new KeyboardEventArgs { Key = "F10", ShiftKey = true }));
        // Toggling with a click follows the machine: Meta on the Mac, while Ctrl there toggles
        // nothing.
        Assert.True(Mac.Toggles(new MouseEventArgs { MetaKey = true }));
        Assert.False(Mac.Toggles(new MouseEventArgs { CtrlKey = true }));
    }

    [Fact]
    public async Task TheClipboardSaysWhetherItWrote()
    {
        var module = JSInterop.SetupModule("./_content/Jalronor.Sdk.Ui/clipboard.js");
        // The same call succeeds for "copied" and throws a JSException for "refused"; WriteAsync
        // turns that exception into false instead of rethrowing it.
        module.Setup<bool>("writeText", "copied").SetResult(true);
        module.Setup<bool>("writeText", "refused").SetException(new JSException("No clipboard"));
        var clipboard = Services.GetRequiredService<Clipboard>();

        Assert.True(await clipboard.WriteAsync("copied", CancellationToken.None));
        Assert.False(await clipboard.WriteAsync("refused", CancellationToken.None));
    }

    [Fact]
    public void AnObservedStateTellsItsObserversOfAChange()
    {
        // Trace with a case-insensitive comparer: "a" to "b" notifies (1), "B" counts as equal and
        // does not, and the Update that appends "c" notifies (2). A second Dispose is harmless,
        // and "d" is set without notifying, so the count stays 2.
        ObservedState<string> state = new("a", StringComparer.OrdinalIgnoreCase);
        var told = 0;
        var observing = state.Observe(() => told++);

        state.Set("b");
        state.Set("B");
        state.Update(value => value + "c");
        observing.Dispose();
        observing.Dispose();
        state.Set("d");

        Assert.Equal(2, told);
        Assert.Equal("d", state.Value);
    }

    [Fact]
    public void TheLatestQuestionWinsAndIsAskedOnce()
    {
        HandClock clock = new();
        List<string> asked = [], answers = [];
        // The dispatcher argument simply runs the work it is handed, and each answer is recorded.
        SpacedAsk<string> ask = new(clock, TimeSpan.FromMilliseconds(100), screen => screen(), answer => { answers.Add(answer); return Task.CompletedTask; });

        // Both questions arrive within one 100 ms interval. Only the latest is asked once the
        // interval passes; the first is never run.
        ask.Ask(_ => { asked.Add("first"); return Task.FromResult("1"); });
        ask.Ask(_ => { asked.Add("second"); return Task.FromResult("2"); });
        clock.Pass(TimeSpan.FromMilliseconds(100));

        Assert.Equal(["second"], asked);
        Assert.Equal(["2"], answers);
        Assert.False(ask.Pending);
        // With nothing pending, FlushAsync completes at once and asks nothing again.
        Assert.True(ask.FlushAsync().IsCompleted);
        Assert.Equal(["second"], asked);
    }

    [Fact]
    public async Task FlushAsksWhatWaitsAndStopDropsIt()
    {
        HandClock clock = new();
        var asked = 0;
        SpacedAsk<int> ask = new(clock, TimeSpan.FromMilliseconds(100), screen => screen(), _ => Task.CompletedTask);

        // FlushAsync asks the waiting question immediately, so passing the interval afterwards
        // asks nothing more and the count stays 1.
        ask.Ask(_ => Task.FromResult(++asked));
        await ask.FlushAsync();
        clock.Pass(TimeSpan.FromMilliseconds(100));
        Assert.Equal(1, asked);

        ask.Ask(_ => Task.FromResult(++asked));
        Assert.True(ask.Pending);
        // Stop drops the pending question: it is never asked, and Pending is false even after the
        // interval passes.
        ask.Stop();
        clock.Pass(TimeSpan.FromMilliseconds(100));
        Assert.Equal(1, asked);
        Assert.False(ask.Pending);
    }

    [Fact]
    public async Task AReplacedQuestionIsCancelledAndItsAnswerDropped()
    {
        HandClock clock = new();
        List<string> answers = [];
        TaskCompletionSource<string> slow = new();
        CancellationToken first = default;
        SpacedAsk<string> ask = new(clock, TimeSpan.FromMilliseconds(100), screen => screen(), answer => { answers.Add(answer); return Task.CompletedTask; });

        // The first question is running with an unfinished task when NowAsync asks a new one at
        // once. The first token is cancelled, and its late "old" answer is discarded.
        ask.Ask(token => { first = token; return slow.Task; });
        clock.Pass(TimeSpan.FromMilliseconds(100));
        await ask.NowAsync(_ => Task.FromResult("new"));
        slow.SetResult("old");

        Assert.True(first.IsCancellationRequested);
        Assert.Equal(["new"], answers);
    }

    [Fact]
    public async Task ChangesCloseTogetherAreOneSave()
    {
        HandClock clock = new();
        var saved = 0;
        // Trace at a 2 s spacing: the first ask saves without waiting (1), even though only 0.5 s
        // has passed by the assertion. The two asks at 0.5 s merge into one save once the clock
        // reaches 2 s (2). The ask made just before DisposeAsync has been saved by the time it
        // completes (3).
        SpacedSave save = new(clock, TimeSpan.FromSeconds(2), screen => screen(), _ => { saved++; return Task.CompletedTask; });

        await save.AskAsync(CancellationToken.None);
        clock.Pass(TimeSpan.FromSeconds(0.5));
        await save.AskAsync(CancellationToken.None);
        await save.AskAsync(CancellationToken.None);
        Assert.Equal(1, saved);

        clock.Pass(TimeSpan.FromSeconds(1.5));
        Assert.Equal(2, saved);

        await save.AskAsync(CancellationToken.None);
        await save.DisposeAsync();
        Assert.Equal(3, saved);
    }

    [Fact]
    public async Task ASaveOfAValueReadsItWhenItSaves()
    {
        HandClock clock = new();
        var value = 1;
        List<int> written = [];
        // The value is read when the save runs, not when it is asked. The first ask writes 1, the
        // second waits, and after value becomes 2, FlushAsync writes 2.
        var save = SpacedSave.Of(clock, TimeSpan.FromSeconds(1), screen => screen(), () => value, (kept, _) => { lock (written) written.Add(kept); return Task.CompletedTask; });

        await save.AskAsync(CancellationToken.None);
        await save.AskAsync(CancellationToken.None);
        value = 2;
        await save.FlushAsync();

        Assert.Equal([1, 2], written);
    }

    /// <summary>
    /// System appearance and Comfortable density add no class. Appearance classes come first, then
    /// density, separated by spaces.
    /// </summary>
    [Theory]
    [InlineData(ThemeAppearance.System, ThemeDensity.Comfortable, "")]
    [InlineData(ThemeAppearance.Dark, ThemeDensity.Comfortable, "theme-dark")]
    [InlineData(ThemeAppearance.LightWithLightHeader, ThemeDensity.Comfortable, "theme-light theme-light-header")]
    [InlineData(ThemeAppearance.System, ThemeDensity.Compact, "density-compact")]
    [InlineData(ThemeAppearance.Light, ThemeDensity.Compact, "theme-light density-compact")]
    [InlineData(ThemeAppearance.LightWithLightHeader, ThemeDensity.Compact, "theme-light theme-light-header density-compact")]
    public void ThePageClassesNameTheAppearanceAndTheDensity(ThemeAppearance appearance, ThemeDensity density, string classes)
        => Assert.Equal(classes, ThemeClasses.For(appearance, density));

    [Fact]
    public void AnUnknownAppearanceOrDensityIsRefused()
    {
        // Enum values outside the defined members are refused, for the appearance and for the
        // density alike.
        Assert.Throws<ArgumentOutOfRangeException>(() => ThemeClasses.For((ThemeAppearance)9, ThemeDensity.Compact));
        Assert.Throws<ArgumentOutOfRangeException>(() => ThemeClasses.For(ThemeAppearance.Light, (ThemeDensity)9));
    }
}
