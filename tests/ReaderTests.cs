/*
 * Drives the reader's list and window bookkeeping on a zeroed collaborationReader, building its
 * native linked lists by hand through Native. The send queue is what RemoveQueuedUpdate prunes,
 * and the application queues feed FindApplication, FindApplicationByWindow and
 * HasDesktopApplication. The tracked-window table is tested too. Tests that set
 * Module1.collabReaderInstance reset it to null before they end. The last test only runs callbacks
 * and thread entry points against the engine stubs.
 */
using System.Threading;
using Xunit;
using static Native;

public unsafe class ReaderTests
{
    /// <summary>
    /// Each update is {application id, then the four ints at 16, 20, 32 and 36}. Items get a
    /// 16-byte buffer at 0 and are doubly linked through 72 (previous) and 76 (next). The reader
    /// holds the head at 804 and the tail at 800.
    /// </summary>
    private static send_queue_*[] Queue(collaborationReader* reader, params int[][] updates)
    {
        send_queue_*[] items = new send_queue_*[updates.Length];
        for (int i = 0; i < updates.Length; i++)
        {
            send_queue_* item = items[i] = New<send_queue_>();
            Link(item, 0, Zeroed(16));
            At<byte>(item, 56) = (byte)updates[i][0];
            At<int>(item, 16) = updates[i][1];
            At<int>(item, 20) = updates[i][2];
            At<int>(item, 32) = updates[i][3];
            At<int>(item, 36) = updates[i][4];
            if (i > 0)
            {
                Link(item, 72, items[i - 1]);
                Link(items[i - 1], 76, item);
            }
        }
        Link(reader, 804, items[0]);
        Link(reader, 800, items[updates.Length - 1]);
        return items;
    }

    [Fact]
    public void RemoveQueuedUpdateDropsTheFirstUpdateOfTheApplicationInsideTheRectangle()
    {
        collaborationReader* reader = New<collaborationReader>();
        send_queue_*[] items = Queue(reader, new[] { 2, 150, 150, 100, 100 }, new[] { 1, 150, 150, 100, 100 },
            new[] { 1, 100, 100, 10, 10 }, new[] { 1, 150, 150, 100, 100 });

        // The rectangle at 100,100 sized 200 x 200 covers items 1 to 3 of application 1, yet only
        // item 1, the first match, is unlinked; item 0 belongs to application 2.
        Module1.RemoveQueuedUpdate(reader, 100, 100, 200, 200, 1);

        Assert.True(items[0] == Read(reader, 804));
        Assert.True(items[2] == Read(items[0], 76));
        Assert.True(items[0] == Read(items[2], 72));
        Assert.True(items[3] == Read(items[2], 76));
        Assert.True(items[3] == Read(reader, 800));
    }

    [Fact]
    public void RemoveQueuedUpdateKeepsHeadAndTailRight()
    {
        collaborationReader* reader = New<collaborationReader>();
        send_queue_*[] items = Queue(reader, new[] { 1, 0, 0, 10, 10 }, new[] { 2, 0, 0, 10, 10 }, new[] { 3, 0, 0, 10, 10 });

        // Removing the head moves the head pointer to item 1 and clears its previous link.
        // Removing the tail below does the same at the other end, and removing the last item
        // empties both pointers.
        Module1.RemoveQueuedUpdate(reader, 0, 0, 10, 10, 1);
        Assert.True(items[1] == Read(reader, 804));
        Assert.True(null == Read(items[1], 72));

        Module1.RemoveQueuedUpdate(reader, 0, 0, 10, 10, 3);
        Assert.True(items[1] == Read(reader, 800));
        Assert.True(null == Read(items[1], 76));

        Module1.RemoveQueuedUpdate(reader, 0, 0, 10, 10, 2);
        Assert.True(null == Read(reader, 804));
        Assert.True(null == Read(reader, 800));
    }

