using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Jalronor.Sdk.Composition;

namespace Jalronor.Sdk.Ui.Components.Terminals;

/// <summary>
/// A real terminal: xterm.js in the browser, an emulator the operator can have open for days and
/// never feel that they left. The renderer does not understand the bytes it is given, it draws
/// them, the process behind it is somewhere else and <see cref="TerminalFeed"/> is the whole of
/// the contract between them.
/// </summary>
/// <remarks>
/// No xterm.css: the look of the terminal belongs to this library, not to the package that
/// happens to be drawing it, so the element is styled here and the rest of that stylesheet is
/// never read.
///
/// Nothing of the emulator is sent for anything that pretends to be a terminal. Scrollback,
/// selection, the cursor, wide characters, line wrapping, a shell that clears the screen and
/// brings it back, the alternate screen of editors and pagers, copy, every single one of those is
/// the emulator's job and doing it again outside is where a terminal breaks. The two things
/// above it are the feed, which the page renders and the session writes to, and the window,
/// because a drawn surface does not know its own size until something asks, and when it changes
/// the session has to be told so the process behind it can be too.
/// </remarks>
public sealed class Terminal : ComponentBase, IAsyncDisposable
{
    internal const string TheModule = "./_content/Jalronor.Sdk.Ui/Components/Terminals/Terminal.js";

    /// <summary>
    /// How much scrolled-off output each one keeps, fixed and not a parameter: a buffer that grew
    /// with what any session did with it would be storage the runtime does not see, and one that
    /// is enough for one build is not enough for the one after it, so it is the same for all of
    /// them.
    /// </summary>
    public const int     Scrollback = 5_000;

    /// <summary>Below this there is nothing on screen at all, and there is nothing to lose by waiting until it is there.</summary>
    internal static readonly TimeSpan WriteInterval = TimeSpan.FromMilliseconds(16);

    /// <summary>How much one <c>Since</c> reads, a write of it is then one JS interop call rather than one per chunk.</summary>
    internal const int WriteLimit = 256 * 1024;

    private readonly Lock                _gate    = new();
    private readonly CancellationTokenSource _leaving = new();

    private ElementReference                     _host;
    private IJSObjectReference?                  _module;
    private DotNetObjectReference<Terminal>?     _self;
    private TerminalFeed?                        _listened;
    private ITimer?                              _waiting;
    private DateTimeOffset                       _sentAt = DateTimeOffset.MinValue;
    private bool                                 _asked;
    private long                                 _written;
    private int                                  _offset;
    private int                                  _feeds;
    private bool                                 _writing;
    private bool                                 _again;
    private bool                                 _disposed;

    /// <summary>
    /// Where the bytes come from and where the keypresses go, the page reads one and writes the
    /// other and has nothing else to know about the session behind either.
    /// </summary>
    [Parameter, EditorRequired]
    public required TerminalFeed Feed
    {
        get;
        set;
    }

    /// <summary>
    /// What a screen reader calls this terminal: a terminal says nothing about itself, the label
    /// is the only thing that tells the operator what this one is, and a surface without one is a
    /// group with nothing in it.
    /// </summary>
    [Parameter, EditorRequired]
    public required string Label
    {
        get;
        set;
    }

    /// <summary>What the operator typed, in the form xterm.js gives it rather than as bytes, so a key it never sent will not reach the session on a guess.</summary>
    [Parameter]
    public EventCallback<string> OnInput
    {
        get;
        set;
    }

    /// <summary>The width and height it is on, at the cell size: a terminal has no way to ask and the program wants to know.</summary>
    [Parameter]
    public EventCallback<TerminalSize> OnResize
    {
        get;
        set;
    }

    [Inject]
    private IJSRuntime  Scripts
    {
        get;
        set;
    } = null!;

    [Inject]
    private Keyboard     Keys
    {
        get;
        set;
    } = null!;

    [Inject]
    private TimeProvider Clock
    {
        get;
        set;
    } = null!;

