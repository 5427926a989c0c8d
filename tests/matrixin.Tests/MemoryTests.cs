/*
 * Tests the nearest-value search and the context allocator. Found copies a result list's pairs and
 * frees its native buffer, so the caller owns that buffer. The allocator tests check that each
 * block lies below 2 GiB, because a matrix header stores the data pointer as a 32-bit int
 * (header[4]), and they check that growing and releasing a context works.
 */
using Efi;
using Mcd;
using System.Runtime.InteropServices;

public unsafe class MemoryTests
{
    /// <summary>
    /// 2^31: any address below this fits in a positive int.
    /// </summary>
    private const long TwoGiB = 0x80000000L;

    /// <summary>
    /// Frees pairs, so call it only once per list.
    /// </summary>
    private static int[] Found(indicesList* list)
    {
        int[] pairs = new int[list->count * 2];
        Marshal.Copy((System.IntPtr)list->pairs, pairs, 0, pairs.Length);
        NativeMemory.Free(list->pairs);
        return pairs;
    }

    [Fact]
    public void NearestValueSearchReturnsExactMatchesWithinTheTolerance()
    {
        MatVal matrix = Values.Real(2, 2, 4.0, 5.0, 5.05, 7.0);
        indicesList list = default(indicesList);
        // Column-major 4, 5, 5.05, 7 puts 5.0 at (1,0) and 5.05 at (0,1). Both lie within 0.1 of
        // 5, and they come back in column order.
        Module1.FindNearestIndices(&list, 5.0, matrix, 0u, 1u, 0u, 1u, 0.1, 0);
        Assert.Equal(new int[] { 1, 0, 0, 1 }, Found(&list));
    }

    [Fact]
    public void NearestValueSearchWithoutAMatchReturnsEveryNearestElement()
    {
        // Column-major, this gives (0,0) NaN, (1,0) 4, (0,1) text, (1,1) 9, (0,2) 6 and (1,2) 7.
        // No element equals 5, so both elements at distance 1 are returned: 4 at (1,0) and 6 at
        // (0,2). The NaN and the string are skipped.
        MatVal matrix = Values.Nested(2, 3, Values.Number(double.NaN), Values.Number(4.0), "text", Values.Number(9.0), Values.Number(6.0), Values.Number(7.0));
        indicesList list = default(indicesList);
        Module1.FindNearestIndices(&list, 5.0, matrix, 0u, 2u, 0u, 1u, 0.0, 0);
        Assert.Equal(new int[] { 1, 0, 0, 2 }, Found(&list));
        indicesList restricted = default(indicesList);
        // Columns 1 to 2 of row 1 hold 9 and 7, so only (1,2) is nearest.
        Module1.FindNearestIndices(&restricted, 5.0, matrix, 1u, 2u, 1u, 1u, 0.0, 0);
        Assert.Equal(new int[] { 1, 2 }, Found(&restricted));
    }

    [Fact]
    public void ContextMemoryHandsOutBlocksBelowTwoGiB()
    {
        ImcAllocator* allocator = NativeHost.AllocatorCreate();
        // The size is in bytes: 16 holds two doubles.
        double* values = (double*)Module1.AllocateFrom(16u, allocator, 0);
        values[0] = 1.5;
        values[1] = 2.5;
        int* header = (int*)Module1.NewMatrix(allocator, 3u, 2u, values, null);
        Assert.True((long)header > 0 && (long)header < TwoGiB);
        Assert.Equal(new int[] { 3, 0x7FF40000, 3, 2, (int)values, 0 }, new int[] { header[0], header[1], header[2], header[3], header[4], header[5] });
        Assert.Equal(2.5, ((double*)header[4])[1]);
        int slot = (int)allocator;
        // The slot must be set before AllocateIndexBuffer is called with null, which then finds
        // the allocator through it. The first two words differ by 20, the size of five 4-byte
        // entries.
        Module1.CurrentAllocatorSlot = &slot;
        int* buffer = (int*)Module1.AllocateIndexBuffer(null, 5);
        Assert.Equal(5 * 4, buffer[1] - buffer[0]);
        Module1.ReleaseContextMemory((EfiCallContext*)allocator);
    }

    [Fact]
    public void ContextGrowsPastOneChunkAndIsReleased()
    {
        ImcAllocator* allocator = NativeHost.AllocatorCreate();
        // Reads the allocator's int at byte 96 directly, so the release can be checked at 881.
        int* top = (int*)((byte*)allocator + 96);
        byte* first = (byte*)Module1.AllocateFrom(64u, allocator, 0);
        byte* previous = first;
        bool grown = false;
        for (int count = 0; count < 10000 && !grown; count++)
        {
            byte* header = (byte*)Module1.NewMatrix(allocator, 1u, 1u, null, null);
            Assert.True((long)header > 0 && (long)header < TwoGiB);
            // Headers are handed out downward within a chunk, each 24 bytes (the six ints read at
            // 855) below the one before. Any other address means a new chunk was taken.
            grown = header != previous - 24;
            previous = header;
        }
        Assert.True(grown);
        Module1.ReleaseContextMemory((EfiCallContext*)allocator);
        Assert.Equal(0, *top);
        Assert.Equal(uint.MaxValue, *(uint*)((byte*)allocator + 100));
        // A released context can still allocate.
        Assert.True(Module1.NewMatrix(allocator, 1u, 1u, null, null) != null);
        Module1.ReleaseContextMemory((EfiCallContext*)allocator);
    }
}
