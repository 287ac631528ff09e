/*
 * Covers the small helpers timeval_subtract, the two string copies, alloc_bstr and compareIpAddrs.
 * A timeval is written as two ints, seconds then microseconds. Socket addresses are filled by byte
 * offset after the Windows sockaddr_in and sockaddr_in6 layouts, where family 2 is AF_INET and 23
 * is AF_INET6.
 */
using System.Text;
using Xunit;
using static Native;

public unsafe class HelperTests
{
    private static timeval* Time(int seconds, int microseconds)
    {
        timeval* time = New<timeval>();
        At<int>(time, 0) = seconds;
        At<int>(time, 4) = microseconds;
        return time;
    }

    [Fact]
    public void TimevalSubtractBorrowsAndFlagsNegativeGaps()
    {
        timeval* result = New<timeval>();
        // 5.200000 - 3.900000 borrows one second, giving 1 s and 300000 us, and the return is 0
        // for a non-negative gap.
        Assert.Equal(0, Module1.timeval_subtract(result, Time(5, 200000), Time(3, 900000)));
        Assert.Equal(1, At<int>(result, 0));
        Assert.Equal(300000, At<int>(result, 4));

        // Reversed, the result is -1.300000 s with both fields negative, and the return is 1.
        Assert.Equal(1, Module1.timeval_subtract(result, Time(3, 900000), Time(5, 200000)));
        Assert.Equal(-1, At<int>(result, 0));
        Assert.Equal(-300000, At<int>(result, 4));

        Assert.Equal(0, Module1.timeval_subtract(result, Time(3000, 0), Time(0, 0)));
        Assert.Equal(3000, At<int>(result, 0));
        Assert.Equal(0, At<int>(result, 4));
    }

    [Fact]
    public void CopyStringsCopyAndPassNull()
    {
        fixed (byte* text = Encoding.ASCII.GetBytes("window\0"))
        {
            sbyte* copy = Module1.copy_string((sbyte*)text);
            // Each copy is a separate buffer with the same text, including non-ASCII characters in
            // the wide version.
            Assert.True(copy != (sbyte*)text);
            Assert.Equal("window", new string(copy));
        }
        fixed (char* text = "fenêtre")
        {
            char* copy = Module1.copy_wstring(text);
            Assert.True(copy != text);
            Assert.Equal("fenêtre", new string(copy));
        }
        Assert.True(null == Module1.copy_string(null));
        Assert.True(null == Module1.copy_wstring(null));
    }

    [Fact]
    public void AllocBstrDecodesUtf8()
    {
        fixed (byte* text = Encoding.UTF8.GetBytes("é€\0"))
        {
            char* bstr = Module1.alloc_bstr((sbyte*)text);
            // The 5 UTF-8 bytes decode to 2 chars, so the BSTR length prefix before the text holds
            // 4 bytes.
            Assert.Equal(4, ((int*)bstr)[-1]);
            Assert.Equal("é€", new string(bstr, 0, 2));
        }
        Assert.True(null == Module1.alloc_bstr(null));
    }

    /// <summary>
    /// Writes family and port first. For IPv4 the last value goes into the address int at 4. For
    /// IPv6, offset 4 is flow info, byte 23 is the last address byte and 24 is the scope id.
    /// </summary>
    private static sockaddr_storage* Address(ushort family, ushort port, byte last, int flowInfo = 0)
    {
        sockaddr_storage* address = New<sockaddr_storage>();
        At<ushort>(address, 0) = family;
        At<ushort>(address, 2) = port;
        At<int>(address, 4) = family == 2 ? last : flowInfo;
        At<byte>(address, 23) = last;
        At<int>(address, 24) = flowInfo;
        return address;
    }

    [Fact]
    public void CompareIpAddrsFollowsTheFamily()
    {
        Assert.True(Module1.compareIpAddrs(Address(2, 80, 1), Address(2, 80, 1)));
        Assert.False(Module1.compareIpAddrs(Address(2, 80, 1), Address(2, 81, 1)));
        Assert.False(Module1.compareIpAddrs(Address(2, 80, 1), Address(2, 80, 2)));

        // IPv6 addresses that differ only in the ints at 4 and 24 still match, so those ints are
        // not compared.
        Assert.True(Module1.compareIpAddrs(Address(23, 80, 1, 5), Address(23, 80, 1, 6)));
        Assert.False(Module1.compareIpAddrs(Address(23, 80, 1), Address(23, 81, 1)));
        Assert.False(Module1.compareIpAddrs(Address(23, 80, 1), Address(23, 80, 2)));

        // Addresses of different families do not match, even with equal port and last byte.
        Assert.False(Module1.compareIpAddrs(Address(2, 80, 1), Address(23, 80, 1)));
    }
}
