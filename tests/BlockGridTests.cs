/*
 * Checks how CreateBlocks cuts a 32-bit pixel frame into 128-pixel blocks and how MarkSolidBlocks
 * flags and joins single-colour ones. A frame has its width at 72, its height at 76 and its pixel
 * pointer at 88. Each block is 15 uints: 0 and 1 hold x and y, 4 and 5 hold width and height, and
 * 6 holds a flag. The flag is 1 for mixed content, 4 for a solid block that starts a run, and 0
 * for a block absorbed into the run before it.
 */
using Xunit;
using static Native;

public unsafe class BlockGridTests
{
    private static bitmap_queue_* Frame(int width, int height, uint* pixels)
    {
        bitmap_queue_* frame = New<bitmap_queue_>();
        At<int>(frame, 72) = width;
        At<int>(frame, 76) = height;
        Link(frame, 88, pixels);
        return frame;
    }

    /// <summary>
    /// Every pixel gets its own index as its value, so no block is solid unless Fill paints it.
    /// </summary>
    private static uint* Noise(int width, int height)
    {
        uint* pixels = (uint*)Zeroed(width * height * 4);
        for (int i = 0; i < width * height; i++)
        {
            pixels[i] = (uint)i;
        }
        return pixels;
    }

    private static void Fill(uint* pixels, int width, int x0, int y0, int w, int h, uint color)
    {
        for (int y = y0; y < y0 + h; y++)
        {
            for (int x = x0; x < x0 + w; x++)
            {
                pixels[y * width + x] = color;
            }
        }
    }

    [Fact]
    public void CreateBlocksSplitsTheFrameAndJoinsSolidNeighbours()
    {
        uint* pixels = Noise(1000, 300);
        Fill(pixels, 1000, 0, 0, 256, 128, 0x336699u);
        uint* blocks;
        int count;

        Assert.True(Module1.CreateBlocks(New<collaborationReader>(), null, Frame(1000, 300, pixels), &blocks, &count));

        // A 1000 x 300 frame gives 7 columns and 2 rows. The leftover 1000 - 6*128 = 232 widens
        // the last column and 300 - 128 = 172 deepens the second row, instead of forming partial
        // blocks.
        Assert.Equal(14, count);
        for (int i = 0; i < 14; i++)
        {
            uint* block = blocks + i * 15;
            int column = i % 7;
            int row = i / 7;
            Assert.Equal((uint)(column * 128), block[0]);
            Assert.Equal((uint)(row * 128), block[1]);
            Assert.Equal(row == 1 ? 172u : 128u, block[5]);
            if (i > 1)
            {
                Assert.Equal(column == 6 ? 232u : 128u, block[4]);
                Assert.Equal(1u, block[6]);
            }
        }
        // The solid 256 x 128 corner spans blocks 0 and 1. Block 0 grows to width 256 with flag 4,
        // and block 1 keeps width 128 with flag 0.
        Assert.Equal(256u, blocks[4]);
        Assert.Equal(4u, blocks[6]);
        Assert.Equal(128u, blocks[15 + 4]);
        Assert.Equal(0u, blocks[15 + 6]);
    }

    [Fact]
    public void MarkSolidBlocksComparesTheLowColourBitsAndJoinsOnlyMatchingSolidNeighbours()
    {
        uint* pixels = Noise(512, 128);
        bitmap_queue_* frame = Frame(512, 128, pixels);
        uint* blocks;
        int count;
        // CreateBlocks runs on the noise first, and then the pixels are repainted, so
        // MarkSolidBlocks judges the new picture against blocks already laid out.
        Module1.CreateBlocks(null, null, frame, &blocks, &count);
        Fill(pixels, 512, 0, 0, 128, 128, 0x00102030u);
        // This pixel differs from the fill only in its top byte and block 0 still counts as solid,
        // so that byte is left out of the comparison.
        pixels[512 * 64 + 64] = 0xff102030u;
        Fill(pixels, 512, 128, 0, 384, 128, 0x00405060u);
        // One changed low bit in the last pixel of block 2 makes that block mixed.
        pixels[512 * 127 + 383] = 0x00405061u;

        // Blocks 0, 1 and 3 end up solid, and MarkSolidBlocks returns 3 here.
        Assert.Equal(3, Module1.MarkSolidBlocks(null, frame, &blocks, 3, 0));

        Assert.Equal(4u, blocks[6]);
        Assert.Equal(4u, blocks[15 + 6]);
        Assert.Equal(1u, blocks[30 + 6]);
        Assert.Equal(4u, blocks[45 + 6]);
        // Blocks 0 and 1 are both solid but differ in colour, and block 3 follows a mixed block,
        // so neither is joined and both keep width 128.
        Assert.Equal(128u, blocks[15 + 4]);
        Assert.Equal(128u, blocks[45 + 4]);
    }

    [Fact]
    public void MarkSolidBlocksGrowsARunPastTwoBlocks()
    {
        uint* pixels = Noise(512, 128);
        Fill(pixels, 512, 0, 0, 384, 128, 0x00405060u);
        uint* blocks;
        int count;

        Module1.CreateBlocks(null, null, Frame(512, 128, pixels), &blocks, &count);

        // Three solid blocks of one colour join into one run of width 384, so a run keeps growing
        // past its second block; blocks 1 and 2 drop to flag 0.
        Assert.Equal(384u, blocks[4]);
        Assert.Equal(4u, blocks[6]);
        Assert.Equal(0u, blocks[15 + 6]);
        Assert.Equal(0u, blocks[30 + 6]);
        Assert.Equal(1u, blocks[45 + 6]);
    }
}
