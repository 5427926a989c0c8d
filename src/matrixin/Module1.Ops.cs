/*
 * Element-wise arithmetic. Three loops (ScalarKernel, MatrixScalarKernel, MatrixMatrixKernel) each
 * take a ScalarOperation and call it once per element pair, treating every element as complex,
 * with an imaginary part of 0 when m_iarr is null. The named wrappers bind ComplexMultiply,
 * ComplexDivide, ComplexSubtract or ComplexNegate and fix which operand goes first. Array results
 * are built by newMatVal, which gives a real matrix when every imaginary part comes out zero, as
 * ArgumentTests shows. Operand order matters only for division and subtraction.
 */
using Mcd;

// The element-wise kernels that Module1's operator dispatchers hand plain arrays and numbers to:
// the vector families compute a product, matrix families A and B a quotient, C, D and E a difference
// (E with its operands swapped), UnaryOp a negation. Each name reads in the order the kernel computes,
// saying which real or complex operands the dispatchers pick it for; a Reversed kernel swaps its operands.
internal partial class Module1
{
    /// <summary>
    /// Writes x op y into res. The kernels reuse one res local across iterations and read both
    /// parts right after each call, so an operation must set rp and ip every time or stale values
    /// from the previous element leak through.
    /// </summary>
    internal delegate void ScalarOperation(ref num_val res, ref num_val x, ref num_val y);

    internal static void ComplexDivide(ref num_val res, ref num_val x, ref num_val y)
    {
        // A real divisor divides each part directly, so (6+4i)/2 gives 3+2i. Nothing checks for
        // zero, so y = 0 yields infinity or NaN by IEEE rules.
        if (y.ip == 0.0)
        {
            res.rp = x.rp / y.rp;
            res.ip = x.ip / y.rp;
        }
        else
        {
            // Multiplies by the conjugate and divides by |y|². For example, 25/(3+4i) gives a
            // denominator of 25, rp = 25·3/25 = 3 and ip = (0 − 25·4)/25 = −4, so 3−4i.
            double denominator = cpxnormsq(y.rp, y.ip);
            res.rp = (x.rp * y.rp + x.ip * y.ip) / denominator;
            res.ip = (x.ip * y.rp - x.rp * y.ip) / denominator;
        }
    }

    internal static void ComplexSubtract(ref num_val res, ref num_val x, ref num_val y)
    {
        res.rp = x.rp - y.rp;
        res.ip = x.ip - y.ip;
    }

    /// <summary>
    /// The third operand is ignored: NegatedNumber passes x twice and NegatedRealArray passes a
    /// zero.
    /// </summary>
    internal static void ComplexNegate(ref num_val res, ref num_val x, ref num_val unused)
    {
        res.rp = -x.rp;
        res.ip = -x.ip;
    }

    /// <summary>
    /// The operations write only into the fresh result local, so x and y are left as they were even
    /// though their Data fields go by ref. The Reversed wrappers call this with y and x swapped.
    /// </summary>
    internal static object ScalarKernel(NumVal x, NumVal y, ScalarOperation operation)
    {
        num_val result = default(num_val);
        operation(ref result, ref x.Data, ref y.Data);
        return new NumVal(result.rp, result.ip);
    }

    // Applies operation to each element of matrix and scalar, the scalar first when scalarOnLeft.
    internal static MatVal MatrixScalarKernel(MatVal matrix, ref num_val scalar, bool scalarOnLeft, ScalarOperation operation)
    {
        // Only m_rarr and m_iarr are read. A matrix given here should hold numbers only, because
        // any object entry kept in m_parr is not copied into the result. The result has matrix's
        // shape and keeps its column-major order.
        int count = matrix.m_rarr.Length;
        double[] realParts = new double[count];
        double[] imagParts = new double[count];
        num_val element = default(num_val);
        num_val result = default(num_val);
        for (int index = 0; index < count; index++)
        {
            element.rp = matrix.m_rarr[index];
            element.ip = (matrix.m_iarr == null) ? 0.0 : matrix.m_iarr[index];
            // The choice matters only for division and subtraction. For s = 8 and element 2,
            // scalar first gives 8/2 = 4, otherwise 2/8 = 0.25.
            if (scalarOnLeft)
            {
                operation(ref result, ref scalar, ref element);
            }
            else
            {
                operation(ref result, ref element, ref scalar);
            }
            realParts[index] = result.rp;
            imagParts[index] = result.ip;
        }
        // If the imaginary parts cancel, newMatVal returns a real matrix. In OperatorTests, (1+2i,
        // 3) − (2i, 0) comes back with no m_iarr.
        return (MatVal)newMatVal(realParts, imagParts, matrix.Data.m_rows, matrix.Data.m_cols);
    }