    [Inject]
    private ThreadPoolWork Work
    {
        get;
        set;
    } = null!;

    /// <summary>Called from the page, js never reads a socket or a stream, the session writes the feed and this relays it.</summary>
    [JSInvokable]
    public Task Typed(string data) => OnInput.InvokeAsync(data);

    /// <summary>Called from the page, both numbers are whole because xterm.js reports it that way and the cell size is an integer.</summary>
    [JSInvokable]
    public Task Resized(int columns, int rows) => OnResize.InvokeAsync(new() { Columns = columns, Rows = rows });

    /// <summary>Takes the keyboard.</summary>
    public async Task FocusAsync()
    {
        // This does nothing until the module has been imported on the first render.
        if (_module is not null) await _module.InvokeVoidAsync("focus", _host);
    }

    public async ValueTask DisposeAsync()
    {
        // This is set first. An import still in flight in OnAfterRenderAsync and an Appended on
        // the feed's thread both check it and stop.
        _disposed = true;

        // Unsubscribing also stops this terminal counting as a reader, so a source held in
        // WaitForRoomAsync by its backlog is let go.
        Listen(null);

        using (_gate.EnterScope())
        {
            _waiting?.Dispose();
            _waiting = null;
        }

        // What the pool is reading, and what it is about to, are not worth the wait once nothing
        // is going to be done with them.
        await _leaving.CancelAsync();

        await ScriptModules.LetGoAsync(_module, "dispose", _host);
        _module = null;

        _self?.Dispose();
        _self = null;
    }

