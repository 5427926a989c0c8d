/*
 * Builds MatVal and NumVal test values from plain arrays or lists of elements.
 */
using Mcd;

internal static class Values
{
    internal static MatVal Real(int rows, int cols, params double[] values)
    {
        // Passes null as the imaginary array, so only real parts are supplied.
        return new MatVal(values, null, rows, cols, rows);
    }

    internal static MatVal Complex(int rows, int cols, double[] real, double[] imag)
    {
        return new MatVal(real, imag, rows, cols, rows);
    }

    internal static MatVal Nested(int rows, int cols, params object[] elements)
    {
        MatVal nested = new MatVal(rows, cols);
        for (int index = 0; index < elements.Length; index++)
        {
            // Elements fill the matrix column by column: with rows 2, index 3 goes to row 1,
            // column 1.
            nested.SetElement(index % rows, index / rows, elements[index]);
        }
        return nested;
    }

    internal static NumVal Number(double real, double imag = 0.0)
    {
        return new NumVal(real, imag);
    }
}
