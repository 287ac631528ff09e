/*
 * Exercises three application-side routines on zeroed structs, reading the results back by byte
 * offset through Native. The first is the cursor message handler, which picks a cursor handle and
 * caches it. The others are ClearPendingFrame and the in-memory JPEG destination callbacks. A
 * cursor message has an effect only when the int at offset 148 of the application is nonzero.
 */
using Xunit;
using static Native;

public unsafe class ApplicationTests
{
    /// <summary>
    /// Builds a 7-byte cursor message whose byte 6 carries the cursor type; length can be passed
    /// below 7 to send a too-short message.
    /// </summary>
    private static void Cursor(collaborationApplication* application, byte type, int length = 7)
    {
        byte* message = (byte*)Zeroed(7);
        message[2] = 1;
        message[3] = 44;
        message[6] = type;
        Module1.HandleCursorMessage(application, message, (uint)length);
    }

    [Fact]
    public void CursorMessagePicksAndCachesTheHandle()
    {
        collaborationApplication* application = New<collaborationApplication>();
        // Without a nonzero int at 148 the handler ignores messages, as the next test shows.
        At<int>(application, 148) = 1;

        Cursor(application, 9);
        Assert.Equal(9, At<int>(application, 392));
        Assert.True(null != Read(application, 396));

        // Planting 0x77 in the handle slot shows that a repeat of type 9 keeps the cached handle
        // instead of loading a new one.
        Link(application, 396, (void*)0x77);
        Cursor(application, 9);
        Assert.True((void*)0x77 == Read(application, 396));

        // Type 15 takes its handle from the slot at 404 rather than loading one.
        Link(application, 404, (void*)0x1504);
        Cursor(application, 15);
        Assert.Equal(15, At<int>(application, 392));
        Assert.True((void*)0x1504 == Read(application, 396));

        // Type 25 is not kept: the stored type drops to 0 and the handle no longer comes from 404.
        Cursor(application, 25);
        Assert.Equal(0, At<int>(application, 392));
        Assert.True((void*)0x1504 != Read(application, 396));
    }

    [Fact]
    public void CursorMessageIsIgnoredWhenShortOrNotShown()
    {
        collaborationApplication* application = New<collaborationApplication>();
        // The preset type 3 must survive each ignored message.
        At<int>(application, 392) = 3;
        Cursor(application, 9);
        Assert.Equal(3, At<int>(application, 392));

        At<int>(application, 148) = 1;
        // A 6-byte length and then a null message are both rejected, even with 148 set.
        Cursor(application, 9, 6);
        Module1.HandleCursorMessage(application, null, 7u);
        Assert.Equal(3, At<int>(application, 392));
        Assert.True(null == Read(application, 396));
    }

    [Fact]
    public void ClearPendingFrameFreesAndResets()
    {
        collaborationApplication* application = New<collaborationApplication>();
        // Offset 124 holds an allocated frame pointer that ClearPendingFrame frees. Offsets 128 to
        // 136 hold three ints, and all four slots must come back 0.
        Link(application, 124, Zeroed(256));
        At<int>(application, 128) = 10;
        At<int>(application, 132) = 20;
        At<int>(application, 136) = 30;

        Module1.ClearPendingFrame(application);

        for (int offset = 124; offset <= 136; offset += 4)
        {
            Assert.Equal(0, At<int>(application, offset));
        }
    }

    [Fact]
    public void JpegDestinationTracksTheBuffer()
    {
        jpeg_compress_struct* cinfo = New<jpeg_compress_struct>();
        mem_destination_mgr* destination = New<mem_destination_mgr>();
        // The destination manager hangs off cinfo at 24. At 20 and 24 it holds the buffer start
        // and size, and 28 receives the byte count written.
        Link(cinfo, 24, destination);
        At<int>(destination, 20) = 0x5000;
        At<int>(destination, 24) = 65536;
        At<int>(destination, 28) = 99;

        Module1.InitDestination(cinfo);
        Assert.Equal(0x5000, At<int>(destination, 0));
        Assert.Equal(65536, At<int>(destination, 4));
        // Init rewinds the write pointer at 0 and the free count at 4 to the whole buffer and
        // zeroes the count at 28.
        Assert.Equal(0, At<int>(destination, 28));

        At<int>(destination, 0) = 0x6000;
        At<int>(destination, 4) = 1000;
        Module1.TermDestination(cinfo);
        // Term stores size minus free space, 65536 - 1000 = 64536; the write pointer at 0 plays no
        // part.
        Assert.Equal(64536, At<int>(destination, 28));

        // EmptyOutputBuffer returns 0 and rewinds the pointer and free count to the full buffer
        // again.
        Assert.Equal(0, Module1.EmptyOutputBuffer(cinfo));
        Assert.Equal(0x5000, At<int>(destination, 0));
        Assert.Equal(65536, At<int>(destination, 4));
    }
}
