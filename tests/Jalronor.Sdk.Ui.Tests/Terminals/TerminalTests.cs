/*
 * Tests the terminal component against a mocked script module and the TerminalFeed it draws from.
 * The feed holds appended byte chunks, trimmed to its Capacity, and is read by chunk index and
 * offset. The terminal mounts, writes what it reads through write, calls reset before a new feed's
 * bytes, and passes typed input and grid size back out. When a Backlog of bytes is not yet
 * written, WaitForRoomAsync stays pending until the write finishes or the terminal is disposed.
 */
using System.Text;
using Jalronor.Sdk.Ui.Components.Terminals;
using static Jalronor.Sdk.Ui.Tests.Editor.CodeEditorTests;

namespace Jalronor.Sdk.Ui.Tests.Terminals;

public class TerminalTests : KitTest
{
    private const string Module = "./_content/Jalronor.Sdk.Ui/Components/Terminals/Terminal.js";

    [Fact]
    public async Task TheFeedIsDrawnAndKeysAndSizeComeBack()
    {
        // Bytes appended before rendering are written first, in a single write call.
        var module = JSInterop.SetupModule(Module);
        var feed = new TerminalFeed();
        feed.Append(Encoding.UTF8.GetBytes("before "));
        string? typed = null;
        TerminalSize? size = null;
        var cut = Render<Terminal>(parameters => parameters
            .Add(terminal => terminal.Feed, feed)
            .Add(terminal => terminal.Label, "Shell")
            .Add(terminal => terminal.OnInput, data => typed = data)
            .Add(terminal => terminal.OnResize, grid => size = grid));

        await Eventually(() => Assert.Single(module.Invocations["write"]));
        feed.Append(Encoding.UTF8.GetBytes("after"));
        await Eventually(() => Assert.Equal(2, module.Invocations["write"].Count));
        await cut.InvokeAsync(() => cut.Instance.Typed("ls\r"));
        await cut.InvokeAsync(() => cut.Instance.Resized(120, 30));

        // Among the mount arguments after the first two, leaving out booleans, come the label and
        // Terminal.Scrollback.
        Assert.Equal(["Shell", Terminal.Scrollback], module.Invocations["mount"].Single().Arguments.Skip(2).Where(argument => argument is not bool));
        Assert.Equal("before after", string.Concat(module.Invocations["write"].Select(call => Encoding.UTF8.GetString((byte[])call.Arguments[1]!))));
        Assert.Equal("ls\r", typed);
        Assert.Equal(new TerminalSize { Columns = 120, Rows = 30 }, size);
    }

    [Fact]
    public async Task ANewFeedClearsTheWindowBeforeItsBytesAreWritten()
    {
        var module = JSInterop.SetupModule(Module);
        // What the script is asked, in the order it is asked.
        var drawn = new List<string>();
        // Each setup appends to drawn, so the list records the order of writes and resets.
        module.SetupVoid("write", call => { drawn.Add(Encoding.UTF8.GetString((byte[])call.Arguments[1]!)); return true; }).SetVoidResult();
        module.SetupVoid("reset", _ => { drawn.Add("reset"); return true; }).SetVoidResult();
        var old = new TerminalFeed();
        old.Append("old"u8.ToArray());
        var cut = Render<Terminal>(parameters => parameters.Add(terminal => terminal.Feed, old).Add(terminal => terminal.Label, "Shell"));
        await Eventually(() => Assert.Single(module.Invocations["write"]));

        var next = new TerminalFeed();
        next.Append("new"u8.ToArray());
        cut.Render(parameters => parameters.Add(terminal => terminal.Feed, next));

        await Eventually(() => Assert.Equal(["old", "reset", "new"], drawn));
    }

    [Fact]
    public void TheFeedKeepsAtMostItsCapacityDroppingTheOldestButNeverTheNewest()
    {
        var feed = new TerminalFeed();
        // Capacity minus 10, then 3, then 20 bytes exceed Capacity by 13, so the first chunk is
        // dropped and 23 bytes remain; Next is 3, the index past the third chunk.
        feed.Append(new byte[TerminalFeed.Capacity - 10]);
        feed.Append([1, 2, 3]);
        feed.Append(new byte[20]);

        // The first chunk no longer fits beside the last, so what is kept starts at the second.
        Assert.Equal(23, feed.Since(0).Bytes.Length);
        Assert.Equal(3, feed.Since(0).Next);

        var big = new TerminalFeed();
        // A single chunk larger than Capacity is kept whole, because it is the newest.
        big.Append(new byte[TerminalFeed.Capacity + 1]);
        Assert.Equal(TerminalFeed.Capacity + 1, big.Since(0).Bytes.Length);
    }

