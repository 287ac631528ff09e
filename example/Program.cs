// Builds a 1000 x 300 frame in memory, splits it into blocks with CreateBlocks and prints the grid.
using System;
using System.Runtime.InteropServices;

internal static class Program
{
    /// <summary>
    /// Returns size bytes of unmanaged memory, zero-filled by copying a new managed array over it,
    /// because AllocHGlobal leaves the contents undefined.
    /// </summary>
    private static unsafe void* Zeroed(int size)
    {
        IntPtr memory = Marshal.AllocHGlobal(size);
        Marshal.Copy(new byte[size], 0, memory, size);
        return (void*)memory;
    }

    private static unsafe void Main()
    {
        const int width = 1000;
        const int height = 300;
        // Four bytes per 32-bit pixel gives 1000 * 300 * 4 = 1,200,000 bytes, stored row by row.
        uint* pixels = (uint*)Zeroed(width * height * 4);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Two solid blue blocks side by side, one solid red block below, noise elsewhere.
                uint pixel = (uint)(x * 7 + y * 13);
                // Blue covers x 0 to 255 for rows 0 to 127, and red covers x 512 to 639 from row
                // 128 down.
                if (y < 128 && x < 256)
                {
                    pixel = 0x336699u;
                }
                else if (y >= 128 && x >= 512 && x < 640)
                {
                    pixel = 0xcc0000u;
                }
                pixels[y * width + x] = pixel;
            }
        }
        // The struct starts zeroed, and only width, height and the pixel pointer are written, at
        // byte offsets 72, 76 and 88.
        bitmap_queue_* frame = (bitmap_queue_*)Zeroed(sizeof(bitmap_queue_));
        *(int*)((byte*)frame + 72) = width;
        *(int*)((byte*)frame + 76) = height;
        *(uint**)((byte*)frame + 88) = pixels;
        collaborationReader* reader = (collaborationReader*)Zeroed(sizeof(collaborationReader));

        uint* blocks;
        int count;
        if (!Module1.CreateBlocks(reader, null, frame, &blocks, &count))
        {
            Console.WriteLine("no memory for the grid");
            return;
        }
        for (int i = 0; i < count; i++)
        {
            // Each record is 15 uints, and fields 0, 1, 4, 5 and 6 print as x, y, width, height
            // and state.
            uint* block = blocks + i * 15;
            Console.WriteLine("x {0,4} y {1,4} width {2,4} height {3,4} state {4}", block[0], block[1], block[4], block[5], block[6]);
        }
        Console.WriteLine("{0} blocks", count);
        Module1.CoTaskMemFree(blocks);
    }
}
