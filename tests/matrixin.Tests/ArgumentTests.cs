/*
 * xUnit tests for Module1's argument helpers and number utilities: reading reals and integers,
 * checks that raise AppException with a message and a 1-based position, kinds of argument list,
 * matrix building and packing, and symmetry tests. The refusal cases pass a null output pointer,
 * so TryGetReal and TryGetInteger must return false before writing through it.
 */
using Mcd;
using Mpl.Run;
using System.Collections;

public class ArgumentTests
{
    [Fact]
    public unsafe void ArgumentChecksAcceptAndReadTheirValue()
    {
        double real = 0.0;
        int integer = 0;
        Assert.True(Module1.TryGetReal(Values.Number(2.5), &real));
        Assert.Equal(2.5, real);
        // A value off an integer by rounding error (here 1e-11) is accepted and stored rounded as
        // 3, while 2.5 at 725 is refused.
        Assert.True(Module1.TryGetInteger(Values.Number(2.99999999999), &integer));
        Assert.Equal(3, integer);
        MatVal vector = Values.Real(2, 1, 1.0, 2.0);
        // Assert.Same shows that RequireVector returns the very instance it was given, not a copy.
        // A 2x1 column counts as a vector.
        Assert.Same(vector, Module1.RequireVector(vector, 1u, "must be vector"));
        Assert.Equal("text", Module1.RequireString("text", 1u, "must be string"));
    }

    [Fact]
    public unsafe void ArgumentChecksRefuseWhatTheyDoNotTake()
    {
        // NaN, a complex number and a string are all refused as reals.
        Assert.False(Module1.TryGetReal(Values.Number(double.NaN), null));
        Assert.False(Module1.TryGetReal(Values.Number(1.0, 2.0), null));
        Assert.False(Module1.TryGetReal("1", null));
        Assert.False(Module1.TryGetInteger(Values.Number(2.5), null));
        Assert.False(Module1.TryGetInteger(Values.Number(3.0, 1.0), null));
        // A 1x1 array is not taken as an integer, even though it holds 3.0.
        Assert.False(Module1.TryGetInteger(Values.Real(1, 1, 3.0), null));
        // The codes come from these values: 0.5 gives 1, 3e9 (above int.MaxValue) gives 2, and
        // −3e9 (below int.MinValue) gives 3.
        Assert.Equal(1, Module1.ClassifyInteger(0.5));
        Assert.Equal(2, Module1.ClassifyInteger(3e9));
        Assert.Equal(3, Module1.ClassifyInteger(-3e9));
        // A 1x2 row is not a vector. The message and the position given to the check reach the
        // exception unchanged.
        AppException notVector = Assert.Throws<AppException>(() => Module1.RequireVector(Values.Real(1, 2, 1.0, 2.0), 2u, "must be vector"));
        Assert.Equal(("must be vector", 2u), (notVector.Message, notVector.Position));
        AppException notString = Assert.Throws<AppException>(() => Module1.RequireString(Values.Number(1.0), 3u, "must be string"));
        Assert.Equal(("must be string", 3u), (notString.Message, notString.Position));
    }

    [Fact]
    public void ArgumentListKinds()
    {
        // Both checks look inside arrays. allNumbers accepts a 1x1 real array but not a nested
        // array holding a string, and allStrings accepts a nested array of strings but not a
        // numeric one.
        MatVal strings = Values.Nested(2, 1, "a", "b");
        MatVal mixed = Values.Nested(2, 1, "a", Values.Number(1.0));
        Assert.True(Module1.allNumbers(new object[] { Values.Number(1.0), Values.Real(1, 1, 2.0) }));
        Assert.False(Module1.allNumbers(new object[] { Values.Number(1.0), "a" }));
        Assert.False(Module1.allNumbers(new object[] { mixed }));
        Assert.True(Module1.allStrings(new object[] { "a", strings }));
        Assert.False(Module1.allStrings(new object[] { "a", mixed }));
        Assert.False(Module1.allStrings(new object[] { "a", Values.Number(1.0) }));
        Assert.False(Module1.allStrings(new object[] { Values.Real(1, 1, 2.0) }));
    }

