using System.Threading;

namespace Jalronor.Sdk.Ui.Components.Terminals;

/// <summary>
/// What a terminal shows and what it says back, with nothing behind it at all: the window cannot
/// tell what is writing to it because it never gets to look.
/// </summary>
/// <remarks>
/// Bytes rather than text, for the same reason everything else in this library keeps to bytes: a
/// terminal writes what it writes, half a character held back until the other half arrives or
/// forever is a thing for the emulator to do, not for somebody's idea of where the characters
/// split to do. What is kept is capped in bytes rather than in a count of what was put in it, one
/// append can be megabytes and a thousand small ones are what a build actually sends, and a
/// process throttled to nothing between them is no excuse to hold on to all of that.
/// </remarks>
public sealed class TerminalFeed
{
    private readonly Lock                          _gate    = new();
    private readonly Queue<(long Seq, byte[] Bytes)>  _kept = new();
    private readonly Dictionary<object, long>     _readers = new();

    private TaskCompletionSource? _room;
    private long                  _last;
    private long                  _size;
    private long                  _written;

    public event Action? Appended;

    /// <summary>What is kept, enough to show the whole of a screen and some of what scrolled off of it.</summary>
    public const int Capacity = 4 * 1024 * 1024;

    /// <summary>
    /// Once the output is this far ahead of a reader, the source waits in
    /// <see cref="WaitForRoomAsync"/> until that reader catches up or stops reading.
    /// </summary>
    public const int Backlog = 512 * 1024;

    /// <summary>Output from somewhere off the window, the same bytes a terminal would have shown had it been there for it.</summary>
    public void Append(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // An empty append takes no sequence number and raises no event.
        if (bytes.Length is 0) return;

        TaskCompletionSource? made;

        using (_gate.EnterScope())
        {
            // Sequence numbers start at 1, so 0 as after means nothing has been read yet.
            _kept.Enqueue((++_last, bytes));
            _size    += bytes.Length;
            _written += bytes.Length;

            // Oldest chunks go first, but the newest always stays, so a single append bigger than
            // Capacity is kept whole. With 3 MiB kept and a 2 MiB append, chunks drop from the
            // front until 4 MiB or less remain.
            while (_size > Capacity && _kept.Count > 1)
                _size -= _kept.Dequeue().Bytes.Length;

            // Dropping raises the floor that lagging readers are measured from, so an append can
            // make room as well as use it.
            made = RoomMade();
        }

        made?.SetResult();
        Appended?.Invoke();
    }

    /// <summary>Returns once what is already behind the oldest reader is far enough back to let more in; the source waits here and not anywhere else.</summary>
    public Task WaitForRoomAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return Task.FromCanceled(cancellationToken);

        Task pending;
        using (_gate.EnterScope())
        {
            if (HasRoom()) return Task.CompletedTask;

            // One waiter is shared by every caller. Its continuations run asynchronously, so
            // SetResult does not run the source inline on an appending or drawing thread.
            _room ??= new(TaskCreationOptions.RunContinuationsAsynchronously);
            pending = _room.Task;
        }

