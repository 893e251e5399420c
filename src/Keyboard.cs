using System.Runtime.Versioning;
using System.Text;
using Jalronor.Sdk.Ui.Components.Shell;
using Microsoft.AspNetCore.Components.Web;

namespace Jalronor.Sdk.Ui;

/// <summary>Which key the user pressed, on which machine.</summary>
public sealed class Keyboard
{
    private static readonly KeyShortcut DeletesOnTheMac = new() { Key = "Backspace", Command = true };
    private static readonly KeyShortcut DeletesOnWindows = new() { Key = "Delete" };

    /// <summary>Whether the command key is the modifier, or it is control instead.</summary>
    public required bool IsMac { get; init; }

    /// <summary>Whether the code runs in the browser, which keeps some shortcuts.</summary>
    public bool InBrowser { get; init; }

    /// <summary>The notion of this keyboard, for embedded scripts to use.</summary>
    public ScriptKeyboard ForScripts
        => new() { Mac = IsMac, Browser = InBrowser };

    /// <summary>The shortcut for deleting an empty line, which is different per machine.</summary>
    public KeyShortcut DeleteShortcut
        => IsMac
            ? DeletesOnTheMac
            : DeletesOnWindows;

    /// <summary>A keyboard for this machine, guessed at runtime.</summary>
    /// <returns>The keyboard.</returns>
    public static Keyboard OfThisMachine()
    {
        return new Keyboard
        {
            IsMac = OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst() || (OperatingSystem.IsBrowser() && BrowserIsOnTheMac()),
            InBrowser = OperatingSystem.IsBrowser()
        };
    }

    /// <summary>Tests for the delete-the-current-empty-line shortcut, in the current machine's shape.</summary>
    /// <returns><see langword="true"/> for Delete on others, and for Command+Backspace on the Mac; otherwise, <see langword="false"/>.</returns>
    public bool Deletes(KeyboardEventArgs key)
    {
        ArgumentNullException.ThrowIfNull(key);

        if (IsMac)
        {
            return key is { Key: "Backspace", MetaKey: true, ShiftKey: false, AltKey: false, CtrlKey: false };
        }

        return key is { Key: "Delete", ShiftKey: false, AltKey: false, CtrlKey: false, MetaKey: false };
    }

    /// <summary>Tests for Command or Control plus ',', the keys for opening the settings.</summary>
    /// <param name="key">The key the user pressed.</param>
    /// <returns><see langword="true"/> for Command or Control, plus ','; otherwise, <see langword="false"/>.</returns>
    public bool OpensTheSettings(KeyboardEventArgs key)
        => CommandAnd(key, ",");

    /// <summary>Tests for Command or Control plus N, the keys for creating a new file, which differ per browser.</summary>
    /// <param name="key">The key the user pressed.</param>
    /// <returns><see langword="true"/> for Command or Control, plus N; otherwise, <see langword="false"/>.</returns>
    public bool Creates(KeyboardEventArgs key)
        => Presses(key, new KeyShortcut() { Key = "N", Command = true });

    /// <summary>Tests for Command or Control plus O, the keys for opening a file.</summary>
    /// <param name="key">The key the user pressed.</param>
    /// <returns><see langword="true"/> for Command or Control, plus O; otherwise, <see langword="false"/>.</returns>
    public bool Opens(KeyboardEventArgs key)
        => CommandAnd(key, "o");

    /// <summary>Tests for Command or Control plus A, the keys for selecting the whole document.</summary>
    /// <param name="key">The key the user pressed.</param>
    /// <returns><see langword="true"/> for Command or Control, plus A; otherwise, <see langword="false"/>.</returns>
    public bool SelectsAll(KeyboardEventArgs key)
        => CommandAnd(key, "a");

    /// <summary>Tests for Command or Control plus F, the keys for finding within the file.</summary>
    /// <param name="key">The key the user pressed.</param>
    /// <returns><see langword="true"/> for Command or Control, plus F; otherwise, <see langword="false"/>.</returns>
    public bool Finds(KeyboardEventArgs key)
        => CommandAnd(key, "f");

    /// <summary>Tests for Command or Control plus the backslash, the keys for splitting the group to the right.</summary>
    /// <param name="key">The key the user pressed.</param>
    /// <returns><see langword="true"/> for Command or Control, plus the backslash; otherwise, <see langword="false"/>.</returns>
    public bool SplitsRight(KeyboardEventArgs key)
        => CommandAnd(key, "\\");