    [Fact]
    public unsafe void NumberHelpers()
    {
        // ExactIntegerLimit is a static double, so it reads 0 until this call sets it to 2^53 =
        // 9007199254740992.
        Module1.InitExactIntegerLimit();
        Assert.Equal(9007199254740992.0, Module1.ExactIntegerLimit);
        // The result is positive even though one operand is negative.
        Assert.Equal(6.0, Module1.Gcd(12.0, -18.0));
        // Returns |z|² with no square root: 3² + 4² = 25.
        Assert.Equal(25.0, Module1.cpxnormsq(3.0, 4.0));
        num_val product = default(num_val);
        num_val left = Values.Number(1.0, 2.0).Data;
        num_val right = Values.Number(3.0, 4.0).Data;
        // (1+2i)(3+4i) = 3 + 4i + 6i + 8i² = −5+10i.
        Module1.ComplexMultiply(ref product, ref left, ref right);
        Assert.Equal((-5.0, 10.0), (product.rp, product.ip));
        // get_rand advances the seed through the pointer, so the next call continues the sequence.
        // The value is compared to 15 decimal places.
        uint seed = 1u;
        Assert.Equal(0.001268419437110424, Module1.get_rand(&seed), 15);
        Assert.Equal(3357800067u, seed);
    }

    [Fact]
    public unsafe void BuildingAndPackingMatrices()
    {
        // An all-zero imaginary array is dropped, leaving m_iarr null.
        MatVal real = (MatVal)Module1.newMatVal(new double[] { 1.0, 2.0, 3.0, 4.0 }, new double[4], 2, 2);
        Assert.Null(real.m_iarr);
        Assert.Equal((2, 2), (real.Rows, real.Cols));
        // Rows and cols of 0 give a column as long as the array (3x1 here), and a nonzero
        // imaginary part is kept.
        MatVal column = (MatVal)Module1.newMatVal(new double[] { 1.0, 2.0, 3.0 }, new double[] { 0.0, 5.0, 0.0 }, 0, 0);
        Assert.Equal((3, 1), (column.Rows, column.Cols));
        Assert.Equal(new double[] { 0.0, 5.0, 0.0 }, column.m_iarr);
        Hashtable table = new Hashtable();
        table[1] = "b";
        // Table entries sit at their column-major index, so key 1 is row 1, column 0.
        MatVal nested = (MatVal)Module1.NewMatValWithTable(new double[] { 1.0, 0.0 }, new double[2], 2, 1, table);
        Assert.Equal("b", nested.GetElement(1, 0));
        Assert.Null(nested.m_iarr);
        // An empty table is dropped, leaving m_parr null.
        Assert.Null(((MatVal)Module1.NewMatValWithTable(new double[] { 1.0 }, new double[1], 1, 1, new Hashtable())).m_parr);
        comp[] packed = Module1.Pack(column, default(comp));
        Assert.Equal((2.0, 5.0), (packed[1].re, packed[1].im));
        // The source holds two columns of three values, each followed by a 9.0 filler at stride 4.
        // The result reverses each column in place order and leaves the fillers out.
        double[] source = { 1.0, 2.0, 3.0, 9.0, 4.0, 5.0, 6.0, 9.0 };
        double[] target = new double[6];
        fixed (double* from = source, to = target)
        {
            Module1.rowReverse(3, 4, 2, from, to);
        }
        Assert.Equal(new double[] { 3.0, 2.0, 1.0, 6.0, 5.0, 4.0 }, target);
    }

    [Fact]
    public void SymmetryTests()
    {
        // Column-major 1, 2, 2, 3 makes a21 = a12 = 2. At 798, a12 = 4 breaks the symmetry, a 2x1
        // matrix is not square, and any complex matrix is refused, even a 1x1.
        Assert.True(Module1.isSymRealMatrix(Values.Real(2, 2, 1.0, 2.0, 2.0, 3.0)));
        Assert.False(Module1.isSymRealMatrix(Values.Real(2, 2, 1.0, 2.0, 4.0, 3.0)));
        Assert.False(Module1.isSymRealMatrix(Values.Real(2, 1, 1.0, 2.0)));
        Assert.False(Module1.isSymRealMatrix(Values.Complex(1, 1, new double[] { 1.0 }, new double[] { 1.0 })));
        double[] real = { 1.0, 2.0, 2.0, 3.0 };
        // Off-diagonal imaginary parts 5 and −5 are conjugates and the diagonal imaginary parts
        // are 0. Equal signs (803), a nonzero diagonal imaginary part (804) or no imaginary array
        // at all (805) is refused.
        Assert.True(Module1.isHermitianMatrix(Values.Complex(2, 2, real, new double[] { 0.0, 5.0, -5.0, 0.0 })));
        Assert.False(Module1.isHermitianMatrix(Values.Complex(2, 2, real, new double[] { 0.0, 5.0, 5.0, 0.0 })));
        Assert.False(Module1.isHermitianMatrix(Values.Complex(2, 2, real, new double[] { 1.0, 5.0, -5.0, 0.0 })));
        Assert.False(Module1.isHermitianMatrix(Values.Real(2, 2, real)));
    }
}