    [Fact]
    public void RemoveQueuedUpdateKeepsFlaggedUpdatesAndThoseReachingOutside()
    {
        collaborationReader* reader = New<collaborationReader>();
        send_queue_*[] items = Queue(reader, new[] { 1, 0, 0, 10, 10 }, new[] { 1, 0, 0, 10, 10 },
            new[] { 1, 95, 0, 10, 10 }, new[] { 1, 0, 95, 10, 10 });
        // Item 0 is kept for the nonzero int at 64 and item 1 for byte 12 of its buffer. Items 2
        // and 3 reach 105, past the 100 edge, so nothing is unlinked.
        At<int>(items[0], 64) = 1;
        At<byte>(items[1], 12) = 1;

        Module1.RemoveQueuedUpdate(reader, 0, 0, 100, 100, 1);

        for (int i = 0; i < 3; i++)
        {
            Assert.True(items[i + 1] == Read(items[i], 76));
        }
    }

    /// <summary>
    /// The id sits at 212, the next application at 228 and the handler list head at 4. Each handler
    /// holds its window at 0 and its next handler at 8, and they are pushed in reverse so the list
    /// keeps the argument order.
    /// </summary>
    private static applications_queue_* Application(byte id, applications_queue_* next, params int[] windows)
    {
        applications_queue_* application = New<applications_queue_>();
        At<byte>(application, 212) = id;
        Link(application, 228, next);
        for (int i = windows.Length - 1; i >= 0; i--)
        {
            windows_handlers_* handler = New<windows_handlers_>();
            At<int>(handler, 0) = windows[i];
            Link(handler, 8, Read(application, 4));
            Link(application, 4, handler);
        }
        return application;
    }

    [Fact]
    public void FindApplicationMatchesTheId()
    {
        applications_queue_* second = Application(7, null);
        applications_queue_* first = Application(3, second);

        // The first argument is null here, so lookup by id does not touch a reader.
        Assert.True(second == Module1.FindApplication(null, first, 7));
        Assert.True(null == Module1.FindApplication(null, first, 9));
    }

    [Fact]
    public void FindApplicationByWindowSearchesEveryHandler()
    {
        collaborationReader* reader = New<collaborationReader>();
        At<int>(reader, 5388) = 5;
        applications_queue_* second = Application(2, null, 0x300, 0x400);
        applications_queue_* queue = Application(1, second, 0x100, 0x200);

        Assert.True(second == Module1.FindApplicationByWindow(reader, &queue, (HWND__*)0x400, false));
        Assert.True(null == Module1.FindApplicationByWindow(reader, &queue, (HWND__*)0x500, false));
        // A plain search leaves the int at 5388 of the reader unchanged, whether it finds the
        // window or not.
        Assert.Equal(5, At<int>(reader, 5388));

        // With the last argument true, the search fails while collabReaderInstance is null, though
        // 0x100 is in the first application, and succeeds once it points at the reader.
        Module1.collabReaderInstance = null;
        Assert.True(null == Module1.FindApplicationByWindow(reader, &queue, (HWND__*)0x100, true));
        Assert.Equal(5, At<int>(reader, 5388));
        Module1.collabReaderInstance = reader;
        Assert.True(queue == Module1.FindApplicationByWindow(reader, &queue, (HWND__*)0x100, true));
        // Reset so that later tests start without a reader.
        Module1.collabReaderInstance = null;
    }

    [Fact]
    public void HasDesktopApplicationLooksOnlyAtFirstHandlers()
    {
        collaborationReader* reader = New<collaborationReader>();
        // A 0 window that sits only in a second handler does not count.
        Link(reader, 772, Application(1, null, 0x100, 0));
        Assert.False(Module1.HasDesktopApplication(reader, true));

        // The second application's first handler is 0, which is enough here.
        Link(reader, 772, Application(1, Application(2, null, 0, 0x100), 0x200));
        Assert.True(Module1.HasDesktopApplication(reader, false));
    }

