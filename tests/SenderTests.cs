/*
 * Tests the sender and writer on zeroed structs filled by byte offset. It covers screen size taken
 * from the application list, the two callback slots, and the timer and buffer entry points. It
 * also covers lookup in the pending and sent message lists.
 */
using Xunit;
using static Native;

public unsafe class SenderTests
{
    /// <summary>
    /// The width sits at 232, the height at 236 and the next application at 16; the sender holds
    /// the list head at 84.
    /// </summary>
    private static collaborationApplication* Application(int width, int height, collaborationApplication* next)
    {
        collaborationApplication* application = New<collaborationApplication>();
        At<int>(application, 232) = width;
        At<int>(application, 236) = height;
        Link(application, 16, next);
        return application;
    }

    [Fact]
    public void UpdateScreenSizeTakesTheLargestWidthAndHeight()
    {
        collaborationSender* sender = New<collaborationSender>();
        Link(sender, 84, Application(800, 300, Application(600, 700, null)));

        // Width and height are maxed separately, 800 from the first application and 700 from the
        // second.
        Module1.UpdateScreenSize(sender, true, false);

        Assert.Equal(800, Module1.GetScreenWidth(sender));
        Assert.Equal(700, Module1.GetScreenHeight(sender));
    }

    [Fact]
    public void UpdateScreenSizeWithoutApplicationsKeepsTheSize()
    {
        collaborationSender* sender = New<collaborationSender>();
        Module1.SetScreenWidth(sender, 1024);
        Module1.SetScreenHeight(sender, 768);

        // With an empty list, the size set earlier, 1024 x 768, stays.
        Module1.UpdateScreenSize(sender, false, false);

        Assert.Equal(1024, Module1.GetScreenWidth(sender));
        Assert.Equal(768, Module1.GetScreenHeight(sender));
    }

    [Fact]
    public void WriterKeepsBothCallbacksAndHandlesABuffer()
    {
        collaborationWriter* writer = New<collaborationWriter>();
        Module1.SetSenderCallback(writer, (collabCallbackInterface*)0x100);
        Module1.SetConferenceCallback(writer, (collabCallbackInterface*)0x200);
        // The sender callback lands at 28 and the conference callback at 32.
        Assert.True((void*)0x100 == Read(writer, 28));
        Assert.True((void*)0x200 == Read(writer, 32));

        collaborationSender* sender = New<collaborationSender>();
        // The writer's sender at 3232 gets a second sender linked at its 20 before WriterTimerProc
        // runs.
        Link(sender, 20, New<collaborationSender>());
        Link(writer, 3232, sender);
        Module1.WriterTimerProc(writer, 1);

        // With the stub engine, a zeroed 64-byte buffer from a zeroed address still returns true.
        Assert.True(Module1.HandleBuffer(writer, (byte*)Zeroed(64), 64, New<sockaddr_storage>(), false));
    }

    /// <summary>
    /// The session byte sits at 17, the sequence byte at 16 and the next message at 12.
    /// </summary>
    private static InfoMessage* Message(byte session, byte seq, InfoMessage* next)
    {
        InfoMessage* message = New<InfoMessage>();
        At<byte>(message, 17) = session;
        At<byte>(message, 16) = seq;
        Link(message, 12, next);
        return message;
    }

    [Fact]
    public void MessageLookupNeedsBothBytesInItsOwnList()
    {
        collaborationSender* sender = New<collaborationSender>();
        InfoMessage* wanted = Message(4, 9, null);
        // The pending list at 632 holds (4,1), (2,9) and (4,9); the sent list at 644 holds (5,5).
        Link(sender, 632, Message(4, 1, Message(2, 9, wanted)));
        Link(sender, 644, Message(5, 5, null));

        // A message is found only when both bytes match, and each lookup searches only its own
        // list.
        Assert.True(wanted == Module1.FindPendingMessage(sender, 4, 9));
        Assert.True(null == Module1.FindPendingMessage(sender, 2, 1));
        Assert.True(null == Module1.FindSentMessage(sender, 4, 9));
        Assert.True(Read(sender, 644) == Module1.FindSentMessage(sender, 5, 5));
    }
}