    /// <summary>Tests for Command or Control plus S, the keys for saving the file.</summary>
    /// <param name="key">The key the user pressed.</param>
    /// <returns><see langword="true"/> for Command or Control, plus S; otherwise, <see langword="false"/>.</returns>
    public bool Saves(KeyboardEventArgs key)
        => CommandAnd(key, "s");

    /// <summary>Tests for Command or Control plus W, the keys for closing the current tab, which differ per browser.</summary>
    /// <param name="key">The key the user pressed.</param>
    /// <returns><see langword="true"/> for Command or Control, plus W; otherwise, <see langword="false"/>.</returns>
    public bool ClosesTheTab(KeyboardEventArgs key)
        => Presses(key, new KeyShortcut() { Key = "W", Command = true });

    /// <summary>Tests for Command or Control plus Q, the keys for quitting.</summary>
    /// <param name="key">The key the user pressed.</param>
    /// <returns><see langword="true"/> for Command or Control, plus Q; otherwise, <see langword="false"/>.</returns>
    public bool Quits(KeyboardEventArgs key)
        => CommandAnd(key, "q");

    /// <summary>Reads which way the user would have a group grow, from the arrow keys, or <c>0</c>.</summary>
    /// <param name="key">The key the user pressed.</param>
    /// <returns><c>-1</c> for the keys that grow the emphasised pane the other way in the vertical groups, <c>1</c> for the other, <c>-1</c> and <c>1</c> respectively in the horizontal groups; otherwise, <c>0</c>.</returns>
    public int GroupStep(KeyboardEventArgs key)
        => GroupStep(key, SplitterOrientation.Vertical);

    /// <summary>Reads which way the user would have a group grow, from the arrow keys, or <c>0</c>.</summary>
    /// <param name="key">The key the user pressed.</param>
    /// <param name="groups">The way the groups split, of which the orientation decides which arrow keys the grow takes.</param>
    /// <returns><c>-1</c> for the keys that grow the emphasised pane towards the start of its axis, <c>1</c> for the other, on that axis; otherwise, <c>0</c>.</returns>
    public int GroupStep(KeyboardEventArgs key, SplitterOrientation groups)
    {
        ArgumentNullException.ThrowIfNull(key);

        var modifiersHeld = IsMac
            ? key is { MetaKey: true, AltKey: true, ShiftKey: false, CtrlKey: false }
            : key is { CtrlKey: true, AltKey: true, ShiftKey: false, MetaKey: false };

        if (!modifiersHeld)
        {
            return 0;
        }

        return key.Key switch
        {
            "ArrowLeft" when groups is SplitterOrientation.Vertical => -1,
            "ArrowRight" when groups is SplitterOrientation.Vertical => 1,
            "ArrowUp" when groups is SplitterOrientation.Horizontal => -1,
            "ArrowDown" when groups is SplitterOrientation.Horizontal => 1,
            _ => 0
        };
    }

    /// <summary>Reads which way the user would have the next tab come about, from Control plus Tab, or <c>0</c>.</summary>
    /// <param name="key">The key the user pressed.</param>
    /// <returns><c>1</c> for Control plus Tab to next, <c>-1</c> for Control plus Shift plus Tab to previous; otherwise, <c>0</c>.</returns>
    public int TabStep(KeyboardEventArgs key)
    {
        ArgumentNullException.ThrowIfNull(key);

        if (key is { Key: "Tab", CtrlKey: true, AltKey: false, MetaKey: false })
        {
            return key.ShiftKey
                ? -1
                : 1;
        }

        return 0;
    }

    /// <summary>Reads which way the user would have the current tab move along its strip, from the page keys, or <c>0</c>.</summary>
    /// <param name="key">The key the user pressed.</param>
    /// <returns><c>1</c> to move it along the strip, <c>-1</c> to move it against it, <c>0</c> otherwise.</returns>
    public int TabMoveStep(KeyboardEventArgs key)
    {
        ArgumentNullException.ThrowIfNull(key);

        if (IsMac)
        {
            return key is { MetaKey: true, ShiftKey: true, CtrlKey: false, AltKey: false } ? key.Key switch
            {
                "ArrowLeft" => -1,
                "ArrowRight" => 1,
                _ => 0
            } : 0;
        }

        return key is { CtrlKey: true, ShiftKey: true, MetaKey: false, AltKey: false } ? key.Key switch
        {
            "PageUp" => -1,
            "PageDown" => 1,
            _ => 0
        } : 0;
    }