    internal static MatVal MatrixMatrixKernel(MatVal left, MatVal right, ScalarOperation operation)
    {
        // Precondition: right holds at least as many elements as left, because the count and the
        // result's shape come from left alone. The operator tests show the dispatchers refusing
        // mismatched sizes with "array size mismatch".
        int count = left.m_rarr.Length;
        double[] realParts = new double[count];
        double[] imagParts = new double[count];
        num_val leftElement = default(num_val);
        num_val rightElement = default(num_val);
        num_val result = default(num_val);
        for (int index = 0; index < count; index++)
        {
            leftElement.rp = left.m_rarr[index];
            leftElement.ip = (left.m_iarr == null) ? 0.0 : left.m_iarr[index];
            rightElement.rp = right.m_rarr[index];
            rightElement.ip = (right.m_iarr == null) ? 0.0 : right.m_iarr[index];
            operation(ref result, ref leftElement, ref rightElement);
            realParts[index] = result.rp;
            imagParts[index] = result.ip;
        }
        return (MatVal)newMatVal(realParts, imagParts, left.Data.m_rows, left.Data.m_cols);
    }

    // Products: x * y, y * x, m[i] * s, s * m[i], l[i] * r[i], and r[i] * l[i].
    internal static object NumberTimesNumber(NumVal x, NumVal y)
    {
        // The Real and Complex variants below share one body, so a complex operand passed to a
        // Real-named kernel is still computed in full. Since multiplication commutes, the Reversed
        // and scalar-first forms give the same values as their plain forms.
        return ScalarKernel(x, y, ComplexMultiply);
    }

    internal static object NumberTimesNumberReversed(NumVal x, NumVal y)
    {
        // For example, (2−i)(1+i) = 2 + 2i − i + 1 = 3+i, which is what OperatorTests expects.
        return ScalarKernel(y, x, ComplexMultiply);
    }

