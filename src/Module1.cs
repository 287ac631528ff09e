/*
 * Splits a 4-byte-per-pixel bitmap into a grid of 128-pixel blocks and merges horizontal runs of
 * single-colour blocks. It also supplies memory-destination callbacks for libjpeg and manages
 * several pointer-linked lists of queued updates, applications, window handlers, senders and
 * messages. All shared state is reached through raw structs at fixed byte offsets, and several of
 * the lists are guarded by Windows critical sections embedded in those structs. CreateBlocks
 * builds the block array in row-major order and then calls MarkSolidBlocks on it, so both must
 * agree on the 60-byte block layout. Most remaining methods are thread, timer or hook entry points
 * that cast their argument and forward it, plus small helpers for strings, UTF-8 to BSTR
 * conversion, timeval subtraction and socket address comparison.
 */
using System.Runtime.InteropServices;

internal partial class Module1
{
    /// <summary>
    /// Walks the (divwb+1) by (divhb+1) block grid row by row and tests each block in state 1 or 2
    /// for being a single colour. A solid block is merged into the run at its left by widening the
    /// run head's width field and setting the absorbed block's state to 0. divwb and divhb are the
    /// last column and row indices, as CreateBlocks passes them. Returns the number of solid blocks
    /// that became run heads in state 4. Only the low 24 bits of each pixel are compared, so the
    /// top byte never breaks uniformity.
    /// </summary>
    internal static unsafe int MarkSolidBlocks(collaborationReader* reader, bitmap_queue_* pNode, uint** pBlocks, int divwb, int divhb)
    {
        uint previousColor = 0u;
        uint* block;
        int runLength;
        int column;
        bool uniform;
        uint pixelIndex;
        uint* pixel;
        uint* rowPixels;
        uint blockHeight;
        uint rowIndex;
        uint color;
        int rowsLeft;
        uint* rowStart;
        int rowOffset;
        int solidCount = 0;
        uint blockWidth;
        uint state;
        uint* firstPixel;
        uint blockX;
        int bitmapWidth;
        uint blockY;
        // Each block is 15 uint fields (60 bytes): fields 0 and 1 are x and y, 4 and 5 are width
        // and height, and 6 is the state.
        uint* blocks = *pBlocks;
        if (0 < divhb + 1)
        {
            rowOffset = 0;
            uint stride;
            int* widthField;
            byte** bitsField;
            int rowBytes;
            // A grid row holds divwb+1 blocks, so it spans (divwb+1)*15 uints or (divwb+1)*60
            // bytes. rowOffset counts uints to the current row for the run-head lookup, while
            // rowStart advances in bytes.
            int rowInts = (divwb + 1) * 15;
            rowBytes = (divwb + 1) * 60;
            // block points at field 4 of the current block. From there, -16 and -12 bytes reach
            // its x and y, and +0, +4 and +8 reach its width, height and state. Offsets -76, -72,
            // -60, -56 and -52 reach fields 0, 1, 4, 5 and 6 of the block to its left.
            rowStart = (uint*)((byte*)blocks + 16);
            rowsLeft = divhb + 1;
            do
            {
                // runLength counts how many blocks, head included, form the run ending at the
                // previous column; it restarts at 1 on every grid row.
                runLength = 1;
                column = 0;
                if (0 < divwb + 1)
                {
                    // The node keeps the pixel pointer at byte 88 and the width in pixels at byte
                    // 72; pixels are 4 bytes each and rows are width*4 bytes apart.
                    bitsField = (byte**)((byte*)pNode + 88);
                    widthField = (int*)((byte*)pNode + 72);
                    block = rowStart;
                    do
                    {
                        blockY = *(uint*)((byte*)block - 12);
                        bitmapWidth = *widthField;
                        blockX = *(uint*)((byte*)block - 16);
                        // Address of the block's top-left pixel. For bitmap width 1920 and a block
                        // at x 256, y 128, the offset is (1920*128 + 256)*4 = 984064 bytes.
                        firstPixel = (uint*)(*bitsField + (bitmapWidth * (int)blockY + (int)blockX) * 4);
                        color = *firstPixel & 0xFFFFFFu;
                        state = *(uint*)((byte*)block + 8);
                        // Only blocks in state 1 or 2 are examined; any other state resets
                        // runLength, so it breaks the current run.
                        if (state == 1u || state == 2u)
                        {
                            uniform = true;
                            rowIndex = 0u;
                            blockHeight = *(uint*)((byte*)block + 4);
                            if (0u < blockHeight)
                            {
                                stride = (uint)(bitmapWidth * 4);
                                rowPixels = firstPixel;
                                // Scans row by row, each row starting stride bytes below the
                                // previous, and stops at the first pixel whose colour differs from
                                // the top-left pixel. A zero width or height leaves uniform true.
                                do
                                {
                                    if (!uniform)
                                    {
                                        break;
                                    }
                                    pixel = rowPixels;
                                    pixelIndex = 0u;
                                    blockWidth = *block;
                                    if (0u < blockWidth)
                                    {
                                        while (uniform)
                                        {
                                            uniform = (*pixel & 0xFFFFFFu) == color;
                                            pixel = pixel + 1;
                                            pixelIndex = pixelIndex + 1u;
                                            if (pixelIndex >= blockWidth)
                                            {
                                                break;
                                            }
                                        }
                                    }
                                    rowIndex = rowIndex + 1u;
                                    rowPixels = (uint*)((byte*)rowPixels + stride);
                                } while (rowIndex < blockHeight);
                            }
                            // A solid block joins the run on its left only if the left neighbour
                            // has the same first-pixel colour, is in state 4 or already joined
                            // this run, has the same y and height, and ends exactly at this
                            // block's x. Otherwise it becomes a new run head in state 4.
                            if (!uniform)
                            {
                                // A mixed block keeps its state but ends any run, so the next
                                // solid block fails the join test and becomes a new head.
                                runLength = 1;
                            }
                            else if (column > 0 && previousColor == color && (runLength > 1 || *(int*)((byte*)block - 52) == 4) &&
                            *(uint*)((byte*)block - 72) == blockY &&
                            *(uint*)((byte*)block - 56) == blockHeight &&
                            *(uint*)((byte*)block - 76) + *(uint*)((byte*)block - 60) ==
                            blockX)
                            {
                                // runWidth is field 4 of the run head, found by stepping back
                                // runLength columns. Example: three 128-wide solid blocks of one
                                // colour at x 0, 128 and 256 give a head of width 384, two
                                // absorbed blocks in state 0, and a count of 1.
                                uint* runWidth = blocks + ((column - runLength) * 15 + rowOffset) + 4;
                                *runWidth = *runWidth + *block;
                                *(int*)((byte*)block + 8) = 0;
                                runLength = runLength + 1;
                            }
                            else
                            {
                                *(int*)((byte*)block + 8) = 4;
                                // A new head starts a run of one and is the only case counted in
                                // the return value.
                                runLength = 1;
                                solidCount = solidCount + 1;
                            }
                        }
                        else
                        {
                            runLength = 1;
                        }
                        // previousColor is updated for every block, solid or not, so the colour
                        // test always compares against the immediate left neighbour.
                        previousColor = color;
                        column = column + 1;
                        block = (uint*)((byte*)block + 60);
                    } while (column < divwb + 1);
                }
                rowOffset = rowInts + rowOffset;
                rowStart = (uint*)((byte*)rowStart + rowBytes);
                rowsLeft = rowsLeft - 1;
            } while (rowsLeft > 0);
        }
        return solidCount;
    }

