using Mcd;
using System.Runtime.InteropServices;

internal partial class Module1
{
    // 2^53, set by InitExactIntegerLimit.
    internal static double ExactIntegerLimit;

    // Address of a 32-bit slot that holds the current allocator's address; the host sets it.
    internal unsafe static void* CurrentAllocatorSlot;

    /// <summary>
    /// False for NaN, so FindNearestIndices never lets a NaN set the nearest distance.
    /// </summary>
    internal static bool IsComparable(double value)
    {
        return _isnan(value) == 0;
    }

    // Appends the (row, col) of each numeric element in the given columns and rows, in column order,
    // whose real part pred accepts.
    internal unsafe static void CollectMatchingIndices(indicesList* list, MatVal matrix, uint firstCol, uint lastCol, uint firstRow, uint lastRow, comparison_pred pred, int flags)
    {
        // Both bounds are inclusive. A first bound above the last collects nothing.
        for (uint col = firstCol; col <= lastCol; col++)
        {
            for (uint row = firstRow; row <= lastRow; row++)
            {
                NumVal number = matrix.mcd_get_2(row, col) as NumVal;
                // Elements that are not NumVal are skipped, and only the real part is tested.
                if ((object)number == null || !pred.Accepts(number.Data.rp))
                {
                    continue;
                }
                if (list->count == list->capacity)
                {
                    // Capacity runs 8, 16, 32 and so on, with two ints per pair, so the first
                    // growth requests 64 bytes.
                    list->capacity = (list->capacity == 0) ? 8 : list->capacity * 2;
                    list->pairs = (int*)NativeMemory.Realloc(list->pairs, (nuint)(list->capacity * 2 * sizeof(int)));
                }
                list->pairs[list->count * 2] = (int)row;
                list->pairs[list->count * 2 + 1] = (int)col;
                list->count++;
            }
        }
    }
}

// The (row, col) pairs that CollectMatchingIndices found: pairs[2 * i] is the row and pairs[2 * i + 1] the column of the i-th.
internal unsafe struct indicesList
{
    internal int count;
    internal int capacity;
    internal int* pairs;
}

internal abstract class comparison_pred
{
    internal abstract bool Accepts(double value);
}

// Accepts a value whose real part lies within option of target.
internal class eq_ignoreIp_pred : comparison_pred
{
    private readonly double target;
    private readonly double option;

    internal eq_ignoreIp_pred(double target, double option)
    {
        this.target = target;
        this.option = option;
    }

    internal override bool Accepts(double value)
    {
        // With option 0 only an exact match passes. A NaN value never passes, as every comparison
        // with NaN is false.
        return System.Math.Abs(value - target) <= option;
    }
}

// Accepts a value whose real part lies in [low - option, high + option].
internal class range_pred : comparison_pred
{
    private readonly double low;
    private readonly double high;
    private readonly double option;

    internal range_pred(double low, double high, double option)
    {
        this.low = low;
        this.high = high;
        this.option = option;
    }

    internal override bool Accepts(double value)
    {
        return low - option <= value && value <= high + option;
    }
}
