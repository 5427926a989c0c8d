/*
 * Tests Module1's operator dispatchers on real, complex and nested arrays, and checks that
 * refusals carry a message and the position of the argument at fault (uint.MaxValue when no single
 * argument is to blame). The ScalarMat methods take the matrix first even though the scalar is the
 * left operand.
 */
using Mcd;
using Mpl.Run;

public class OperatorTests
{
    /// <summary>
    /// Also requires a null m_iarr, so a result whose imaginary parts cancel must come back real.
    /// </summary>
    private static void AssertReal(MatVal actual, params double[] expected)
    {
        Assert.False(actual.HasImag);
        Assert.Equal(expected, actual.m_rarr);
    }

    private static void AssertNumber(object actual, double real, double imag)
    {
        NumVal number = Assert.IsType<NumVal>(actual);
        Assert.Equal((real, imag), (number.Data.rp, number.Data.ip));
    }

    [Fact]
    public void ProductOnVectors()
    {
        MatVal left = Values.Real(3, 1, 1.0, 2.0, 3.0);
        MatVal right = Values.Real(3, 1, 4.0, 5.0, 6.0);
        // All three VecVec forms multiply element by element, giving 1·4, 2·5 and 3·6.
        AssertReal(Module1.VecVecOpA(left, right), 4.0, 10.0, 18.0);
        AssertReal(Module1.VecVecOpB(left, right), 4.0, 10.0, 18.0);
        AssertReal(Module1.VecVecOpC(left, right), 4.0, 10.0, 18.0);
        AssertReal(Module1.CheckedVecScalarOpA(left, Values.Number(2.0)), 2.0, 4.0, 6.0);
        AssertReal(Module1.CheckedScalarVecOpA(Values.Number(-1.0), left), -1.0, -2.0, -3.0);
    }

    [Fact]
    public void QuotientOnMatrices()
    {
        MatVal matrix = Values.Real(2, 2, 1.0, 2.0, 4.0, 8.0);
        // MatScalarOpA and MatScalarOpB both divide the matrix by the scalar, while ScalarMatOpA
        // divides the scalar by each element.
        AssertReal(Module1.MatScalarOpA(matrix, Values.Number(2.0)), 0.5, 1.0, 2.0, 4.0);
        AssertReal(Module1.MatScalarOpB(matrix, Values.Number(4.0)), 0.25, 0.5, 1.0, 2.0);
        AssertReal(Module1.ScalarMatOpA(matrix, Values.Number(8.0)), 8.0, 4.0, 2.0, 1.0);
    }

    [Fact]
    public void DifferenceOnMatrices()
    {
        MatVal left = Values.Real(1, 2, 10.0, 20.0);
        MatVal right = Values.Real(1, 2, 1.0, 2.0);
        // C and D compute left − right, and E computes right − left.
        AssertReal(Module1.MatMatOpC(left, right), 9.0, 18.0);
        AssertReal(Module1.MatMatOpD(left, right), 9.0, 18.0);
        AssertReal(Module1.MatMatOpE(left, right), -9.0, -18.0);
        AssertReal(Module1.MatScalarOpC(left, Values.Number(1.0)), 9.0, 19.0);
        // ScalarMatOpC(left, 1) computes 1 − left.
        AssertReal(Module1.ScalarMatOpC(left, Values.Number(1.0)), -9.0, -19.0);
    }

    [Fact]
    public void Negation()
    {
        AssertReal(Module1.UnaryOp(Values.Real(2, 1, 1.0, -2.0)), -1.0, 2.0);
        MatVal negated = Module1.UnaryOp(Values.Complex(1, 1, new double[] { 1.0 }, new double[] { 2.0 }));
        Assert.Equal((-1.0, -2.0), (negated.m_rarr[0], negated.m_iarr[0]));
    }

    [Fact]
    public void NestedArraysOperateElementByElement()
    {
        // The operators recurse into nested arrays, pairing elements at the same position. For 3
        // and [1, 2]: ×2 gives 6 and [2, 4]; 6/ gives 2 and [6, 3]; E with 1 and [5, 5] gives 1−3
        // = −2 and [4, 3].
        MatVal nested = Values.Nested(2, 1, Values.Number(3.0), Values.Real(2, 1, 1.0, 2.0));
        MatVal product = Module1.CheckedVecScalarOpA(nested, Values.Number(2.0));
        AssertNumber(product.GetElement(0, 0), 6.0, 0.0);
        AssertReal((MatVal)product.GetElement(1, 0), 2.0, 4.0);
        MatVal quotient = Module1.ScalarMatOpA(nested, Values.Number(6.0));
        AssertNumber(quotient.GetElement(0, 0), 2.0, 0.0);
        AssertReal((MatVal)quotient.GetElement(1, 0), 6.0, 3.0);
        MatVal other = Values.Nested(2, 1, Values.Number(1.0), Values.Real(2, 1, 5.0, 5.0));
        MatVal swapped = Module1.MatMatOpE(nested, other);
        AssertNumber(swapped.GetElement(0, 0), -2.0, 0.0);
        AssertReal((MatVal)swapped.GetElement(1, 0), 4.0, 3.0);
        MatVal difference = Module1.MatMatOpC(nested, other);
        AssertNumber(difference.GetElement(0, 0), 2.0, 0.0);
        AssertReal((MatVal)difference.GetElement(1, 0), -4.0, -3.0);
        MatVal negated = Module1.UnaryOp(nested);
        AssertNumber(negated.GetElement(0, 0), -3.0, 0.0);
        AssertReal((MatVal)negated.GetElement(1, 0), -1.0, -2.0);
    }