    [Fact]
    public void ReadsResumeWhereTheLastEndedInsideAChunk()
    {
        var feed = new TerminalFeed();
        feed.Append("hello"u8.ToArray());
        feed.Append(" world"u8.ToArray());

        // Each read takes at most its limit and resumes at the chunk and offset the last one
        // returned: 3 bytes of hello, then 5 bytes crossing into the second chunk, then the last
        // 3, ending past both chunks at 2, offset 0.
        var first = feed.Since(0, 0, 3);
        var second = feed.Since(first.Next, first.Offset, 5);
        var rest = feed.Since(second.Next, second.Offset, 100);

        Assert.Equal(["hel", "lo wo", "rld"], new[] { first, second, rest }.Select(read => Encoding.UTF8.GetString(read.Bytes)));
        Assert.Equal((2L, 0), (rest.Next, rest.Offset));
        Assert.Empty(feed.Since(rest.Next, rest.Offset, 100).Bytes);
        // Since with only a chunk index starts at that chunk; index 1 is the second chunk.
        Assert.Equal(" world", Encoding.UTF8.GetString(feed.Since(1).Bytes));
    }

    [Fact]
    public async Task TheSourceWaitsWhileADrawnTerminalIsABacklogBehind()
    {
        var module = JSInterop.SetupModule(Module);
        // The write is set up with no result, so it stays pending until SetVoidResult completes
        // it.
        var written = module.SetupVoid("write", _ => true);
        var feed = new TerminalFeed();
        Render<Terminal>(parameters => parameters.Add(terminal => terminal.Feed, feed).Add(terminal => terminal.Label, "Shell"));
        await Eventually(() => Assert.Single(module.Invocations["mount"]));

        // The write comes only once the terminal reads the feed, so the wait is asked after it.
        feed.Append(new byte[TerminalFeed.Backlog]);
        await Eventually(() => Assert.Single(module.Invocations["write"]));
        var room = feed.WaitForRoomAsync(CancellationToken.None);
        // While the write of a Backlog of bytes is still pending, the wait stays open.
        Assert.False(room.IsCompleted);

        written.SetVoidResult();
        await room.WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task AReaderThatStopsReadingHoldsTheSourceNoLonger()
    {
        var module = JSInterop.SetupModule(Module);
        module.SetupVoid("write", _ => true);
        var feed = new TerminalFeed();
        var cut = Render<Terminal>(parameters => parameters.Add(terminal => terminal.Feed, feed).Add(terminal => terminal.Label, "Shell"));
        await Eventually(() => Assert.Single(module.Invocations["mount"]));
        feed.Append(new byte[TerminalFeed.Backlog]);
        await Eventually(() => Assert.Single(module.Invocations["write"]));
        var room = feed.WaitForRoomAsync(CancellationToken.None);
        Assert.False(room.IsCompleted);

        // Disposing releases the waiting source even though the write never completes, and
        // disposes the script side once.
        await cut.Instance.DisposeAsync();

        await room.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Single(module.Invocations["dispose"]);
    }

    [Fact]
    public async Task ATerminalDisposedWhileMountingDoesNotHoldTheSource()
    {
        var module = JSInterop.SetupModule(Module);
        // Mount stays pending until SetVoidResult, so the terminal is disposed in the middle of
        // mounting.
        var mounted = module.SetupVoid("mount", _ => true);
        var feed = new TerminalFeed();
        var cut = Render<Terminal>(parameters => parameters.Add(terminal => terminal.Feed, feed).Add(terminal => terminal.Label, "Shell"));
        await Eventually(() => Assert.Single(module.Invocations["mount"]));

        await cut.Instance.DisposeAsync();
        mounted.SetVoidResult();
        // What the mount's return goes on to do runs on the renderer, ahead of this.
        await cut.InvokeAsync(() => { });

        feed.Append(new byte[TerminalFeed.Backlog]);
        // A Backlog appended now leaves the wait already complete, so nothing waits on the
        // disposed terminal.
        Assert.True(feed.WaitForRoomAsync(CancellationToken.None).IsCompleted);
    }
}
