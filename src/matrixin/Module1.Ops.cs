using Mcd;

// The element-wise kernels that Module1's operator dispatchers hand plain arrays and numbers to:
// the vector families compute a product, matrix families A and B a quotient, C, D and E a difference
// (E with its operands swapped), UnaryOp a negation; the Scalar* forms put the scalar on the left.
internal partial class Module1
{
    internal delegate void ScalarOperation(ref num_val res, ref num_val x, ref num_val y);

    internal static void ComplexDivide(ref num_val res, ref num_val x, ref num_val y)
    {
        if (y.ip == 0.0)
        {
            res.rp = x.rp / y.rp;
            res.ip = x.ip / y.rp;
        }
        else
        {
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

    internal static void ComplexNegate(ref num_val res, ref num_val x, ref num_val unused)
    {
        res.rp = -x.rp;
        res.ip = -x.ip;
    }

    internal static object ScalarKernel(NumVal x, NumVal y, ScalarOperation operation)
    {
        num_val result = default(num_val);
        operation(ref result, ref x.Data, ref y.Data);
        return new NumVal(result.rp, result.ip);
    }

    // Applies operation to each element of matrix and scalar, the scalar first when scalarOnLeft.
    internal static MatVal MatrixScalarKernel(MatVal matrix, ref num_val scalar, bool scalarOnLeft, ScalarOperation operation)
    {
        int count = matrix.m_rarr.Length;
        double[] realParts = new double[count];
        double[] imagParts = new double[count];
        num_val element = default(num_val);
        num_val result = default(num_val);
        for (int index = 0; index < count; index++)
        {
            element.rp = matrix.m_rarr[index];
            element.ip = (matrix.m_iarr == null) ? 0.0 : matrix.m_iarr[index];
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
        return (MatVal)newMatVal(realParts, imagParts, matrix.Data.m_rows, matrix.Data.m_cols);
    }

    internal static MatVal MatrixMatrixKernel(MatVal left, MatVal right, ScalarOperation operation)
    {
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
    internal static object kt(NumVal x, NumVal y)
    {
        return ScalarKernel(x, y, ComplexMultiply);
    }

    internal static object oi(NumVal x, NumVal y)
    {
        return ScalarKernel(x, y, ComplexMultiply);
    }

    internal static object na(NumVal x, NumVal y)
    {
        return ScalarKernel(y, x, ComplexMultiply);
    }

    internal static MatVal mh(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexMultiply);
    }

    internal static MatVal lm(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexMultiply);
    }

    internal static MatVal ln(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexMultiply);
    }

    internal static MatVal ns(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexMultiply);
    }

    internal static MatVal nt(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexMultiply);
    }

    internal static MatVal mj(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, true, ComplexMultiply);
    }

    internal static MatVal lp(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, true, ComplexMultiply);
    }

    internal static MatVal lq(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, true, ComplexMultiply);
    }

    internal static MatVal mw(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexMultiply);
    }

    internal static MatVal mp(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexMultiply);
    }

    internal static MatVal mq(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexMultiply);
    }

    internal static MatVal mr(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexMultiply);
    }

    internal static MatVal os(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexMultiply);
    }

    internal static MatVal ot(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexMultiply);
    }

    internal static MatVal ou(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexMultiply);
    }

    internal static MatVal oc(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(right, left, ComplexMultiply);
    }

    internal static MatVal nv(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(right, left, ComplexMultiply);
    }

    internal static MatVal nw(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(right, left, ComplexMultiply);
    }

    internal static MatVal nx(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(right, left, ComplexMultiply);
    }

    // Quotients: x / y, y / x, m[i,j] / s, s / m[i,j], and l[i,j] / r[i,j].
    internal static object lc(NumVal x, NumVal y)
    {
        return ScalarKernel(x, y, ComplexDivide);
    }

    internal static object oe(NumVal x, NumVal y)
    {
        return ScalarKernel(x, y, ComplexDivide);
    }

    internal static object nd(NumVal x, NumVal y)
    {
        return ScalarKernel(y, x, ComplexDivide);
    }

    internal static MatVal mg(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexDivide);
    }

    internal static MatVal ls(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexDivide);
    }

    internal static MatVal lt(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexDivide);
    }

    internal static MatVal nl(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexDivide);
    }

    internal static MatVal nm(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexDivide);
    }

    internal static MatVal mk(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, true, ComplexDivide);
    }

    internal static MatVal lw(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, true, ComplexDivide);
    }

    internal static MatVal lx(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, true, ComplexDivide);
    }

    internal static MatVal kl(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexDivide);
    }

    // Differences: x - y, y - x, m[i,j] - s, s - m[i,j], l[i,j] - r[i,j], and r[i,j] - l[i,j].
    internal static object lh(NumVal x, NumVal y)
    {
        return ScalarKernel(x, y, ComplexSubtract);
    }

    internal static object of(NumVal x, NumVal y)
    {
        return ScalarKernel(x, y, ComplexSubtract);
    }

    internal static object nf(NumVal x, NumVal y)
    {
        return ScalarKernel(y, x, ComplexSubtract);
    }

    internal static MatVal mi(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexSubtract);
    }

    internal static MatVal ma(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexSubtract);
    }

    internal static MatVal mb(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexSubtract);
    }

    internal static MatVal no(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexSubtract);
    }

    internal static MatVal np(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, false, ComplexSubtract);
    }

    internal static MatVal ml(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, true, ComplexSubtract);
    }

    internal static MatVal md(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, true, ComplexSubtract);
    }

    internal static MatVal me(MatVal matrix, ref num_val scalar)
    {
        return MatrixScalarKernel(matrix, ref scalar, true, ComplexSubtract);
    }

    internal static MatVal mz(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexSubtract);
    }

    internal static MatVal mt(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexSubtract);
    }

    internal static MatVal mu(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexSubtract);
    }

    internal static MatVal mv(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexSubtract);
    }

    internal static MatVal ol(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexSubtract);
    }

    internal static MatVal om(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexSubtract);
    }

    internal static MatVal oo(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(left, right, ComplexSubtract);
    }

    internal static MatVal od(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(right, left, ComplexSubtract);
    }

    internal static MatVal nz(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(right, left, ComplexSubtract);
    }

    internal static MatVal oa(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(right, left, ComplexSubtract);
    }

    internal static MatVal ob(MatVal left, MatVal right)
    {
        return MatrixMatrixKernel(right, left, ComplexSubtract);
    }

    // Negation: -x.
    internal static object my(NumVal x)
    {
        return ScalarKernel(x, x, ComplexNegate);
    }

    internal static MatVal lg(MatVal matrix)
    {
        num_val unused = default(num_val);
        return MatrixScalarKernel(matrix, ref unused, false, ComplexNegate);
    }

    internal static MatVal lb(MatVal matrix)
    {
        return lg(matrix);
    }
}
