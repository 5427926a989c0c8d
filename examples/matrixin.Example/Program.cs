using Efi;
using Mcd;
using System;
using System.Runtime.InteropServices;

internal static class Program
{
    internal unsafe static void Main()
    {
        // The host's part: a call's context, and the slot through which Module1 finds the current allocator.
        ImcAllocator* allocator = NativeHost.AllocatorCreate();
        // Stores the allocator's address as a 32-bit int. AllocateIndexBuffer reads it back
        // through CurrentAllocatorSlot, so slot must stay alive while Module1 may use it.
        int slot = (int)allocator;
        Module1.CurrentAllocatorSlot = &slot;

        // A nested array holding a number and a vector, times 3.
        MatVal nested = new MatVal(2, 1);
        nested.SetElement(0, 0, new NumVal(2.0, 0.0));
        nested.SetElement(1, 0, new MatVal(new double[] { 1.0, 4.0 }, null, 2, 1, 2));
        // The nested array has one column, so the vector check passes. Each element is multiplied
        // by 3, giving 6 and [3; 12].
        MatVal product = Module1.CheckedVecScalarOpA(nested, new NumVal(3.0, 0.0));
        NumVal first = (NumVal)product.GetElement(0, 0);
        MatVal second = (MatVal)product.GetElement(1, 0);
        Console.WriteLine("[2; [1; 4]] * 3 = [" + first.Data.rp + "; [" + second.m_rarr[0] + "; " + second.m_rarr[1] + "]]");

        // The elements of a 2x2 matrix nearest to 5.
        MatVal matrix = new MatVal(new double[] { 1.0, 4.0, 6.0, 9.0 }, null, 2, 2, 2);
        indicesList list = default(indicesList);
        // With tolerance 0 over all four elements, 4 and 6 both lie 1 from 5, so both are listed.
        Module1.FindNearestIndices(&list, 5.0, matrix, 0u, 1u, 0u, 1u, 0.0, 0);
        for (int index = 0; index < list.count; index++)
        {
            int row = list.pairs[index * 2];
            int col = list.pairs[index * 2 + 1];
            Console.WriteLine("nearest to 5: (" + row + ", " + col + ") = " + matrix.get_real(row, col));
        }
        // CollectMatchingIndices grows pairs with NativeMemory.Realloc, so NativeMemory.Free
        // releases it.
        NativeMemory.Free(list.pairs);

        // A matrix header in the context's memory.
        double* values = (double*)Module1.AllocateFrom(16u, allocator, 0);
        values[0] = 7.0;
        values[1] = 8.0;
        int* header = (int*)Module1.NewMatrix(allocator, 2u, 1u, values, null);
        Console.WriteLine("NewMatrix at 0x" + ((long)header).ToString("X") + ": tag 0x" + header[1].ToString("X") + ", " + header[2] + "x" + header[3] + ", data " + ((double*)header[4])[0] + ", " + ((double*)header[4])[1]);

        Module1.ReleaseContextMemory((EfiCallContext*)allocator);
    }
}