    [Fact]
    public void HasDesktopApplicationGivesUpWhenTheLockIsBusy()
    {
        collaborationReader* reader = New<collaborationReader>();
        Link(reader, 772, Application(1, null, 0));
        var held = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        // The stub lock is a Monitor, which only its owning thread may leave, so a separate thread
        // takes and releases the section at 548, paced by these events.
        var holder = new Thread(() =>
        {
            Module1.EnterCriticalSection((_RTL_CRITICAL_SECTION*)((byte*)reader + 548));
            held.Set();
            release.Wait();
            Module1.LeaveCriticalSection((_RTL_CRITICAL_SECTION*)((byte*)reader + 548));
        });
        holder.Start();
        held.Wait();

        // While the section is held, HasDesktopApplication returns false instead of waiting; once
        // it is released, the lone 0 window makes it true.
        Assert.False(Module1.HasDesktopApplication(reader, false));

        release.Set();
        holder.Join();
        Assert.True(Module1.HasDesktopApplication(reader, false));
    }

    [Fact]
    public void TrackedWindowsFillAndClearTheFirstSlot()
    {
        collaborationReader* reader = New<collaborationReader>();
        // The table holds window pointers from offset 5056.
        HWND__** slots = (HWND__**)((byte*)reader + 5056);
        Module1.AddTrackedWindow(reader, (HWND__*)0x10);
        Module1.AddTrackedWindow(reader, (HWND__*)0x20);
        // A duplicate is stored again in a new slot.
        Module1.AddTrackedWindow(reader, (HWND__*)0x20);

        Module1.RemoveTrackedWindow(reader, (HWND__*)0x20);
        // Removing 0x20 clears only its first slot, and the next add fills that gap first.
        Assert.True(slots[0] == (HWND__*)0x10 && slots[1] == null && slots[2] == (HWND__*)0x20);

        Module1.AddTrackedWindow(reader, (HWND__*)0x30);
        Assert.True(slots[1] == (HWND__*)0x30);
    }

    [Fact]
    public void TrackedWindowsDropThe65thWindow()
    {
        collaborationReader* reader = New<collaborationReader>();
        // The table has 64 slots, so the 65th add is dropped.
        for (int i = 1; i <= 65; i++)
        {
            Module1.AddTrackedWindow(reader, (HWND__*)i);
        }

        HWND__** slots = (HWND__**)((byte*)reader + 5056);
        Assert.True(slots[63] == (HWND__*)64);
        Assert.Equal(0, At<int>(reader, 5056 + 64 * 4));
    }

    [Fact]
    public void CallbacksAndThreadEntriesRunWithAndWithoutAReader()
    {
        collaborationReader* reader = New<collaborationReader>();
        Module1.collabReaderInstance = null;
        // EnumWindowsProc returns 1 with or without a reader, and WinEventProc runs with a null
        // one.
        Assert.Equal(1, Module1.EnumWindowsProc((HWND__*)0x10, 0));
        Module1.WinEventProc(null, 3u, (HWND__*)0x10, 0, 0, 0u, 0u);

        Module1.collabReaderInstance = reader;
        Assert.Equal(1, Module1.EnumWindowsProc((HWND__*)0x10, 0));
        // With the stub engine and CallNextHookEx returning 0, both hook procedures return 0.
        Assert.Equal(0, Module1.FilterHookProc(0, 0u, 0));
        Assert.Equal(0, Module1.ForwardHookProc(0, 0u, 0));
        Module1.WinEventProc(null, 3u, (HWND__*)0x10, 0, 0, 0u, 0u);
        Module1.collabReaderInstance = null;

        // Each thread entry point runs to its end on zeroed structs with the stub engine, and
        // those that return a value give 0.
        Module1.ReaderThreadProc1(reader);
        Module1.ReaderThreadProc2(reader);
        Module1.ReaderThreadProc3(reader);
        Module1.ReaderThreadProc4(reader);
        Module1.ReaderThreadProc5(reader);
        Module1.ReaderThreadProc6(reader);
        collaborationSender* sender = New<collaborationSender>();
        Module1.SenderThreadProc1(sender);
        Module1.SenderThreadProc2(sender);
        Assert.Equal(0u, Module1.SenderThreadProc3(sender));
        collaborationApplication* application = New<collaborationApplication>();
        Assert.Equal(0u, Module1.ApplicationThreadProc1(application));
        Module1.ApplicationThreadProc2(application);
        Module1.WriterThreadProc(New<collaborationWriter>());
    }
}