    [Fact]
    public void ComplexOperandsKeepTheirImaginaryPart()
    {
        MatVal complex = Values.Complex(2, 1, new double[] { 1.0, 3.0 }, new double[] { 2.0, 0.0 });
        // (1+2i)(3+4i) = −5+10i and 3(3+4i) = 9+12i.
        MatVal product = Module1.CheckedVecScalarOpA(complex, Values.Number(3.0, 4.0));
        Assert.Equal(new double[] { -5.0, 9.0 }, product.m_rarr);
        Assert.Equal(new double[] { 10.0, 12.0 }, product.m_iarr);
        MatVal quotient = Module1.MatScalarOpA(Values.Real(1, 1, 25.0), Values.Number(3.0, 4.0));
        Assert.Equal((3.0, -4.0), (quotient.m_rarr[0], quotient.m_iarr[0]));
        // 5/(1+2i) = 1−2i, and 5/3 stays real.
        MatVal scalarOverMatrix = Module1.ScalarMatOpA(complex, Values.Number(5.0));
        Assert.Equal(new double[] { 1.0, 5.0 / 3.0 }, scalarOverMatrix.m_rarr);
        Assert.Equal(new double[] { -2.0, 0.0 }, scalarOverMatrix.m_iarr);
        // The imaginary parts 2−2 and 0−0 cancel, so the result is real.
        MatVal cancelled = Module1.MatMatOpC(complex, Values.Complex(2, 1, new double[] { 0.0, 0.0 }, new double[] { 2.0, 0.0 }));
        AssertReal(cancelled, 1.0, 3.0);
        AssertNumber(Module1.NumberTimesNumberReversed(Values.Number(1.0, 1.0), Values.Number(2.0, -1.0)), 3.0, 1.0);
        AssertNumber(Module1.NumberOverNumberReversed(Values.Number(3.0, 4.0), Values.Number(25.0)), 3.0, -4.0);
    }

    [Fact]
    public void RefusalsNameTheArgument()
    {
        MatVal column = Values.Real(2, 1, 1.0, 2.0);
        MatVal row = Values.Real(1, 2, 1.0, 2.0);
        AssertRaised("must be vector", 1u, () => Module1.CheckedVecScalarOpA(row, Values.Number(1.0)));
        AssertRaised("must be vector", 2u, () => Module1.CheckedScalarVecOpA(Values.Number(1.0), row));
        AssertRaised("must be vector", 2u, () => Module1.VecVecOpB(column, row));
        // A size mismatch names no single argument, so the position is uint.MaxValue.
        AssertRaised("array size mismatch", uint.MaxValue, () => Module1.VecVecOpA(column, Values.Real(3, 1, 1.0, 2.0, 3.0)));
        AssertRaised("array size mismatch", uint.MaxValue, () => Module1.MatMatOpD(column, row));
        // A nested array holding a string is refused at the position of the array itself.
        AssertRaised("must be a scalar or a vector", 1u, () => Module1.CheckedVecScalarOpA(Values.Nested(1, 1, "text"), Values.Number(1.0)));
        // Nested elements are checked too: the inner 1x2 row is refused as not a vector.
        AssertRaised("must be vector", 1u, () => Module1.VecVecOpA(Values.Nested(1, 1, row), Values.Nested(1, 1, Values.Number(1.0))));
        AssertRaised("must be a scalar or a matrix", 1u, () => Module1.UnaryOp(Values.Nested(1, 1, "text")));
    }

    /// <summary>
    /// Checks the message and the position together, so a correct message raised at the wrong
    /// position still fails.
    /// </summary>
    private static void AssertRaised(string message, uint position, System.Func<MatVal> call)
    {
        AppException raised = Assert.Throws<AppException>(() => call());
        Assert.Equal((message, position), (raised.Message, raised.Position));
    }
}