    /// <summary>Tests for the maximise-the-current-tab shortcut, which clashes with a desktop window's own.</summary>
    /// <param name="key">The key the user pressed.</param>
    /// <returns><see langword="true"/> for Command or Control plus Shift plus the quote; otherwise, <see langword="false"/>.</returns>
    public bool Maximizes(KeyboardEventArgs key)
    {
        ArgumentNullException.ThrowIfNull(key);

        if (key.Code is "Quote")
        {
            if (IsMac)
            {
                return key is { MetaKey: true, ShiftKey: true, AltKey: false, CtrlKey: false };
            }

            return key is { CtrlKey: true, ShiftKey: true, AltKey: false, MetaKey: false };
        }

        return false;
    }

    /// <summary>Tests for Command or Control plus Shift plus Enter, the keys for splitting the lines, which differ per browser.</summary>
    /// <param name="key">The key the user pressed.</param>
    /// <returns><see langword="true"/> for Command or Control, plus Shift, plus Enter; otherwise, <see langword="false"/>.</returns>
    public bool BreaksTheLine(KeyboardEventArgs key)
        => Presses(key, new KeyShortcut() { Key = "Enter", Command = true, Shift = true });

    /// <summary>Reads which way, if any way at all, the user is stepping between occurrences, off the keyboard.</summary>
    /// <param name="key">The key the user pressed.</param>
    /// <returns><c>1</c> for F3, <c>-1</c> for Shift plus F3; otherwise, <c>0</c>.</returns>
    public int OccurrenceStep(KeyboardEventArgs key)
    {
        ArgumentNullException.ThrowIfNull(key);

        if (key is { Key: "F3", CtrlKey: false, AltKey: false, MetaKey: false })
        {
            return key.ShiftKey
                ? -1
                : 1;
        }

        return 0;
    }

    /// <summary>Whether the command or the control modifier, as it stands at hand, is what guides the group towards another way.</summary>
    /// <param name="command">Whether the command modifier stands at hand.</param>
    /// <param name="control">Whether the control modifier stands at hand.</param>
    /// <returns><see langword="true"/> in the Mac is the command modifier at hand, otherwise the control one; otherwise, <see langword="false"/>.</returns>
    /// <remarks>This is the same reading the editor make of a link, used at a drag, so the two gesture stand at one ground.</remarks>
    public bool OpensAside(bool command, bool control)
    {
        return IsMac
            ? command
            : control;
    }

    /// <summary>Tests how the user was toggling something, by a file or directory, off its click.</summary>
    /// <param name="click">The click the user provided.</param>
    /// <returns>
    ///     In the Mac: <see langword="true"/> for a Command plus click, and <see langword="false"/> otherwise.
    ///     It is advised to click in a file's context menu for the Mac, if it is to be compatible with that machine.
    ///     Anywhere else, it is a Control plus click that is asked for.
    /// </returns>
    public bool Toggles(MouseEventArgs click)
    {
        ArgumentNullException.ThrowIfNull(click);

        if (IsMac)
        {
            return click is { MetaKey: true, CtrlKey: false };
        }

        return click is { CtrlKey: true, MetaKey: false };
    }

    /// <summary>Tests for the keys that ask for a selection's context menu, the way they play on this machine.</summary>
    /// <param name="key">The key the user pressed.</param>
    /// <returns><see langword="true"/> for the Menu key, and for Shift plus F10; otherwise, <see langword="false"/>.</returns>
    public bool OpensTheMenu(KeyboardEventArgs key)
    {
        ArgumentNullException.ThrowIfNull(key);

        return key.Key is "ContextMenu"
            || (key is { Key: "F10", ShiftKey: true });
    }

    /// <summary>Tests whether the shortcut is to be given off, on this machine.</summary>
    /// <param name="key">The key the user pressed.</param>
    /// <param name="shortcut">The test shortcut, given such as on a machine that is neither the Mac, nor Windows.</param>
    /// <returns><see langword="true"/> for the real keys there, which are the test shortcut, but with the command swapped for the Alt plus Shift when in browser and those take the shortcut; otherwise, <see langword="false"/>.</returns>
    public bool Presses(KeyboardEventArgs key, KeyShortcut shortcut)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(shortcut);

        var real = Pressed(shortcut);

        var command = IsMac
            ? key is { CtrlKey: false } && key.MetaKey == real.Command
            : key is { MetaKey: false } && key.CtrlKey == real.Command;

