// Stand-ins for the engine routines that this source hands on to and does not hold: screen capture,
// encoding, the wire protocol, sockets, input hooks and drawing. Each does nothing and returns false or 0.
internal partial class Module1
{
    internal static unsafe void bpi(collaborationReader* reader, bitmap_queue_* pNode, uint** pBlocks, int divwb, int divhb)
    {
    }

    internal static unsafe void bpz(collaborationReader* reader, HWND__* hwnd)
    {
    }

    internal static unsafe void bqh(collaborationReader* reader)
    {
    }

    internal static unsafe void bqj(collaborationReader* reader)
    {
    }

    internal static unsafe void bql(collaborationReader* reader)
    {
    }

    internal static unsafe void bqx(collaborationReader* reader)
    {
    }

    internal static unsafe bool brf(collaborationReader* reader, int code, uint wParam, int lParam)
    {
        return false;
    }

    internal static unsafe int brh(collaborationReader* reader, int code, uint wParam, int lParam)
    {
        return 0;
    }

    internal static unsafe void brj(collaborationReader* reader, HWINEVENTHOOK__* hook, uint @event, HWND__* hwnd,
    int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
    {
    }

    internal static unsafe void brl(collaborationReader* reader)
    {
    }

    internal static unsafe void brr(collaborationReader* reader)
    {
    }

    internal static unsafe void bsr(collaborationWriter* writer, byte* buf, uint len)
    {
    }

    internal static unsafe void bsu(collaborationWriter* writer)
    {
    }

    internal static unsafe int bta(collaborationWriter* writer, socket* pSocket, sbyte* host, ushort port, bool ice)
    {
        return 0;
    }

    internal static unsafe void btb(collaborationApplication* application, int x, int y, int width, int height,
    int sourceX, int sourceY, bool cursor, int mode, char* icon_type)
    {
    }

    internal static unsafe void btq(collaborationSender* sender)
    {
    }

    internal static unsafe void btt(collaborationSender* sender)
    {
    }

    internal static unsafe void btv(collaborationSender* sender)
    {
    }

    internal static unsafe uint buw(collaborationApplication* application)
    {
        return 0u;
    }

    internal static unsafe uint buy(collaborationSender* sender)
    {
        return 0u;
    }

    internal static unsafe void bve(collaborationApplication* application)
    {
    }
}
