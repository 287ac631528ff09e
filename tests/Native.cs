/*
 * Raw-memory helpers for tests on the opaque structs. New and Zeroed hand out zero-filled
 * CoTaskMem blocks, New sized to the struct's declared Size. At, Link and Read reach a value or a
 * pointer at a byte offset, since the structs declare no fields.
 */
using System.Runtime.InteropServices;
using Xunit;

// collabReaderInstance is one static field, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static unsafe class Native
{
    internal static T* New<T>() where T : unmanaged
    {
        return (T*)Zeroed(sizeof(T));
    }

    internal static void* Zeroed(int size)
    {
        byte* memory = (byte*)Marshal.AllocCoTaskMem(size);
        for (int i = 0; i < size; i++)
        {
            memory[i] = 0;
        }
        return memory;
    }

    internal static ref T At<T>(void* p, int offset) where T : unmanaged
    {
        return ref *(T*)((byte*)p + offset);
    }

    internal static void Link(void* p, int offset, void* target)
    {
        *(void**)((byte*)p + offset) = target;
    }

    internal static void* Read(void* p, int offset)
    {
        return *(void**)((byte*)p + offset);
    }
}