        if (!(command && key.AltKey == real.Alt && key.ShiftKey == real.Shift))
        {
            return false;
        }

        if (real.Alt && IsALetter(real.Key))
        {
            return key.Code == ("Key" + real.Key.ToUpperInvariant());
        }

        return string.Equals(key.Key, real.Key, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The shortcut for the one given off, but only in the browser that would actually take it.</summary>
    /// <param name="shortcut">The shortcut, as the platform gives for itself.</param>
    /// <returns>The real key to test for there.</returns>
    public KeyShortcut Pressed(KeyShortcut shortcut)
    {
        ArgumentNullException.ThrowIfNull(shortcut);

        if (!InBrowser || !TheBrowserKeeps(shortcut))
        {
            return shortcut;
        }

        if (IsMac)
        {
            return shortcut with { Alt = true };
        }

        return shortcut with { Command = false, Alt = true, Shift = true };
    }

    /// <summary>A shortcut in a certain glyphs way, on this machine.</summary>
    /// <param name="shortcut">The shortcut.</param>
    /// <returns>The instructions.</returns>
    public string Write(KeyShortcut shortcut)
    {
        ArgumentNullException.ThrowIfNull(shortcut);
        shortcut = Pressed(shortcut);

        if (IsMac)
        {
            return (shortcut.Alt ? "⌥" : null)
                + (shortcut.Shift ? "⇧" : null)
                + (shortcut.Command ? "⌘" : null)
                + (shortcut.Key == "Enter" ? "↵" : shortcut.Key);
        }

        var written = new StringBuilder();

        foreach (var (enabled, symbol) in new[] { (shortcut.Command, "Ctrl"), (shortcut.Alt, "Alt"), (shortcut.Shift, "Shift") })
        {
            if (enabled)
            {
                written.Append(symbol)
                    .Append('+');
            }
        }

        return written.Append(shortcut.Key)
            .ToString();
    }

    /// <summary>A shortcut in an HTML accessibility standard's way.</summary>
    /// <param name="shortcut">The shortcut.</param>
    /// <returns>The instructions.</returns>
    public string Aria(KeyShortcut shortcut)
    {
        ArgumentNullException.ThrowIfNull(shortcut);
        shortcut = Pressed(shortcut);

        var written = new StringBuilder();

        foreach (var (enabled, symbol) in new[]
        {
            (shortcut.Command && !IsMac, "Control"),
            (shortcut.Alt, "Alt"),
            (shortcut.Shift, "Shift"),
            (shortcut.Command && IsMac, "Meta")
        })
        {
            if (enabled)
            {
                written.Append(symbol)
                    .Append('+');
            }
        }

        return written.Append(shortcut.Key)
            .ToString();
    }

    [SupportedOSPlatform("browser")]
    private static bool BrowserIsOnTheMac()
    {
        using var navigator = global::System.Runtime.InteropServices.JavaScript.JSHost.GlobalThis.GetPropertyAsJSObject("navigator");

        return navigator?.GetPropertyAsString("platform")?.Contains("Mac", StringComparison.Ordinal) is true;
    }

    private bool TheBrowserKeeps(KeyShortcut shortcut)
    {
        if (shortcut is { Command: true, Alt: false, Key: [var letter] })
        {
            return char.ToUpperInvariant(letter) switch
            {
                var upper when "NW".Contains(upper, StringComparison.Ordinal) => true,
                'T' => IsMac,
                _ => false
            };
        }

        return false;
    }

    private static bool IsALetter(string key)
        => key is [var letter] && char.IsAsciiLetter(letter);

    private bool CommandAnd(KeyboardEventArgs key, string letter)
    {
        ArgumentNullException.ThrowIfNull(key);

        if (!string.Equals(key.Key, letter, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (IsMac)
        {
            return key is { MetaKey: true, ShiftKey: false, AltKey: false, CtrlKey: false };
        }

        return key is { CtrlKey: true, ShiftKey: false, AltKey: false, MetaKey: false };
    }
}

/// <summary>Keys, and whichever modifiers is to be found down there.</summary>
public sealed record KeyShortcut
{
    /// <summary>The key that the user presses.</summary>
    public required string Key { get; init; }

    /// <summary>Whether the command key, or control key, is involved.</summary>
    public bool Command { get; init; }

    /// <summary>Whether the shift key is involved.</summary>
    public bool Shift { get; init; }

    /// <summary>Whether the alt key is involved.</summary>
    public bool Alt { get; init; }
}
