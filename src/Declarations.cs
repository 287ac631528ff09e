/*
 * Declares the native structures as opaque blocks of bytes. Each Size reserves the byte count that
 * the native layout needs. Nothing inside is declared, so the tests reach every field by byte
 * offset through Native. socket and collabCallbackInterface have no Size and appear only as
 * pointer types.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 5392)]
internal struct collaborationReader
{
}

[StructLayout(LayoutKind.Sequential, Size = 648)]
internal struct collaborationSender
{
}

[StructLayout(LayoutKind.Sequential, Size = 3260)]
internal struct collaborationWriter
{
}

[StructLayout(LayoutKind.Sequential, Size = 420)]
internal struct collaborationApplication
{
}

[StructLayout(LayoutKind.Sequential, Size = 232)]
internal struct applications_queue_
{
}

[StructLayout(LayoutKind.Sequential, Size = 92)]
internal struct bitmap_queue_
{
}

[StructLayout(LayoutKind.Sequential, Size = 80)]
internal struct send_queue_
{
}

[StructLayout(LayoutKind.Sequential, Size = 12)]
internal struct windows_handlers_
{
}

[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct InfoMessage
{
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct mem_destination_mgr
{
}

[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct jpeg_compress_struct
{
}

[StructLayout(LayoutKind.Sequential, Size = 128)]
internal struct sockaddr_storage
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct timeval
{
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct _RTL_CRITICAL_SECTION
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HWND__
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HHOOK__
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HWINEVENTHOOK__
{
}

internal struct socket
{
}

internal struct collabCallbackInterface
{
}

namespace istd
{
    internal struct ak
    {
    }

    internal struct al
    {
    }
}

internal partial class Module1
{
    /// <summary>
    /// The one reader shared through a static. In the reader tests, FindApplicationByWindow with
    /// its last argument true found nothing while this was null.
    /// </summary>
    internal static unsafe collaborationReader* collabReaderInstance;
}