    internal static MatVal RealArrayTimesRealScalar(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexMultiply);
    }

    internal static MatVal RealArrayTimesComplexScalar(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexMultiply);
    }

    internal static MatVal ComplexArrayTimesScalar(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexMultiply);
    }

    internal static MatVal RealScalarTimesRealArray(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, true, ComplexMultiply);
    }

    internal static MatVal ComplexScalarTimesRealArray(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, true, ComplexMultiply);
    }

    internal static MatVal ScalarTimesComplexArray(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, true, ComplexMultiply);
    }

    internal static MatVal RealArrayTimesRealArray(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexMultiply);
    }

    internal static MatVal RealArrayTimesComplexArray(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexMultiply);
    }

    internal static MatVal ComplexArrayTimesRealArray(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexMultiply);
    }

    internal static MatVal ComplexArrayTimesComplexArray(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexMultiply);
    }

    /// <summary>
    /// Passing right first also gives the result right's shape instead of left's.
    /// </summary>
    internal static MatVal RealArrayTimesRealArrayReversed(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(right, left, ComplexMultiply);
    }

    internal static MatVal RealArrayTimesComplexArrayReversed(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(right, left, ComplexMultiply);
    }

    internal static MatVal ComplexArrayTimesRealArrayReversed(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(right, left, ComplexMultiply);
    }

    internal static MatVal ComplexArrayTimesComplexArrayReversed(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(right, left, ComplexMultiply);
    }

    // Quotients: x / y, y / x, m[i,j] / s, s / m[i,j], and l[i,j] / r[i,j].
    internal static object NumberOverNumber(NumVal x, NumVal y)
    {
        return ScalarKernel(x, y, ComplexDivide);
    }

    internal static object NumberOverNumberReversed(NumVal x, NumVal y)
    {
        // Computes y/x, so x = 3+4i and y = 25 give 25/(3+4i) = 3−4i.
        return ScalarKernel(y, x, ComplexDivide);
    }

    /// <summary>
    /// For example, [1, 2, 4, 8] / 2 gives [0.5, 1, 2, 4].
    /// </summary>
    internal static MatVal RealArrayOverRealScalar(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexDivide);
    }

    internal static MatVal RealArrayOverComplexScalar(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexDivide);
    }

    internal static MatVal ComplexArrayOverScalar(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexDivide);
    }

    /// <summary>
    /// The scalar is the dividend. For example, 8 / [1, 2, 4, 8] gives [8, 4, 2, 1], and 5/(1+2i)
    /// gives 1−2i.
    /// </summary>
    internal static MatVal RealScalarOverRealArray(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, true, ComplexDivide);
    }

    internal static MatVal ComplexScalarOverRealArray(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, true, ComplexDivide);
    }

    internal static MatVal ScalarOverComplexArray(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, true, ComplexDivide);
    }

    /// <summary>
    /// Divides element by element (l[i]/r[i]); no matrix inverse is involved. This is the only
    /// array-over-array quotient, and it has no reversed form.
    /// </summary>
    internal static MatVal ArrayOverArray(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexDivide);
    }

    // Differences: x - y, y - x, m[i,j] - s, s - m[i,j], l[i,j] - r[i,j], and r[i,j] - l[i,j].
    internal static object NumberMinusNumber(NumVal x, NumVal y)
    {
        return ScalarKernel(x, y, ComplexSubtract);
    }

    internal static object NumberMinusNumberReversed(NumVal x, NumVal y)
    {
        return ScalarKernel(y, x, ComplexSubtract);
    }

    internal static MatVal RealArrayMinusRealScalar(MatVal matrix, ref num_val scalar)
    {
        // For example, [10, 20] − 1 gives [9, 19].
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexSubtract);
    }

    internal static MatVal RealArrayMinusComplexScalar(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexSubtract);
    }

    internal static MatVal ComplexArrayMinusScalar(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexSubtract);
    }

    /// <summary>
    /// The scalar is the minuend, so 1 − [10, 20] gives [−9, −19].
    /// </summary>
    internal static MatVal RealScalarMinusRealArray(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, true, ComplexSubtract);
    }

    internal static MatVal ComplexScalarMinusRealArray(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, true, ComplexSubtract);
    }

    internal static MatVal ScalarMinusComplexArray(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, true, ComplexSubtract);
    }

    internal static MatVal RealArrayMinusRealArray(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexSubtract);
    }

    internal static MatVal RealArrayMinusComplexArray(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexSubtract);
    }

    internal static MatVal ComplexArrayMinusRealArray(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexSubtract);
    }

    internal static MatVal ComplexArrayMinusComplexArray(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexSubtract);
    }

    /// <summary>
    /// Computes r[i] − l[i], so [10, 20] and [1, 2] give [−9, −18], in right's shape.
    /// </summary>
    internal static MatVal RealArrayMinusRealArrayReversed(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(right, left, ComplexSubtract);
    }

    internal static MatVal RealArrayMinusComplexArrayReversed(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(right, left, ComplexSubtract);
    }

    internal static MatVal ComplexArrayMinusRealArrayReversed(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(right, left, ComplexSubtract);
    }

    internal static MatVal ComplexArrayMinusComplexArrayReversed(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(right, left, ComplexSubtract);
    }

    // Negation: -x.
    internal static object NegatedNumber(NumVal x)
    {
        // Passing x twice fills the ignored operand without creating another NumVal.
        return ScalarKernel(x, x, ComplexNegate);
    }

    internal static MatVal NegatedRealArray(MatVal matrix)
    {
        num_val unused = default(num_val);
        // With scalarOnLeft false, each element becomes x and the zero goes to the ignored
        // operand.
        return MatrixScalarKernel(matrix, ref unused, false, ComplexNegate);
    }

    internal static MatVal NegatedComplexArray(MatVal matrix)
    {
        // The same loop serves complex input because MatrixScalarKernel reads m_iarr when it is
        // present, so −(1+2i) gives −1−2i.
        return NegatedRealArray(matrix);
    }
}