        // Cancelling abandons only this caller's wait, and the shared waiter stays.
        return pending.WaitAsync(cancellationToken);
        }

    /// <summary>
    /// What was appended after <paramref name="after"/>, and what number the last thing carries,
    /// which is what the caller asks with next.
    /// </summary>
    public (byte[] Bytes, long Next) Since(long after)
    {
        byte[][] chunks;
        long     next;

        using (_gate.EnterScope())
        {
            if (_last <= after) return ([], after);

            // A reader behind what was dropped gets everything kept. With seq 7 to 10 kept, after
            // 3 gives all 4 chunks, and after 8 skips two and gives 9 and 10.
            var count = (int)Math.Min(_kept.Count, _last - after);
            var skip  = _kept.Count - count;

            chunks = new byte[count][];
            var i = 0;

            foreach (var (_, bytes) in _kept)
            {
                if (skip > 0) skip--;
                else chunks[i++] = bytes;
            }

            next = _last;
        }

        var total = 0;
        foreach (var chunk in chunks) total += chunk.Length;

        var buffer = GC.AllocateUninitializedArray<byte>(total);
        var at     = 0;

        foreach (var chunk in chunks)
        {
            Buffer.BlockCopy(chunk, 0, buffer, at, chunk.Length);
            at += chunk.Length;
        }

        return (buffer, next);
    }

    /// <summary>
    /// What was appended after <paramref name="after"/> and has not been handed over yet, from
    /// <paramref name="offset"/> in its first chunk, taking at most <paramref name="limit"/>.
    /// </summary>
    /// <remarks>
    /// Offsets rather than a copy of the output: the page asks its interop call for the slice it
    /// means to draw, and a terminal that wrote "everything appended" instead would write the
    /// same million bytes over and over for as long as anything new kept arriving.
    /// </remarks>
    public (byte[] Bytes, long Next, int Offset) Since(long after, int offset, int limit) =>
        Since(after, offset, limit, out _);

    /// <summary>
    /// As <see cref="Since(long, int, int)"/>, and <paramref name="end"/> is how far into the
    /// whole of the output, in bytes, the reader is once it has drawn what it was given.
    /// </summary>
    internal (byte[] Bytes, long Next, int Offset) Since(long after, int offset, int limit, out long end)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfLessThan(limit, 1);

        var pieces = new List<(byte[] Bytes, int Offset, int Count)>();

        var next = after;
        var have = 0;

        using (_gate.EnterScope())
        {
            if (_last <= after)
            {
                end = _written;
                return ([], after, offset);
            }

            var oldest = _last - _kept.Count + 1;

            // A reader behind what was dropped resumes at the start of the oldest kept chunk. The
            // dropped bytes are never handed over.
            if (after + 1 < oldest) { next = oldest - 1; offset = 0; }

            // The oldest of what is kept starts where everything that was dropped before it ended.
            end = _written - _size;

            foreach (var (seq, bytes) in _kept)
            {
                if (seq <= next) { end += bytes.Length; continue; }

                var take = Math.Min(limit - have, bytes.Length - offset);
                // This adds the bytes of this chunk already drawn plus those taken. For a
                // 1000-byte chunk with offset 200 and limit 300, take is 300, end advances by 500,
                // and the next call starts at offset 500.
                end += offset + take;

                pieces.Add((bytes, offset, take));
                have += take;

                // Here next stays at the chunk before this one, so the next call resumes inside
                // it.
                if (offset + take < bytes.Length)
                {
                    offset      += take;
                    break;
                }

                // Past this one whole, whatever is asked for next starts the following one and
                // not partway into it.
                next   = seq;
                offset = 0;

                if (have == limit) break;
            }
        }

        var buffer = GC.AllocateUninitializedArray<byte>(have);
        var at     = 0;

        foreach (var (bytes, from, count) in pieces)
        {
            Buffer.BlockCopy(bytes, from, buffer, at, count);
            at += count;
        }

        return (buffer, next, offset);
    }

    /// <summary>A reader that is being drawn is one that is expected to keep up.</summary>
    internal void Reads(object reader)
    {
        // A new reader counts as being at the oldest kept byte. With 512 KiB or more kept, it
        // holds the source until it has drawn.
        using (_gate.EnterScope()) _readers[reader] = 0;
    }

    internal void Wrote(object reader, long end)
    {
        TaskCompletionSource? made;
        using (_gate.EnterScope())
        {
            if (!_readers.ContainsKey(reader)) return;   // gone while the write was in flight, it no longer needs any room

            _readers[reader] = end;
            made = RoomMade();
        }

        made?.SetResult();
    }

    internal void ReadsNoMore(object reader)
    {
        TaskCompletionSource? made;
        using (_gate.EnterScope())
        {
            _readers.Remove(reader);
            made = RoomMade();
        }

        made?.SetResult();
    }

    private bool HasRoom()
    {
        // This is the count of bytes dropped so far, for example 6 MiB when 10 MiB were written
        // and 4 MiB are kept. A reader behind it is measured from here, since dropped bytes cannot
        // be read anyway.
        var floor = _written - _size;

        foreach (var reached in _readers.Values)
            if (_written - Math.Max(reached, floor) >= Backlog) return false;

        return true;
    }

    /// <summary>Detaches the waiter when there is room to hand it, so a burst of writes cannot release the same one more than once.</summary>
    private TaskCompletionSource? RoomMade()
    {
        if (_room is null || !HasRoom()) return null;

        var made = _room;
        _room = null;
        return made;
    }
}
