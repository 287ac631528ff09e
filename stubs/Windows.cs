// Stand-in for the Windows API (ole32, kernel32, user32, oleaut32 and the CRT) that Module1 calls.
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

internal partial class Module1
{
    private static readonly ConcurrentDictionary<IntPtr, object> criticalSections = new ConcurrentDictionary<IntPtr, object>();
    private static readonly ConcurrentDictionary<object, IntPtr> sharedImages = new ConcurrentDictionary<object, IntPtr>();
    private static int imageCount;

    internal static unsafe void* CoTaskMemAlloc(uint cb)
    {
        try
        {
            return (void*)Marshal.AllocCoTaskMem((int)cb);
        }
        catch (OutOfMemoryException)
        {
            return null;
        }
    }

    internal static unsafe void CoTaskMemFree(void* pv)
    {
        Marshal.FreeCoTaskMem((IntPtr)pv);
    }

    private static unsafe object CriticalSectionLock(_RTL_CRITICAL_SECTION* section)
    {
        return criticalSections.GetOrAdd((IntPtr)section, address => new object());
    }

    /// <summary>
    /// Windows needs InitializeCriticalSection before a section is used; this stub instead gives
    /// any address a Monitor on first use, so zeroed memory works as a section.
    /// </summary>
    internal static unsafe void EnterCriticalSection(_RTL_CRITICAL_SECTION* section)
    {
        Monitor.Enter(CriticalSectionLock(section));
    }

    internal static unsafe void LeaveCriticalSection(_RTL_CRITICAL_SECTION* section)
    {
        Monitor.Exit(CriticalSectionLock(section));
    }

    internal static unsafe int TryEnterCriticalSection(_RTL_CRITICAL_SECTION* section)
    {
        return Monitor.TryEnter(CriticalSectionLock(section)) ? 1 : 0;
    }

    internal static unsafe int strcpy_s(sbyte* dest, uint size, sbyte* src)
    {
        for (uint i = 0u; i < size; i++)
        {
            dest[i] = src[i];
            if (src[i] == 0)
            {
                return 0;
            }
        }
        *dest = 0;
        return 34;
    }

    internal static unsafe int wcscpy_s(char* dest, uint size, char* src)
    {
        for (uint i = 0u; i < size; i++)
        {
            dest[i] = src[i];
            if (src[i] == '\0')
            {
                return 0;
            }
        }
        *dest = '\0';
        return 34;
    }

    /// <summary>
    /// A null pointer faults here, unlike lstrlenA, which returns 0 for null.
    /// </summary>
    internal static unsafe int lstrlenA(sbyte* text)
    {
        int length = 0;
        while (text[length] != 0)
        {
            length = length + 1;
        }
        return length;
    }

    /// <summary>
    /// The code page and flags are ignored and the bytes are always decoded as UTF-8, unlike
    /// Windows, which decodes with the given code page.
    /// </summary>
    internal static unsafe int MultiByteToWideChar(uint codePage, uint flags, sbyte* text, int byteLength,
    char* wide, int wideLength)
    {
        if (wide == null || wideLength == 0)
        {
            return Encoding.UTF8.GetCharCount((byte*)text, byteLength);
        }
        return Encoding.UTF8.GetChars((byte*)text, byteLength, wide, wideLength);
    }

    internal static unsafe char* SysAllocStringLen(char* text, uint length)
    {
        string value = text == null ? new string('\0', (int)length) : new string(text, 0, (int)length);
        return (char*)Marshal.StringToBSTR(value);
    }

    // There are no system cursors here: each name gets one handle of its own, shared as with LR_SHARED.
    internal static unsafe void* LoadImageW(void* instance, char* name, uint type, int cx, int cy, uint load)
    {
        object key = (ulong)name < 65536u ? (object)(int)name : new string(name);
        return (void*)sharedImages.GetOrAdd(key, unused => (IntPtr)Interlocked.Increment(ref imageCount));
    }

    // There is no further hook in the chain here.
    internal static unsafe int CallNextHookEx(HHOOK__* hook, int code, uint wParam, int lParam)
    {
        return 0;
    }
}