    protected override void OnParametersSet()
    {
        // A new feed is a new process behind the window, so it starts from nothing: what came
        // from the old one is not its output, and what it kept is not here either.
        if (_module is not null && !ReferenceEquals(_listened, Feed))
        {
            _written = 0;
            _offset  = 0;
            // Bumping this makes a write already in flight notice the change after its await. It
            // then starts over against the new feed instead of storing the old offsets.
            _feeds++;
            // The window is cleared before the new feed is read, so this reaches the page before
            // any write of the new feed's bytes.
            _ = _module.InvokeVoidAsync("reset", _host).AsTask();
            Listen(Feed);
            _ = WriteAsync();
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The host element only exists after the first render, and mounting is only ever attempted
        // then.
        if (!firstRender) return;

        var module = await Scripts.InvokeAsync<IJSObjectReference>("import", TheModule);

        // The client went away while it was being fetched, nothing is going to be drawn and
        // nothing else is going to dispose it.
        if (_disposed)
        {
            await ScriptModules.LetGoAsync(module);
            return;
        }

        _module = module;
        _self = DotNetObjectReference.Create(this);

        // What is already in it comes first, so a terminal that had been running before will
        // show what it still has rather than starting the screen from its own top.
        await _module.InvokeVoidAsync("mount", _host, _self, Label, Keys.IsMac, Scrollback);
        // Disposed while it was mounting, the feed has been let go already and is not taken up again.
        if (_disposed) return;
        // Listening starts only after mount has returned, and WriteAsync does nothing until
        // _listened is set, so no bytes reach a terminal the page has not created.
        Listen(Feed);
        await WriteAsync();
    }

    /// <summary>
    /// The feed is ours while there is one, anyone else holding it is not holding the terminal
    /// behind it any more and has to be told.
    /// </summary>
    private void Listen(TerminalFeed? feed)
    {
        if (_listened is not null)
        {
            _listened.Appended -= Appended;
            _listened.ReadsNoMore(this);
        }

        _listened = feed;

        if (feed is not null)
        {
            feed.Reads(this);
            feed.Appended += Appended;
        }
    }

    private void Appended()
    {
        using (_gate.EnterScope())
        {
            // One write at a time and one already on its way, own it.
            if (_asked || _disposed) return;
            // This coalesces writes: while it is set, further appends add nothing and the
            // scheduled write reads everything that arrived. It is cleared as that write starts.
            _asked = true;

            // If the last write started at t, an append at t+10 ms waits 6 ms. The very first
            // write never waits.
            var wait = _sentAt == DateTimeOffset.MinValue
                ? TimeSpan.Zero
                : _sentAt + WriteInterval - Clock.GetUtcNow();

            if (wait > TimeSpan.Zero)
            {
                // There is at most one pending timer, and it fires once. Its callback goes through
                // InvokeAsync onto the component's dispatcher.
                _waiting?.Dispose();
                _waiting = Clock.CreateTimer(_ => _ = InvokeAsync(WriteAsync),
                                             null, wait, Timeout.InfiniteTimeSpan);
                return;
            }
        }

        // Called on the rendering thread, where there is no context to be invoked from, and where
        // waiting on one would take the window with it.
        _ = InvokeAsync(WriteAsync);
    }

    /// <summary>
    /// Reads what this terminal has not had and hands it to the page, and goes back for what
    /// arrived while that was being done: an asynchronous interop call can let through what it
    /// is supposed to exclude, and `_writing` is what stops two of these overlapping.
    /// </summary>
    private async Task WriteAsync()
    {
        // This is cleared before anything else, so an append landing during this write schedules
        // another write rather than being lost.
        using (_gate.EnterScope()) _asked = false;

        if (_module is null || _listened is null || _disposed) return;

        // There is only one writer. A call arriving while the first one awaits sets _again and
        // leaves it to the running loop to make another pass.
        if (_writing)
        {
            _again = true;
            return;
        }

        _writing = true;

        try
        {
            do
            {
                _again = false;

                // This is stamped at the start of every pass, so the 16 ms is measured from when a
                // read begins.
                using (_gate.EnterScope()) _sentAt = Clock.GetUtcNow();

                // The whole of it is copied off the thread the shell is writing on, on the pool,
                // and never on the one that draws the window.
                var feed  = _listened;
                // These are snapshotted before the await, because OnParametersSet can change the
                // fields while the pool is reading.
                var seen  = _feeds;
                var after = _written;
                var part  = _offset;

                var (slice, end) = await Work.RunAsync("terminal feed",
                    _ => (feed.Since(after, part, WriteLimit, out var reached), reached), _leaving.Token);

                if (_disposed) return;

                if (seen != _feeds)
                {
                    // The feed was replaced while this was being read, and what it was asked
                    // about is the old one's output and the old offset into it.
                    _again = true;
                    continue;
                }

                if (slice.Bytes.Length > 0)
                {
                    await _module.InvokeVoidAsync("write", _host, slice.Bytes);

                    // This is checked again after the interop await, for the same reason as before
                    // it.
                    if (seen != _feeds)
                    {
                        _again = true;
                        continue;
                    }

                    _written = slice.Next;
                    _offset  = slice.Offset;
                    // A full 256 KiB read may have left more behind, so another pass follows. A
                    // shorter read has reached the end as it stood.
                    _again  |= slice.Bytes.Length == WriteLimit;

                    // This reports how far this reader has drawn, which is what lets the feed
                    // release a source waiting on its backlog.
                    feed.Wrote(this, end);
                }
            }
            while (_again && !_disposed && _listened is not null);
        }
        catch (JSDisconnectedException)
        {
            // The connection went away, the window does not and never will again, and the writer
            // and the resizer are both gone with it, so the feed is no longer being read at all.
            _listened?.ReadsNoMore(this);
        }
        catch (OperationCanceledException) when (_disposed)
        {
        }
        finally
        {
            // This is cleared on every exit, including the early returns and the caught
            // exceptions, or no later write would ever run.
            _writing = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "terminal");

        // A surface with nothing on it and nobody on it: there is no role that means a terminal
        // and no name from anywhere else, so this one is both.
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-label", Label);
        builder.AddAttribute(4, "b-fqzq055783");
        builder.AddElementReferenceCapture(5, value => _host = value);
        builder.CloseElement();
    }
}