    /// <summary>
    /// Allocates one 60-byte block per grid cell with CoTaskMemAlloc, fills the grid row by row,
    /// then runs MarkSolidBlocks and bpi over it. The image is cut into 128-pixel cells, and the
    /// remainder is folded into the last column and row, which come out between 128 and 255 pixels.
    /// Returns false only when the allocation fails, after the null pointer has already been stored
    /// in *pBlocks; otherwise the filled array is left in *pBlocks for the caller.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool CreateBlocks(collaborationReader* reader, applications_queue_* pApp,
    bitmap_queue_* pNode, uint** pBlocks, int* num_blocks)
    {
        uint* block;
        int lastColumn, lastRow;
        uint rowY;
        uint lastRowY;
        uint columnX;
        int columns;
        uint bottomX;
        uint blockX;
        int lastWidth;
        int lastHeight;
        int bottomLeft;
        int columnsLeft;
        int rowsLeft;
        int rows;
        void* memory;
        int width;
        int height = *(int*)((byte*)pNode + 76);
        // For height 300, lastRow = 300/128 - 1 = 1, so there are two rows: y 0 with height 128
        // and y 128 with height 44 + 128 = 172, ending at 300.
        lastRow = height / 128 - 1;
        lastHeight = height % 128 + 128;
        width = *(int*)((byte*)pNode + 72);
        lastColumn = width / 128 - 1;
        lastWidth = width % 128 + 128;
        // (lastColumn+1)*(lastRow+1) cells of 15 uints each, the same count written to *num_blocks
        // below.
        memory = CoTaskMemAlloc((uint)((lastColumn + 1) * (lastRow + 1) * 60));
        *pBlocks = (uint*)memory;
        if (memory == null)
        {
            return false;
        }
        *num_blocks = (lastColumn + 1) * (lastRow + 1);
        block = *pBlocks;
        rows = 0;
        // Rows 0 to lastRow-1 are written here, each as lastColumn full cells followed by the
        // wider last column; the bottom row follows separately with lastHeight.
        if (0 < lastRow)
        {
            rowY = 0u;
            rowsLeft = lastRow;
            rows = lastRow;
            do
            {
                columns = 0;
                if (0 < lastColumn)
                {
                    blockX = 0u;
                    columnsLeft = lastColumn;
                    columns = lastColumn;
                    do
                    {
                        // Fields 0-1 and 2-3 both start as x and y, and 4-5 and 8-9 both as width
                        // and height. Field 6 is the state 1 that MarkSolidBlocks tests for, field
                        // 14 is set to 1, and the rest are zero.
                        block[0] = blockX;
                        block[1] = rowY;
                        block[2] = blockX;
                        block[3] = rowY;
                        block[4] = 128u;
                        block[5] = 128u;
                        block[6] = 1u;
                        block[7] = 0u;
                        block[8] = 128u;
                        block[9] = 128u;
                        block[10] = 0u;
                        block[11] = 0u;
                        block[12] = 0u;
                        block[13] = 0u;
                        block[14] = 1u;
                        block = block + 15;
                        blockX = blockX + 128u;
                        columnsLeft = columnsLeft - 1;
                    } while (columnsLeft > 0);
                }
                // columns equals lastColumn here, or 0 when there is a single column, so the last
                // column starts right after the full-width cells.
                columnX = (uint)(columns * 128);
                block[0] = columnX;
                block[1] = rowY;
                block[2] = columnX;
                block[3] = rowY;
                block[4] = (uint)lastWidth;
                block[5] = 128u;
                block[6] = 1u;
                block[7] = 0u;
                block[8] = (uint)lastWidth;
                block[9] = 128u;
                block[10] = 0u;
                block[11] = 0u;
                block[12] = 0u;
                block[13] = 0u;
                block[14] = 1u;
                block = block + 15;
                rowY = rowY + 128u;
                rowsLeft = rowsLeft - 1;
            } while (rowsLeft > 0);
        }
        columns = 0;
        if (0 < lastColumn)
        {
            // rows was set to lastRow by the row loop, so the bottom row starts at lastRow*128;
            // with a single row it stays 0.
            lastRowY = (uint)(rows * 128);
            bottomX = 0u;
            bottomLeft = lastColumn;
            columns = lastColumn;
            do
            {
                block[0] = bottomX;
                block[1] = lastRowY;
                block[2] = bottomX;
                block[3] = lastRowY;
                block[4] = 128u;
                block[5] = (uint)lastHeight;
                block[6] = 1u;
                block[7] = 0u;
                block[8] = 128u;
                block[9] = (uint)lastHeight;
                block[10] = 0u;
                block[11] = 0u;
                block[12] = 0u;
                block[13] = 0u;
                block[14] = 1u;
                block = block + 15;
                bottomX = bottomX + 128u;
                bottomLeft = bottomLeft - 1;
            } while (bottomLeft > 0);
        }
        // The bottom-right cell gets both the extra width and the extra height.
        columnX = (uint)(columns * 128);
        block[0] = columnX;
        lastRowY = (uint)(rows * 128);
        block[1] = lastRowY;
        block[2] = columnX;
        block[3] = lastRowY;
        block[4] = (uint)lastWidth;
        block[5] = (uint)lastHeight;
        block[6] = 1u;
        block[7] = 0u;
        block[8] = (uint)lastWidth;
        block[9] = (uint)lastHeight;
        block[10] = 0u;
        block[11] = 0u;
        block[12] = 0u;
        block[13] = 0u;
        block[14] = 1u;
        // MarkSolidBlocks runs on the complete grid before bpi, and its count of run heads is not
        // used here.
        MarkSolidBlocks(reader, pNode, pBlocks, lastColumn, lastRow);
        bpi(reader, pNode, pBlocks, lastColumn, lastRow);
        return true;
    }

    /// <summary>
    /// libjpeg destination callback. It points next_output_byte (offset 0) at the buffer stored at
    /// offset 20, sets free_in_buffer (offset 4) to the buffer size at offset 24, and clears the
    /// written length at offset 28. Pointers are read as 4-byte ints, so this layout assumes a
    /// 32-bit process.
    /// </summary>
    internal static unsafe void InitDestination(jpeg_compress_struct* cinfo)
    {
        mem_destination_mgr* destination = *(mem_destination_mgr**)((byte*)cinfo + 24);
        *(int*)destination = *(int*)((byte*)destination + 20);
        *(int*)((byte*)destination + 4) = *(int*)((byte*)destination + 24);
        *(int*)((byte*)destination + 28) = 0;
    }

    /// <summary>
    /// Called by libjpeg when the buffer fills; it rewinds to the start of the same buffer without
    /// recording what was written.
    /// </summary>
    internal static unsafe byte EmptyOutputBuffer(jpeg_compress_struct* cinfo)
    {
        mem_destination_mgr* destination = *(mem_destination_mgr**)((byte*)cinfo + 24);
        *(int*)destination = *(int*)((byte*)destination + 20);
        *(int*)((byte*)destination + 4) = *(int*)((byte*)destination + 24);
        // Returning 0 (FALSE) tells libjpeg that the destination is suspending, rather than that
        // space was freed.
        return 0;
    }

    /// <summary>
    /// Records the bytes written as buffer size minus remaining free space: a 65536-byte buffer
    /// with 61440 bytes free gives 4096.
    /// </summary>
    internal static unsafe void TermDestination(jpeg_compress_struct* cinfo)
    {
        mem_destination_mgr* destination = *(mem_destination_mgr**)((byte*)cinfo + 24);
        *(int*)((byte*)destination + 28) = *(int*)((byte*)destination + 24) - *(int*)
        ((byte*)destination + 4);
    }

    /// <summary>
    /// Removes and frees the first queued item for app_id whose rectangle lies wholly inside the
    /// given one, provided the int at offset 64 and the byte at offset 12 are both zero. The doubly
    /// linked queue runs from the head at reader+804 to the tail at reader+800, with prev at
    /// item+72 and next at item+76. The whole walk and unlink happen under the critical section at
    /// reader+596. At most one item is removed per call, and no match leaves the queue untouched.
    /// </summary>
    internal static unsafe void RemoveQueuedUpdate(collaborationReader* reader, int coor_x, int coor_y,
    int dim_x, int dim_y, byte app_id)
    {
        EnterCriticalSection((_RTL_CRITICAL_SECTION*)((byte*)reader + 596));
        send_queue_* item = *(send_queue_**)((byte*)reader + 804);
        if (item != null)
        {
            send_queue_* next;
            send_queue_* previous;
            void* data;
            int itemY;
            int itemX;
            bool found = false;
            do
            {
                next = *(send_queue_**)((byte*)item + 76);
                // next is read before any test so the walk can continue; after a match, it is the
                // successor used for relinking.
                if (*((byte*)item + 56) == app_id &&
                *(int*)((byte*)item + 64) == 0 && *((byte*)item + 12) == 0)
                {
                    itemX = *(int*)((byte*)item + 16);
                    // Containment is tested on both axes: an item at x 10 with width 20 fits
                    // inside coor_x 0, dim_x 40 because 10 >= 0 and 30 <= 40.
                    if (itemX >= coor_x && *(int*)((byte*)item + 32) + itemX <=
                    coor_x + dim_x)
                    {
                        itemY = *(int*)((byte*)item + 20);
                        if (itemY >= coor_y && *(int*)((byte*)item + 36) + itemY <=
                        coor_y + dim_y)
                        {
                            found = true;
                            break;
                        }
                    }
                }
                // Without a match, item ends as null, which is why found rather than item decides
                // whether anything is unlinked.
                item = next;
            } while (next != null);
            if (found)
            {
                previous = *(send_queue_**)((byte*)item + 72);
                // Removing the head promotes next; if there is none, the queue became empty and
                // the tail is cleared as well.
                if (item == *(send_queue_**)((byte*)reader + 804))
                {
                    *(send_queue_**)((byte*)reader + 804) = next;
                    if (next != null)
                    {
                        *(send_queue_**)((byte*)next + 72) = null;
                    }
                    else
                    {
                        *(send_queue_**)((byte*)reader + 800) = null;
                    }
                }
                else
                {
                    if (next != null)
                    {
                        *(send_queue_**)((byte*)next + 72) = previous;
                    }
                    if (previous != null)
                    {
                        *(send_queue_**)((byte*)previous + 76) = next;
                    }
                }
                // Removing the tail moves it back to previous and cuts previous's forward link.
                if (item == *(send_queue_**)((byte*)reader + 800))
                {
                    *(send_queue_**)((byte*)reader + 800) = previous;
                    if (previous != null)
                    {
                        *(send_queue_**)((byte*)previous + 76) = null;
                    }
                }
                // The payload pointer at offset 0 is freed before the item itself, both with
                // CoTaskMemFree.
                data = *(void**)item;
                if (data != null)
                {
                    CoTaskMemFree(data);
                }
                CoTaskMemFree(item);
            }
        }
        LeaveCriticalSection((_RTL_CRITICAL_SECTION*)((byte*)reader + 596));
    }


    /// <summary>
    /// EnumWindows callback: passes each window to bpz while the shared instance exists, and
    /// returns 1 so enumeration always continues.
    /// </summary>
    internal static unsafe int EnumWindowsProc(HWND__* hwnd, int lParam)
    {
        if (collabReaderInstance != null)
        {
            bpz(collabReaderInstance, hwnd);
        }
        return 1;
    }

    /// <summary>
    /// Linear search of the application list by the id byte at offset 212, following next at offset
    /// 228. Returns null when no entry matches; takes no lock itself.
    /// </summary>
    internal static unsafe applications_queue_* FindApplication(collaborationReader* reader,
    applications_queue_* pQueue, byte id)
    {
        applications_queue_* application = pQueue;
        if (pQueue != null)
        {
            do
            {
                if (*((byte*)application + 212) == id)
                {
                    return application;
                }
                application = *(applications_queue_**)((byte*)application + 228);
            } while (application != null);
        }
        return null;
    }

    /// <summary>
    /// Thread entry points such as this one cast their parameter to the owning reader, writer,
    /// sender or application and forward it to a single routine.
    /// </summary>
    internal static unsafe void ReaderThreadProc1(void* lpdwThreadParam)
    {
        bqh((collaborationReader*)lpdwThreadParam);
    }

    internal static unsafe void ReaderThreadProc2(void* lpdwThreadParam)
    {
        bqj((collaborationReader*)lpdwThreadParam);
    }

    internal static unsafe void ReaderThreadProc3(void* lpdwThreadParam)
    {
        bql((collaborationReader*)lpdwThreadParam);
    }

    /// <summary>
    /// Finds the application owning a window by walking each application's handler list (handle at
    /// offset 0, next at offset 8). The section at reader+620 is taken before the one at reader+548
    /// and released in reverse order. The counter at reader+5388 is raised for the duration and
    /// lowered on each of the three return paths.
    /// </summary>
    internal static unsafe applications_queue_* FindApplicationByWindow(collaborationReader* reader,
    applications_queue_** pQueue, HWND__* hwnd, [MarshalAs(UnmanagedType.U1)]
    bool check)
    {
        EnterCriticalSection((_RTL_CRITICAL_SECTION*)((byte*)reader + 620));
        *(int*)((byte*)reader + 5388) = *(int*)((byte*)reader + 5388) + 1;
        applications_queue_* application;
        windows_handlers_* handler;
        _RTL_CRITICAL_SECTION* section;
        // With check set, returns null at once when the shared instance is gone, before touching
        // the application list.
        if (check && collabReaderInstance == null)
        {
            *(int*)((byte*)reader + 5388) = *(int*)((byte*)reader + 5388) - 1;
            LeaveCriticalSection((_RTL_CRITICAL_SECTION*)((byte*)reader + 620));
            return null;
        }
        section = (_RTL_CRITICAL_SECTION*)((byte*)reader + 548);
        EnterCriticalSection(section);
        application = *pQueue;
        if (application != null)
        {
            do
            {
                handler = *(windows_handlers_**)((byte*)application + 4);
                if (handler != null)
                {
                    do
                    {
                        if (*(HWND__**)handler == hwnd)
                        {
                            *(int*)((byte*)reader + 5388) = *(int*)((byte*)reader + 5388) - 1;
                            LeaveCriticalSection(section);
                            LeaveCriticalSection((_RTL_CRITICAL_SECTION*)((byte*)reader + 620));
                            return application;
                        }
                        handler = *(windows_handlers_**)((byte*)handler + 8);
                    } while (handler != null);
                }
                application = *(applications_queue_**)((byte*)application + 228);
            } while (application != null);
        }
        *(int*)((byte*)reader + 5388) = *(int*)((byte*)reader + 5388) - 1;
        LeaveCriticalSection(section);
        LeaveCriticalSection((_RTL_CRITICAL_SECTION*)((byte*)reader + 620));
        return null;
    }

    internal static unsafe void ReaderThreadProc4(void* lpdwThreadParam)
    {
        bqx((collaborationReader*)lpdwThreadParam);
    }

    /// <summary>
    /// Hook callback: returns 1 to swallow the event when brf reports true; otherwise it passes the
    /// event on using the hook handle stored at byte 1132 of the shared instance.
    /// </summary>
    internal static unsafe int FilterHookProc(int code, uint wParam, int lParam)
    {
        if (brf(collabReaderInstance, code, wParam, lParam))
        {
            return 1;
        }
        return CallNextHookEx(*(HHOOK__**)((byte*)collabReaderInstance + 1132),
        code, wParam, lParam);
    }

    /// <summary>
    /// Reports whether any application's first window handler holds a zero handle, reading the list
    /// at reader+772 under the section at reader+548.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool HasDesktopApplication(collaborationReader* reader, [MarshalAs(UnmanagedType.U1)]
    bool access_critsec)
    {
        applications_queue_* application;
        _RTL_CRITICAL_SECTION* section;
        if (access_critsec)
        {
            section = (_RTL_CRITICAL_SECTION*)((byte*)reader + 548);
            EnterCriticalSection(section);
        }
        else
        {
            section = (_RTL_CRITICAL_SECTION*)((byte*)reader + 548);
            // Without access_critsec the section is only tried, so false can also mean the lock
            // was busy, not that no such application exists.
            if (TryEnterCriticalSection(section) == 0)
            {
                return false;
            }
        }
        application = *(applications_queue_**)((byte*)reader + 772);
        if (application != null)
        {
            do
            {
                windows_handlers_* handler = *(windows_handlers_**)((byte*)application + 4);
                // Only the first handler of each application is tested, unlike
                // FindApplicationByWindow, which walks the whole handler list.
                if (handler != null && *(int*)handler == 0)
                {
                    LeaveCriticalSection(section);
                    return true;
                }
                application = *(applications_queue_**)((byte*)application + 228);
            } while (application != null);
        }
        LeaveCriticalSection(section);
        return false;
    }

    internal static unsafe int ForwardHookProc(int code, uint wParam, int lParam)
    {
        return brh(collabReaderInstance, code, wParam, lParam);
    }

    /// <summary>
    /// WinEvent callback forwarding all arguments to brj; events arriving after the shared instance
    /// is cleared are dropped.
    /// </summary>
    internal static unsafe void WinEventProc(HWINEVENTHOOK__* hook, uint @event, HWND__* hwnd,
    int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
    {
        if (collabReaderInstance != null)
        {
            brj(collabReaderInstance, hook, @event, hwnd, idObject, idChild,
            dwEventThread, dwmsEventTime);
        }
    }

    internal static unsafe void ReaderThreadProc5(void* lpdwThreadParam)
    {
        brl((collaborationReader*)lpdwThreadParam);
    }

    /// <summary>
    /// Stores the window in the first empty slot of a fixed 64-entry array at reader+5056.
    /// Duplicates are not checked, and when all 64 slots are full the handle is silently dropped.
    /// </summary>
    internal static unsafe void AddTrackedWindow(collaborationReader* reader, HWND__* hwnd)
    {
        int index = 0;
        HWND__** slot = (HWND__**)((byte*)reader + 5056);
        do
        {
            if (*slot == null)
            {
                *slot = hwnd;
                break;
            }
            index = index + 1;
            slot = slot + 1;
        } while (index < 64);
    }

    /// <summary>
    /// Clears only the first slot holding hwnd, so a handle added twice needs two removals.
    /// </summary>
    internal static unsafe void RemoveTrackedWindow(collaborationReader* reader, HWND__* hwnd)
    {
        int index = 0;
        HWND__** slot = (HWND__**)((byte*)reader + 5056);
        do
        {
            if (*slot == hwnd)
            {
                *slot = null;
                break;
            }
            index = index + 1;
            slot = slot + 1;
        } while (index < 64);
    }

    internal static unsafe void ReaderThreadProc6(void* lpvParam)
    {
        brr((collaborationReader*)lpvParam);
    }

    /// <summary>
    /// Accessors for the screen size at sender+560 and sender+564, the same fields UpdateScreenSize
    /// recomputes.
    /// </summary>
    internal static unsafe int GetScreenWidth(collaborationSender* sender)
    {
        return *(int*)((byte*)sender + 560);
    }

    internal static unsafe void SetScreenWidth(collaborationSender* sender, int w)
    {
        *(int*)((byte*)sender + 560) = w;
    }

    internal static unsafe int GetScreenHeight(collaborationSender* sender)
    {
        return *(int*)((byte*)sender + 564);
    }

    internal static unsafe void SetScreenHeight(collaborationSender* sender, int h)
    {
        *(int*)((byte*)sender + 564) = h;
    }

    internal static unsafe byte GetSenderState(collaborationSender* sender)
    {
        return *((byte*)sender + 25);
    }

    internal static unsafe void SetSenderEnabled(collaborationSender* sender,
    [MarshalAs(UnmanagedType.U1)] bool val)
    {
        *(bool*)((byte*)sender + 616) = val;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool SendBuffer(collaborationWriter* writer, byte* buf, int len,
    sockaddr_storage* send_addr)
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool ConnectTo(collaborationWriter* writer, sbyte* address, int port)
    {
        return true;
    }

    /// <summary>
    /// Timer callback; TimerOrWaitFired is ignored, and each tick polls the sender list.
    /// </summary>
    internal static unsafe void WriterTimerProc(void* lpParam, byte TimerOrWaitFired)
    {
        PollSenders((collaborationWriter*)lpParam);
    }

    internal static unsafe void PollSenders(collaborationWriter* writer)
    {
        collaborationSender* sender;
        _RTL_CRITICAL_SECTION* section = (_RTL_CRITICAL_SECTION*)((byte*)writer + 3236);
        // A tick that finds the list lock busy skips all senders, so the timer thread does not
        // wait for the lock.
        if (TryEnterCriticalSection(section) != 0)
        {
            sender = *(collaborationSender**)((byte*)writer + 3232);
            if (sender != null)
            {
                // Senders are linked through offset 20, starting at writer+3232; btv is called on
                // each one in list order.
                do
                {
                    btv(sender);
                    sender = *(collaborationSender**)((byte*)sender + 20);
                } while (sender != null);
            }
            LeaveCriticalSection(section);
        }
    }

    internal static unsafe int OpenSocket(collaborationWriter* writer, socket* pSocket,
    sbyte* host, ushort port, [MarshalAs(UnmanagedType.U1)] bool ice)
    {
        return bta(writer, pSocket, host, port, ice);
    }

    internal static unsafe void SetSenderCallback(collaborationWriter* writer, collabCallbackInterface*
    pSender)
    {
        *(collabCallbackInterface**)((byte*)writer + 28) = pSender;
    }

    internal static unsafe void SetConferenceCallback(collaborationWriter* writer, collabCallbackInterface*
    pConfSender)
    {
        *(collabCallbackInterface**)((byte*)writer + 32) = pConfSender;
    }

    /// <summary>
    /// Takes ownership of buf: after bsr processes it, buf is always freed with CoTaskMemFree
    /// whatever copy_buffer says. It must therefore come from CoTaskMemAlloc and must not be used
    /// afterwards. clientaddr is not read.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool HandleBuffer(collaborationWriter* writer, byte* buf, int len,
    sockaddr_storage* clientaddr, [MarshalAs(UnmanagedType.U1)] bool copy_buffer
    )
    {
        bsr(writer, buf, (uint)len);
        CoTaskMemFree(buf);
        return true;
    }

    internal static unsafe void WriterThreadProc(void* lpdwThreadParam)
    {
        bsu((collaborationWriter*)lpdwThreadParam);
    }

    /// <summary>
    /// Returns the first message in the list at sender+632 whose session byte (offset 17) and
    /// sequence byte (offset 16) both match, following next at offset 12. Returns null if none
    /// match; takes no lock.
    /// </summary>
    internal static unsafe InfoMessage* FindPendingMessage(collaborationSender* sender, byte sessionId,
    byte seq)
    {
        InfoMessage* message = *(InfoMessage**)((byte*)sender + 632);
        if (message != null)
        {
            do
            {
                if (message != null && *((byte*)message + 17) == sessionId &&
                *((byte*)message + 16) == seq)
                {
                    return message;
                }
                message = *(InfoMessage**)((byte*)message + 12);
            } while (message != null);
        }
        return null;
    }

    /// <summary>
    /// Same search as FindPendingMessage, over the list at sender+644.
    /// </summary>
    internal static unsafe InfoMessage* FindSentMessage(collaborationSender* sender, byte sessionId,
    byte seq)
    {
        InfoMessage* message = *(InfoMessage**)((byte*)sender + 644);
        if (message != null)
        {
            do
            {
                if (message != null && *((byte*)message + 17) == sessionId &&
                *((byte*)message + 16) == seq)
                {
                    return message;
                }
                message = *(InfoMessage**)((byte*)message + 12);
            } while (message != null);
        }
        return null;
    }

    internal static unsafe void SenderThreadProc1(void* lpdwThreadParam)
    {
        btq((collaborationSender*)lpdwThreadParam);
    }

    internal static unsafe void SenderThreadProc2(void* lpvParam)
    {
        btt((collaborationSender*)lpvParam);
    }

    /// <summary>
    /// Draws a 32 by 32 cursor at (x, y) only when the int at offset 148 is non-zero. The handle at
    /// offset 396 is replaced only when icon_index differs from the cached index at offset 392.
    /// Indices below 14 load a shared cursor with LoadImageW (type 2 is IMAGE_CURSOR, flag 32768 is
    /// LR_SHARED). Indices 14 to 18 take a stored handle from the slot at 344 + 4*index, so index
    /// 14 reads offset 400.
    /// </summary>
    internal static unsafe void DrawCursor(collaborationApplication* application, int x, int y,
    char* icon_type, int icon_index)
    {
        if (*(int*)((byte*)application + 148) != 0)
        {
            if (icon_index != *(int*)((byte*)application + 392))
            {
                if (icon_index < 14)
                {
                    *(void**)((byte*)application + 396) = LoadImageW(null, icon_type, 2u, 0, 0,
                    32768u);
                }
                else if (icon_index < 19)
                {
                    *(void**)((byte*)application + 396) = *(void**)((byte*)application + icon_index * 4 +
                    344);
                }
                *(int*)((byte*)application + 392) = icon_index;
            }
            // Negative coordinates skip drawing, but the cache update above still happens; an
            // index of 19 or more is cached without changing the handle.
            if (x >= 0 && y >= 0)
            {
                btb(application, x, y, 32, 32, x, y, true, 3, icon_type);
            }
        }
    }

    internal static unsafe uint ApplicationThreadProc1(void* lpdwThreadParam)
    {
        return buw((collaborationApplication*)lpdwThreadParam);
    }

    internal static unsafe uint SenderThreadProc3(void* lpdwThreadParam)
    {
        return buy((collaborationSender*)lpdwThreadParam);
    }

    /// <summary>
    /// Recomputes the screen size as the largest width (offset 232) and height (offset 236) over
    /// the sender's application list at offset 84, linked through offset 16. With critsec set, the
    /// walk runs under the section at sender+60; keep_pos is not read.
    /// </summary>
    internal static unsafe void UpdateScreenSize(collaborationSender* sender,
    [MarshalAs(UnmanagedType.U1)] bool critsec, [MarshalAs(UnmanagedType.U1)]
    bool keep_pos)
    {
        collaborationApplication* application;
        int maxHeight = 0;
        int maxWidth = 0;
        if (critsec)
        {
            EnterCriticalSection((_RTL_CRITICAL_SECTION*)((byte*)sender + 60));
        }
        int height;
        int width;
        application = *(collaborationApplication**)((byte*)sender + 84);
        // An empty list leaves the stored size unchanged instead of setting it to zero.
        if (application == null)
        {
            if (critsec)
            {
                LeaveCriticalSection((_RTL_CRITICAL_SECTION*)(
                (byte*)sender + 60));
            }
        }
        else
        {
            do
            {
                width = *(int*)((byte*)application + 232);
                if (width > maxWidth)
                {
                    maxWidth = width;
                }
                height = *(int*)((byte*)application + 236);
                if (height > maxHeight)
                {
                    maxHeight = height;
                }
                application = *(collaborationApplication**)((byte*)application + 16);
            } while (application != null);
            // The maxima are stored only after the lock is released.
            if (critsec)
            {
                LeaveCriticalSection((_RTL_CRITICAL_SECTION*)(
                (byte*)sender + 60));
            }
            *(int*)((byte*)sender + 560) = maxWidth;
            *(int*)((byte*)sender + 564) = maxHeight;
        }
    }

    internal static unsafe void ApplicationThreadProc2(void* lpdwThreadParam)
    {
        bve((collaborationApplication*)lpdwThreadParam);
    }

    /// <summary>
    /// Decodes a cursor update: byte 6 selects the cursor, and bytes 2-3 and 4-5 hold x and y as
    /// big-endian 16-bit values. Buffers shorter than 7 bytes are ignored.
    /// </summary>
    internal static unsafe void HandleCursorMessage(collaborationApplication* application, void* buf, uint len)
    {
        char* cursorId;
        byte cursorType;
        int iconIndex;
        int offsetY = 0;
        int offsetX = 0;
        if (buf == null || len < 7u)
        {
            return;
        }
        cursorType = *((byte*)buf + 6);
        // Types 0 to 13 map to integer resource identifiers carried in the pointer, the form
        // LoadImageW accepts for system cursors. Types 14 to 18 pass the type value itself, and
        // unknown types fall back to the same identifier as type 0.
        switch (cursorType)
        {
            case 0:
                cursorId = (char*)32512;
                break;
            case 1:
                cursorId = (char*)32649;
                break;
            case 2:
                cursorId = (char*)32514;
                break;
            case 3:
                cursorId = (char*)32650;
                break;
            case 4:
                cursorId = (char*)32513;
                break;
            case 5:
                cursorId = (char*)32515;
                break;
            case 6:
                cursorId = (char*)32651;
                break;
            case 7:
                cursorId = (char*)32648;
                break;
            case 8:
                cursorId = (char*)32646;
                break;
            case 9:
                cursorId = (char*)32643;
                break;
            case 10:
                cursorId = (char*)32645;
                break;
            case 11:
                cursorId = (char*)32642;
                break;
            case 12:
                cursorId = (char*)32644;
                break;
            case 13:
                cursorId = (char*)32516;
                break;
            case 14:
                {
                    cursorId = (char*)14;
                    break;
                }
            case 15:
                {
                    cursorId = (char*)15;
                    break;
                }
            case 16:
                {
                    cursorId = (char*)16;
                    break;
                }
            case 17:
                {
                    cursorId = (char*)17;
                    break;
                }
            case 18:
                {
                    cursorId = (char*)18;
                    break;
                }
            default:
                {
                    cursorId = (char*)32512;
                    break;
                }
        }
        // Types 8 to 13 are drawn 10 pixels up and left of the reported point.
        if (cursorType >= 8u && cursorType < 14u)
        {
            offsetY = -10;
            offsetX = -10;
        }
        // Types 19 and above use index 0, which DrawCursor handles as a system cursor load with
        // the fallback identifier.
        if (cursorType < 19u)
        {
            iconIndex = cursorType;
        }
        else
        {
            iconIndex = 0;
        }
        // Example: bytes 2 and 3 holding 1 and 44 give x = 256 + 44 = 300, which becomes 290 for
        // type 9.
        DrawCursor(application, *((byte*)buf + 3) + (offsetX +
        *((byte*)buf + 2) * 256),
        *((byte*)buf + 5) + (offsetY +
        *((byte*)buf + 4) * 256), cursorId, iconIndex);
    }

    /// <summary>
    /// Frees the pending buffer at offset 124 under the section at offset 88 and zeroes that
    /// pointer. The three ints at offsets 128, 132 and 136 are zeroed after the section is left.
    /// </summary>
    internal static unsafe void ClearPendingFrame(collaborationApplication* application)
    {
        void* buffer;
        _RTL_CRITICAL_SECTION* section = (_RTL_CRITICAL_SECTION*)((byte*)application +
        88);
        EnterCriticalSection(section);
        buffer = *(void**)((byte*)application + 124);
        if (buffer != null)
        {
            CoTaskMemFree(buffer);
        }
        *(int*)((byte*)application + 124) = 0;
        LeaveCriticalSection(section);
        *(int*)((byte*)application + 132) = 0;
        *(int*)((byte*)application + 136) = 0;
        *(int*)((byte*)application + 128) = 0;
    }

    internal static unsafe int CompareMessages(istd.ak* list, InfoMessage* message)
    {
        return 0;
    }

    internal static unsafe void ReleaseMessage(istd.ak* list, InfoMessage* other)
    {
    }

    internal static unsafe int CompareSenders(istd.al* list, collaborationSender* sender)
    {
        return 0;
    }

    internal static unsafe void ReleaseSender(istd.al* list, collaborationSender* other)
    {
    }

    /// <summary>
    /// Computes result = t2 - t1 in seconds and microseconds and returns 1 when the result is
    /// negative. For example, {5, 200000} minus {3, 900000} is 1300000 us, giving {1, 300000}. The
    /// total is held in 64 bits, so long gaps do not overflow. Division truncates
    /// toward zero, so a negative result has both parts negative: -1300000 gives {-1, -300000}.
    /// </summary>
    internal static unsafe int timeval_subtract(timeval* result, timeval* t2,
    timeval* t1)
    {
        long difference = ((long)*(int*)t2 - *(int*)t1) * 1000000 - *(int*)((byte*)t1 + 4) +
        *(int*)((byte*)t2 + 4);
        int seconds = (int)(difference / 1000000);
        *(int*)result = seconds;
        *(int*)((byte*)result + 4) = (int)(difference - seconds * 1000000L);
        return difference < 0 ? 1 : 0;
    }

    /// <summary>
    /// Returns a CoTaskMemAlloc copy of a NUL-terminated string, to be released with CoTaskMemFree.
    /// Returns null for null input or a failed allocation.
    /// </summary>
    internal static unsafe sbyte* copy_string(sbyte* ori)
    {
        if (ori == null)
        {
            return null;
        }
        sbyte* end;
        sbyte* cursor = ori;
        if (*ori != 0)
        {
            do
            {
                cursor = cursor + 1;
            } while (*cursor != 0);
        }
        // Allocates the length plus one byte for the terminator: "abc" needs 4 bytes, and an empty
        // string still gets a 1-byte buffer.
        sbyte* copy = (sbyte*)CoTaskMemAlloc((uint)(cursor - ori + 1));
        if (copy != null)
        {
            end = ori;
            if (*ori != 0)
            {
                do
                {
                    end = end + 1;
                } while (*end != 0);
            }
            // The length is measured again for the strcpy_s size argument, which comes out equal
            // to the allocation size.
            strcpy_s(copy, (uint)(end - ori + 1), ori);
        }
        return copy;
    }

    internal static unsafe char* copy_wstring(char* ori)
    {
        if (ori == null)
        {
            return null;
        }
        char* end;
        char* cursor = ori;
        if (*ori != '\0')
        {
            do
            {
                cursor = cursor + 1;
            } while (*cursor != '\0');
        }
        // The allocation size is in bytes, two per UTF-16 unit plus two for the terminator, while
        // wcscpy_s below takes a count of characters.
        char* copy = (char*)CoTaskMemAlloc((uint)((cursor - ori) * 2 + 2));
        if (copy != null)
        {
            end = ori;
            if (*ori != '\0')
            {
                do
                {
                    end = end + 1;
                } while (*end != '\0');
            }
            wcscpy_s(copy, (uint)((end - ori) + 1), ori);
        }
        return copy;
    }

    /// <summary>
    /// Converts a NUL-terminated UTF-8 string (code page 65001) to a newly allocated BSTR, to be
    /// released with SysFreeString. Null input or a failed allocation yields null.
    /// </summary>
    internal static unsafe char* alloc_bstr(sbyte* text)
    {
        char* bstr = null;
        if (text != null)
        {
            int byteLength = lstrlenA(text);
            // The first call, with a null output, only measures how many UTF-16 units are needed;
            // the second fills the BSTR. lstrlenA excludes the input's terminator, so
            // SysAllocStringLen supplies the BSTR's terminator.
            int wideLength = MultiByteToWideChar(65001u, 0u, text, byteLength, null, 0);
            bstr = SysAllocStringLen(null, (uint)wideLength);
            if (bstr != null)
            {
                MultiByteToWideChar(65001u, 0u, text, byteLength, bstr, wideLength);
            }
        }
        return bstr;
    }

    /// <summary>
    /// Compares two socket addresses by family, port and address bytes. Family 2 (AF_INET) compares
    /// the 4-byte address at offset 4. Every other family is compared as IPv6, checking 16 bytes
    /// from offset 8, so IPv6 flow info and scope id are ignored.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static unsafe bool compareIpAddrs(sockaddr_storage* addr1,
    sockaddr_storage* addr2)
    {
        byte* right;
        byte* left;
        uint remaining;
        ushort family = *(ushort*)addr1;
        if (family != *(ushort*)addr2)
        {
            return false;
        }
        if (family == 2)
        {
            if (*(ushort*)((byte*)addr1 + 2) != *(ushort*)
            ((byte*)addr2 + 2))
            {
                return false;
            }
            return *(int*)((byte*)addr1 + 4) ==
            *(int*)((byte*)addr2 + 4);
        }
        if (*(ushort*)((byte*)addr1 + 2) != *(ushort*)((byte*)addr2 +
        2))
        {
            return false;
        }
        // Byte loop with remaining counting down from 16: it returns false at the first difference
        // and true once the sixteenth byte matches.
        remaining = 16u;
        right = (byte*)addr2 + 8;
        left = (byte*)addr1 + 8;
        while (true)
        {
            if (*left != *right)
            {
                return false;
            }
            if (remaining == 1u)
            {
                return true;
            }
            remaining = remaining - 1u;
            left = left + 1;
            right = right + 1;
        }
    }
}
