/*
 * Gives a script runtime its matrix arithmetic, argument tests and raw memory helpers, and
 * declares the native, BLAS and LAPACK entry points it can call. The binary and unary operators
 * follow one pattern: a front method checks operand shapes, then a dispatcher either calls an
 * array-level routine chosen by whether each side has an imaginary array (m_iarr) or a nonzero
 * imaginary scalar, or, when a matrix reports HasPtrs, walks every cell with GetElement and
 * recurses. Nested matrices are therefore handled at any depth, with errors raised through
 * AppException.Raise using operand index 1, 2 or uint.MaxValue. The memory helpers read and write
 * allocator and matrix blocks at fixed byte offsets.
 */
using Efi;
using Mcd;
using Mpl.Run;
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
    /// <summary>
    /// Imported with Cdecl from native.dll; TryGetReal reads any nonzero return as "not a number"
    /// and rejects the value. SuppressUnmanagedCodeSecurity here and on every import below skips
    /// the runtime's per-call security stack walk.
    /// </summary>
    [DllImport("native.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int _isnan(double value);

    /// <summary>
    /// The native.dll imports from here on take an EfiCallContext pointer as their first argument
    /// and return raw pointers (Anyval*, aMatrix*, aComplex*) or plain doubles and uints; none of
    /// them is called within this file.
    /// </summary>
    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe Anyval* dispatchmult(EfiCallContext* p0, aMatrix* p1, aMatrix* p2);

    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe double norm2(EfiCallContext* p0, aMatrix* p1);

    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe aMatrix* cholesky(EfiCallContext* p0, aMatrix* p1);

    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe aMatrix* svd2(EfiCallContext* p0, aMatrix* p1);

    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe aComplex* tr(EfiCallContext* p0, aMatrix* p1);

    /// <summary>
    /// The extra flag is marshalled as UnmanagedType.U1, a one-byte C/C++ bool, rather than the
    /// default four-byte Win32 BOOL; passing it without the attribute would misalign what the
    /// native side reads.
    /// </summary>
    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe aMatrix* inv2(EfiCallContext* p0, aMatrix* p1, [MarshalAs(UnmanagedType.U1)] bool p2);

    /// <summary>
    /// Unlike its neighbours this takes aRealMatrix* rather than aMatrix*, so a caller holding an
    /// aMatrix* needs a real-only matrix to pass here.
    /// </summary>
    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe uint rank(EfiCallContext* p0, aRealMatrix* p1);

    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe aComplex* sigmasum(EfiCallContext* p0, aMatrix* p1);

    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe double norme(EfiCallContext* p0, aMatrix* p1);

    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe aMatrix* mult(EfiCallContext* p0, aMatrix* p1, aMatrix* p2);

    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe double cond1(EfiCallContext* p0, aMatrix* p1);

    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe aMatrix* lu(EfiCallContext* p0, aMatrix* p1);

    /// <summary>
    /// Takes an int count plus a one-byte bool, marshalled the same way as the flag of inv2.
    /// </summary>
    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe aMatrix* mx_power(EfiCallContext* p0, aMatrix* p1, int p2, [MarshalAs(UnmanagedType.U1)] bool p3);

    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe double condi(EfiCallContext* p0, aMatrix* p1);

    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe double normi(EfiCallContext* p0, aMatrix* p1);

    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe aMatrix* geninv(EfiCallContext* p0, aMatrix* p1, double p2);

    /// <summary>
    /// Takes only a uint size and no input matrix, and returns aRealMatrix* rather than aMatrix*.
    /// </summary>
    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe aRealMatrix* identity(EfiCallContext* p0, uint p1);

    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe aMatrix* rref(EfiCallContext* p0, aMatrix* p1);

    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe double norm1(EfiCallContext* p0, aMatrix* p1);

    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe aMatrix* crossprod(EfiCallContext* p0, aMatrix* p1, aMatrix* p2);

    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe double conde(EfiCallContext* p0, aMatrix* p1);

    /// <summary>
    /// ThisCall passes the allocator pointer as the implicit this argument, so this and the two
    /// allocator imports below are member functions of the native allocator object.
    /// ReleaseContextMemory hands a call context to this function cast to an allocator pointer.
    /// </summary>
    [DllImport("native.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void AllocatorRelease(ImcAllocator* allocator);

    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe double cond2(EfiCallContext* p0, aMatrix* p1);

    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe aMatrix* qr(EfiCallContext* p0, aMatrix* p1);

    /// <summary>
    /// NewMatrix calls this when its downward-moving top pointer falls below the limit field it
    /// reads from the allocator; the uint is the number of bytes it needs.
    /// </summary>
    [DllImport("native.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void AllocatorGrow(ImcAllocator* allocator, uint size);

    /// <summary>
    /// Returns raw memory from the allocator; AllocateFrom and AllocateIndexBuffer go through this
    /// call.
    /// </summary>
    [DllImport("native.dll", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* AllocatorAlloc(ImcAllocator* allocator, uint size);

    /// <summary>
    /// The cblas_* routines take sizes, strides and real scalars by value and arrays by pointer,
    /// following the C BLAS interface.
    /// </summary>
    [DllImport("libblas.so.3", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void cblas_daxpy(int p0, double p1, double* p2, int p3, double* p4, int p5);

    [DllImport("libblas.so.3", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void cblas_dcopy(int p0, double* p1, int p2, double* p3, int p4);

    /// <summary>
    /// The LAPACK imports bind the Fortran symbols with a trailing underscore, so every argument,
    /// including sizes, leading dimensions and the single-character job options given as sbyte*, is
    /// passed by pointer. Arrays are column-major and the info result comes back through the last
    /// int pointer.
    /// </summary>
    [DllImport("liblapack.so.3", EntryPoint = "dgeev_", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void dgeev(sbyte* p0, sbyte* p1, int* p2, double* p3, int* p4, double* p5, double* p6, double* p7, int* p8, double* p9, int* p10, double* p11, int* p12, int* p13);

    [DllImport("liblapack.so.3", EntryPoint = "dgelsy_", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void dgelsy(int* p0, int* p1, int* p2, double* p3, int* p4, double* p5, int* p6, int* p7, double* p8, int* p9, double* p10, int* p11, int* p12);

    /// <summary>
    /// The complex LAPACK imports take _MKL_Complex16 arrays for matrix data and, where the routine
    /// needs real workspace or real outputs such as singular values, separate double arrays.
    /// </summary>
    [DllImport("liblapack.so.3", EntryPoint = "zgesvd_", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void zgesvd(sbyte* p0, sbyte* p1, int* p2, int* p3, _MKL_Complex16* p4, int* p5, double* p6, _MKL_Complex16* p7, int* p8, _MKL_Complex16* p9, int* p10, _MKL_Complex16* p11, int* p12, double* p13, int* p14);

    [DllImport("liblapack.so.3", EntryPoint = "zgelsy_", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void zgelsy(int* p0, int* p1, int* p2, _MKL_Complex16* p3, int* p4, _MKL_Complex16* p5, int* p6, int* p7, double* p8, int* p9, _MKL_Complex16* p10, int* p11, double* p12, int* p13);

    [DllImport("liblapack.so.3", EntryPoint = "zheev_", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void zheev(sbyte* p0, sbyte* p1, int* p2, _MKL_Complex16* p3, int* p4, double* p5, _MKL_Complex16* p6, int* p7, double* p8, int* p9);

    [DllImport("liblapack.so.3", EntryPoint = "zgetri_", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void zgetri(int* p0, _MKL_Complex16* p1, int* p2, int* p3, _MKL_Complex16* p4, int* p5, int* p6);

    /// <summary>
    /// Complex scalars and the result go through void* pointers because the cblas complex routines
    /// take them by address; this variant conjugates its first vector, while cblas_zdotu_sub below
    /// does not.
    /// </summary>
    [DllImport("libblas.so.3", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void cblas_zdotc_sub(int p0, void* p1, int p2, void* p3, int p4, void* p5);

    /// <summary>
    /// Alpha and beta are passed as void* pointers to complex values, whereas cblas_dgemm below
    /// takes its real alpha and beta as doubles by value.
    /// </summary>
    [DllImport("libblas.so.3", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void cblas_zgemm(int p0, int p1, int p2, int p3, int p4, int p5, void* p6, void* p7, int p8, void* p9, int p10, void* p11, void* p12, int p13);

    [DllImport("liblapack.so.3", EntryPoint = "dsyev_", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void dsyev(sbyte* p0, sbyte* p1, int* p2, double* p3, int* p4, double* p5, double* p6, int* p7, int* p8);

    [DllImport("liblapack.so.3", EntryPoint = "dsytri_", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void dsytri(sbyte* p0, int* p1, double* p2, int* p3, int* p4, double* p5, int* p6);

    [DllImport("liblapack.so.3", EntryPoint = "dsytrf_", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void dsytrf(sbyte* p0, int* p1, double* p2, int* p3, int* p4, double* p5, int* p6, int* p7);

    [DllImport("liblapack.so.3", EntryPoint = "zggev_", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void zggev(sbyte* p0, sbyte* p1, int* p2, _MKL_Complex16* p3, int* p4, _MKL_Complex16* p5, int* p6, _MKL_Complex16* p7, _MKL_Complex16* p8, _MKL_Complex16* p9, int* p10, _MKL_Complex16* p11, int* p12, _MKL_Complex16* p13, int* p14, double* p15, int* p16);

    [DllImport("liblapack.so.3", EntryPoint = "dgesv_", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void dgesv(int* p0, int* p1, double* p2, int* p3, int* p4, double* p5, int* p6, int* p7);

    [DllImport("liblapack.so.3", EntryPoint = "zgeev_", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void zgeev(sbyte* p0, sbyte* p1, int* p2, _MKL_Complex16* p3, int* p4, _MKL_Complex16* p5, _MKL_Complex16* p6, int* p7, _MKL_Complex16* p8, int* p9, _MKL_Complex16* p10, int* p11, double* p12, int* p13);

    [DllImport("libblas.so.3", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void cblas_dgemv(int p0, int p1, int p2, int p3, double p4, double* p5, int p6, double* p7, int p8, double p9, double* p10, int p11);

    [DllImport("liblapack.so.3", EntryPoint = "zgesv_", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void zgesv(int* p0, int* p1, _MKL_Complex16* p2, int* p3, int* p4, _MKL_Complex16* p5, int* p6, int* p7);

    [DllImport("liblapack.so.3", EntryPoint = "dggev_", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void dggev(sbyte* p0, sbyte* p1, int* p2, double* p3, int* p4, double* p5, int* p6, double* p7, double* p8, double* p9, double* p10, int* p11, double* p12, int* p13, double* p14, int* p15, int* p16);

    [DllImport("libblas.so.3", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void cblas_zdotu_sub(int p0, void* p1, int p2, void* p3, int p4, void* p5);

    [DllImport("liblapack.so.3", EntryPoint = "dgesvd_", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void dgesvd(sbyte* p0, sbyte* p1, int* p2, int* p3, double* p4, int* p5, double* p6, double* p7, int* p8, double* p9, int* p10, double* p11, int* p12, int* p13);

    [DllImport("liblapack.so.3", EntryPoint = "zladiv_", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void zladiv(_MKL_Complex16* p0, _MKL_Complex16* p1, _MKL_Complex16* p2);

    [DllImport("libblas.so.3", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void cblas_zgemv(int p0, int p1, int p2, int p3, void* p4, void* p5, int p6, void* p7, int p8, void* p9, void* p10, int p11);

    [DllImport("liblapack.so.3", EntryPoint = "dgetrf_", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void dgetrf(int* p0, int* p1, double* p2, int* p3, int* p4, int* p5);

    [DllImport("liblapack.so.3", EntryPoint = "dgetri_", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void dgetri(int* p0, double* p1, int* p2, int* p3, double* p4, int* p5, int* p6);

    [DllImport("liblapack.so.3", EntryPoint = "zgetrf_", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void zgetrf(int* p0, int* p1, _MKL_Complex16* p2, int* p3, int* p4, int* p5);

    [DllImport("libblas.so.3", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void cblas_dgemm(int p0, int p1, int p2, int p3, int p4, int p5, double p6, double* p7, int p8, double* p9, int p10, double p11, double* p12, int p13);

    [DllImport("libblas.so.3", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe double cblas_ddot(int p0, double* p1, int p2, double* p3, int p4);

    [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NativeKernel(int p0, int p1, int p2, double* p3, double* p4, int* p5, int p6);

    /// <summary>
    /// Succeeds only for a NumVal whose IsReal flag is nonzero and whose real part is not NaN; any
    /// other object, a null included, yields false. ret may be null, in which case only the test is
    /// made.
    /// </summary>
    internal unsafe static bool TryGetReal(object v, double* ret)
    {
        NumVal number = v as NumVal;
        if ((object)number == null)
        {
            return false;
        }
        if (number.IsReal == 0)
        {
            return false;
        }
        // The NaN test reads the stored real part Data.rp directly, while the value written out
        // comes from asReal().
        if (_isnan(number.Data.rp) != 0)
        {
            return false;
        }
        if (ret != null)
        {
            *ret = number.asReal();
        }
        return true;
    }

    /// <summary>
    /// Builds the double limit by square-and-multiply over the bits of the exponent 53 (binary
    /// 110101). Trace: bit 1 sets result 2 and factor becomes 4; bit 0 leaves factor 16; bit 1
    /// gives result 32 and factor 256; bit 0 leaves factor 65536; bit 1 gives result 2^21 and
    /// factor 2^32; the last bit gives result 2^53.
    /// </summary>
    internal static void InitExactIntegerLimit()
    {
        uint exponent = 53u;
        double result = 1.0;
        double factor = 2.0;
        while (true)
        {
            if ((exponent & 1) != 0)
            {
                result *= factor;
            }
            exponent >>= 1;
            // Breaking before squaring avoids a last, unused squaring of factor once no exponent
            // bits remain.
            if (exponent == 0)
            {
                break;
            }
            factor *= factor;
        }
        // 2^53 = 9007199254740992, the point past which a double can no longer hold every integer
        // exactly.
        ExactIntegerLimit = result;
    }

    /// <summary>
    /// Euclid's algorithm on doubles using the % remainder. Trace Gcd(12, 18): the pairs go (18,
    /// 12), (12, 6), (6, 0), and the result is 6. With y equal to 0 the loop is skipped and the
    /// result is |x|, so Gcd(0, 0) returns 0.
    /// </summary>
    internal static double Gcd(double x, double y)
    {
        if (y != 0.0)
        {
            double previous;
            do
            {
                previous = x;
                x = y;
                y = previous % y;
            }
            while (y != 0.0);
        }
        // The absolute value is needed because % keeps the sign of the dividend: Gcd(-4, 6) passes
        // through (6, -4) and (-4, 2), then -4 % 2 gives -0.0, which ends the loop, and |2| = 2 is
        // returned.
        return Math.Abs(x);
    }

    /// <summary>
    /// Returns 0 when a counts as an integer in int range, 2 when it is above int.MaxValue, 3 when
    /// it is below int.MinValue, and 1 when it has a fractional part. For example, 2147483648.0
    /// gives 2, 2.5 gives 1, and 7.0 gives 0.
    /// </summary>
    internal static int ClassifyInteger(double a)
    {
        if (a > int.MaxValue)
        {
            return 2;
        }
        if (a < int.MinValue)
        {
            return 3;
        }
        // This check catches tiny nonzero values such as 1e-11, for which the tolerance test below
        // would otherwise return 0, because floor(1e-11 + 0.1) is 0 and the difference stays below
        // 1e-10.
        if ((int)Math.Floor(Math.Abs(a)) == 0 && a != 0.0)
        {
            return 1;
        }
        // Adding 0.1 before Floor lets values just under an integer round up. For
        // 2.99999999999999, floor(3.09999999999999) is 3 and the difference of about 1e-14 counts
        // as an integer, while for 2.5, floor(2.6) is 2 and the difference of 0.5 yields 1.
        if (Math.Abs(a - Math.Floor(a + 0.1)) > 1E-10)
        {
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Accepts only a MatVal with exactly one column; anything else is reported through
    /// AppException.Raise with the caller's message and parameter index. The object returned is the
    /// cast result, which is null for a non-MatVal.
    /// </summary>
    internal static MatVal RequireVector(object v, uint param, string msg)
    {
        MatVal matrix = v as MatVal;
        if ((object)matrix == null || matrix.Cols != 1)
        {
            AppException.Raise(msg, param);
        }
        return matrix;
    }

    /// <summary>
    /// Accepts a NumVal only when its imaginary part is exactly zero and ClassifyInteger reports
    /// code 0 for the real part, which covers near-integers within 1e-10. The converted value comes
    /// from NumVal.asInt(v) and is written only when ret is not null.
    /// </summary>
    internal unsafe static bool TryGetInteger(object v, int* ret)
    {
        NumVal number = v as NumVal;
        if ((object)number == null)
        {
            return false;
        }
        if (number.Data.ip != 0.0)
        {
            return false;
        }
        if (ClassifyInteger(number.Data.rp) != 0)
        {
            return false;
        }
        if (ret != null)
        {
            *ret = NumVal.asInt(v);
        }
        return true;
    }

    /// <summary>
    /// The call context pointer is reinterpreted as an ImcAllocator pointer, so the release acts on
    /// whatever allocator object sits at the start of the context.
    /// </summary>
    internal unsafe static void ReleaseContextMemory(EfiCallContext* context)
    {
        AllocatorRelease((ImcAllocator*)context);
    }

    /// <summary>
    /// Interleaves the real and imaginary parts from PackReal and PackImag into one comp per
    /// element. The length comes from the real array, so the imaginary array must be at least that
    /// long; the second parameter is never read.
    /// </summary>
    internal static comp[] Pack(MatVal X, comp ignored)
    {
        double[] realParts = X.PackReal();
        double[] imagParts = X.PackImag();
        comp[] packed = new comp[realParts.Length];
        packed.Initialize();
        for (int index = 0; index < packed.Length; index++)
        {
            comp value = default(comp);
            value.re = realParts[index];
            value.im = imagParts[index];
            packed[index] = value;
        }
        return packed;
    }

    /// <summary>
    /// The shape check uses operand index 1 because the matrix is the left operand; the call then
    /// goes on to VecScalarOpA, which does no shape check of its own.
    /// </summary>
    internal static MatVal CheckedVecScalarOpA(MatVal matrix, NumVal scalar)
    {
        if (matrix.Data.m_cols != 1)
        {
            AppException.Raise("must be vector", 1u);
        }
        return VecScalarOpA(matrix, scalar);
    }

    /// <summary>
    /// Index 2 is reported because the vector is the right operand here, while ScalarVecOpA still
    /// takes the matrix first and the scalar second.
    /// </summary>
    internal static MatVal CheckedScalarVecOpA(NumVal scalar, MatVal matrix)
    {
        if (matrix.Data.m_cols != 1)
        {
            AppException.Raise("must be vector", 2u);
        }
        return ScalarVecOpA(matrix, scalar);
    }

    /// <summary>
    /// The three-way choice works as follows: a matrix of object cells (HasPtrs) is walked cell by
    /// cell, a matrix without an imaginary array goes to the real-array routine, and any other
    /// matrix goes to the complex-array routine.
    /// </summary>
    internal static MatVal UnaryOp(MatVal matrix)
    {
        return matrix.HasPtrs ? NestedUnaryOp(matrix) : ((matrix.m_iarr == null) ? NegatedRealArray(matrix) : NegatedComplexArray(matrix));
    }

    /// <summary>
    /// Performs the same check and call as CheckedVecScalarOpA; the nested walkers call this form
    /// on cells that are matrices.
    /// </summary>
    internal static MatVal ElementVecScalarOpA(MatVal matrix, NumVal scalar)
    {
        if (matrix.Data.m_cols != 1)
        {
            AppException.Raise("must be vector", 1u);
        }
        return VecScalarOpA(matrix, scalar);
    }

    /// <summary>
    /// Mirrors CheckedScalarVecOpA, reporting index 2 because the vector stands on the right of the
    /// operator.
    /// </summary>
    internal static MatVal ElementScalarVecOpA(MatVal matrix, NumVal scalar)
    {
        if (matrix.Data.m_cols != 1)
        {
            AppException.Raise("must be vector", 2u);
        }
        return ScalarVecOpA(matrix, scalar);
    }

    /// <summary>
    /// Does the same routing as UnaryOp; NestedUnaryOp recurses through this method, so nested
    /// cells that are themselves nested are handled at any depth.
    /// </summary>
    internal static MatVal ElementUnaryOp(MatVal mx)
    {
        if (mx.HasPtrs)
        {
            return NestedUnaryOp(mx);
        }
        return (mx.m_iarr == null) ? NegatedRealArray(mx) : NegatedComplexArray(mx);
    }

    /// <summary>
    /// Performs no shape check, so callers must first confirm a single column. A real array times a
    /// scalar with a zero imaginary part stays on the real-only routine, so a real input is not
    /// promoted to complex.
    /// </summary>
    internal static MatVal VecScalarOpA(MatVal matrix, NumVal scalar)
    {
        if (matrix.HasPtrs)
        {
            return NestedVecScalarOpA(matrix, scalar);
        }
        if (matrix.m_iarr != null)
        {
            return ComplexArrayTimesScalar(matrix, ref scalar.Data);
        }
        return (scalar.Data.ip != 0.0) ? RealArrayTimesComplexScalar(matrix, ref scalar.Data) : RealArrayTimesRealScalar(matrix, ref scalar.Data);
    }

    /// <summary>
    /// Mirrors VecScalarOpA for the scalar-on-the-left form; the array routines take the matrix
    /// first and the scalar second, and the order of the operation is carried by which routine is
    /// chosen.
    /// </summary>
    internal static MatVal ScalarVecOpA(MatVal matrix, NumVal scalar)
    {
        if (matrix.HasPtrs)
        {
            return NestedScalarVecOpA(matrix, scalar);
        }
        if (matrix.m_iarr != null)
        {
            return ScalarTimesComplexArray(matrix, ref scalar.Data);
        }
        return (scalar.Data.ip != 0.0) ? ComplexScalarTimesRealArray(matrix, ref scalar.Data) : RealScalarTimesRealArray(matrix, ref scalar.Data);
    }

    /// <summary>
    /// Builds a result of the same shape and fills it cell by cell, column by column. A NumVal cell
    /// goes to NegatedNumber and a MatVal cell recurses through ElementUnaryOp; any other cell is
    /// reported as operand 1.
    /// </summary>
    internal static MatVal NestedUnaryOp(MatVal x)
    {
        int rows = x.Data.m_rows;
        int cols = x.Data.m_cols;
        MatVal result = new MatVal(rows, cols);
        for (int col = 0; col < cols; col++)
        {
            for (int row = 0; row < rows; row++)
            {
                object element = x.GetElement(row, col);
                object value;
                NumVal elementScalar = element as NumVal;
                if ((object)elementScalar != null)
                {
                    value = NegatedNumber(elementScalar);
                }
                else
                {
                    MatVal elementMatrix = element as MatVal;
                    if ((object)elementMatrix == null)
                    {
                        AppException.Raise("must be a scalar or a matrix", 1u);
                        // If Raise returns, the partly filled result goes back to the caller, with
                        // the cells after this one left unset.
                        return result;
                    }
                    value = ElementUnaryOp(elementMatrix);
                }
                result.SetElement(row, col, value);
            }
        }
        return result;
    }

    /// <summary>
    /// Array-level counterpart of the Over routines: a complex matrix uses one routine whatever the
    /// scalar, while a real matrix chooses by whether the scalar's imaginary part is nonzero.
    /// </summary>
    internal static MatVal MatScalarOpA(MatVal matrix, NumVal scalar)
    {
        if (matrix.HasPtrs)
        {
            return NestedMatScalarOpA(matrix, scalar);
        }
        if (matrix.m_iarr != null)
        {
            return ComplexArrayOverScalar(matrix, ref scalar.Data);
        }
        return (scalar.Data.ip != 0.0) ? RealArrayOverComplexScalar(matrix, ref scalar.Data) : RealArrayOverRealScalar(matrix, ref scalar.Data);
    }

    /// <summary>
    /// The same routing as MatScalarOpA with the scalar as the left operand, using the ScalarOver…
    /// routines and NestedScalarMatOpA.
    /// </summary>
    internal static MatVal ScalarMatOpA(MatVal matrix, NumVal scalar)
    {
        if (matrix.HasPtrs)
        {
            return NestedScalarMatOpA(matrix, scalar);
        }
        if (matrix.m_iarr != null)
        {
            return ScalarOverComplexArray(matrix, ref scalar.Data);
        }
        return (scalar.Data.ip != 0.0) ? ComplexScalarOverRealArray(matrix, ref scalar.Data) : RealScalarOverRealArray(matrix, ref scalar.Data);
    }

    /// <summary>
    /// Both operands must be single-column and of equal length before dispatch. For example, a 3x1
    /// and a 4x1 pass the column checks but fail the length check, which reports uint.MaxValue
    /// rather than operand index 1 or 2.
    /// </summary>
    internal static MatVal VecVecOpA(MatVal left, MatVal right)
    {
        if (left.Data.m_cols != 1)
        {
            AppException.Raise("must be vector", 1u);
        }
        if (right.Data.m_cols != 1)
        {
            AppException.Raise("must be vector", 2u);
        }
        if (left.Data.m_rows != right.Data.m_rows)
        {
            AppException.Raise("array size mismatch", uint.MaxValue);
        }
        return DispatchVecVecOpA(left, right);
    }

    /// <summary>
    /// Same routing pattern as MatScalarOpA, but sends the call to the Minus routines and to
    /// NestedMatScalarOpC.
    /// </summary>
    internal static MatVal MatScalarOpC(MatVal matrix, NumVal scalar)
    {
        if (matrix.HasPtrs)
        {
            return NestedMatScalarOpC(matrix, scalar);
        }
        if (matrix.m_iarr != null)
        {
            return ComplexArrayMinusScalar(matrix, ref scalar.Data);
        }
        return (scalar.Data.ip != 0.0) ? RealArrayMinusComplexScalar(matrix, ref scalar.Data) : RealArrayMinusRealScalar(matrix, ref scalar.Data);
    }

    /// <summary>
    /// The scalar-on-the-left counterpart of MatScalarOpC, using the ScalarMinus… routines and
    /// NestedScalarMatOpC.
    /// </summary>
    internal static MatVal ScalarMatOpC(MatVal matrix, NumVal scalar)
    {
        if (matrix.HasPtrs)
        {
            return NestedScalarMatOpC(matrix, scalar);
        }
        if (matrix.m_iarr != null)
        {
            return ScalarMinusComplexArray(matrix, ref scalar.Data);
        }
        return (scalar.Data.ip != 0.0) ? ComplexScalarMinusRealArray(matrix, ref scalar.Data) : RealScalarMinusRealArray(matrix, ref scalar.Data);
    }

    /// <summary>
    /// Requires identical row and column counts; on a mismatch it raises and returns null, so a
    /// caller that continues after Raise receives null instead of a matrix.
    /// </summary>
    internal static MatVal MatMatOpC(MatVal left, MatVal right)
    {
        if (left.Data.m_rows == right.Data.m_rows && left.Data.m_cols == right.Data.m_cols)
        {
            return DispatchMatMatOpC(left, right);
        }
        AppException.Raise("array size mismatch", uint.MaxValue);
        return null;
    }

    /// <summary>
    /// Walks the nested matrix cell by cell, pairing each cell with the scalar. A scalar cell goes
    /// to NumberTimesNumber, and a matrix cell goes to ElementVecScalarOpA, which requires that
    /// cell to be a column vector.
    /// </summary>
    internal static MatVal NestedVecScalarOpA(MatVal matrix, NumVal scalar)
    {
        int rows = matrix.Data.m_rows;
        int cols = matrix.Data.m_cols;
        MatVal result = new MatVal(rows, cols);
        for (int col = 0; col < cols; col++)
        {
            for (int row = 0; row < rows; row++)
            {
                object element = matrix.GetElement(row, col);
                object value;
                NumVal elementScalar = element as NumVal;
                if ((object)elementScalar != null)
                {
                    // The scalar argument is tested as NumVal first and only then as MatVal, so a
                    // null scalar falls through both tests and is reported as operand 2.
                    NumVal otherScalar = (object)scalar as NumVal;
                    if ((object)otherScalar != null)
                    {
                        value = NumberTimesNumber(elementScalar, otherScalar);
                    }
                    else
                    {
                        MatVal otherMatrix = (object)scalar as MatVal;
                        if ((object)otherMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a vector", 2u);
                            return result;
                        }
                        // In this branch the roles swap: the other operand supplies the vector and
                        // the scalar cell supplies the scalar.
                        value = ElementScalarVecOpA(otherMatrix, elementScalar);
                    }
                }
                else
                {
                    MatVal elementMatrix = element as MatVal;
                    if ((object)elementMatrix == null)
                    {
                        AppException.Raise("must be a scalar or a vector", 1u);
                        return result;
                    }
                    NumVal otherScalar = (object)scalar as NumVal;
                    if ((object)otherScalar != null)
                    {
                        value = ElementVecScalarOpA(elementMatrix, otherScalar);
                    }
                    else
                    {
                        MatVal otherMatrix = (object)scalar as MatVal;
                        if ((object)otherMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a vector", 2u);
                            return result;
                        }
                        // A matrix cell paired with a matrix operand goes through VecVecOpA, which
                        // applies the column and equal-length checks to that pair.
                        value = VecVecOpA(elementMatrix, otherMatrix);
                    }
                }
                result.SetElement(row, col, value);
            }
        }
        return result;
    }

    /// <summary>
    /// Mirror of NestedVecScalarOpA for the scalar-on-the-left form. Scalar pairs use
    /// NumberTimesNumberReversed, matrix cells go to ElementScalarVecOpA, and matrix pairs go to
    /// VecVecOpB; here a failure on the scalar side is reported as index 1 and a failure on a cell
    /// as index 2.
    /// </summary>
    internal static MatVal NestedScalarVecOpA(MatVal matrix, NumVal scalar)
    {
        int rows = matrix.Data.m_rows;
        int cols = matrix.Data.m_cols;
        MatVal result = new MatVal(rows, cols);
        for (int col = 0; col < cols; col++)
        {
            for (int row = 0; row < rows; row++)
            {
                object element = matrix.GetElement(row, col);
                object value;
                NumVal elementScalar = element as NumVal;
                if ((object)elementScalar != null)
                {
                    NumVal otherScalar = (object)scalar as NumVal;
                    if ((object)otherScalar != null)
                    {
                        value = NumberTimesNumberReversed(elementScalar, otherScalar);
                    }
                    else
                    {
                        MatVal otherMatrix = (object)scalar as MatVal;
                        if ((object)otherMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a vector", 1u);
                            return result;
                        }
                        // VecScalarOpB does no shape check, so the single-column rule is enforced
                        // here before the call.
                        if (otherMatrix.Data.m_cols != 1)
                        {
                            AppException.Raise("must be vector", 2u);
                            return result;
                        }
                        value = VecScalarOpB(otherMatrix, elementScalar);
                    }
                }
                else
                {
                    MatVal elementMatrix = element as MatVal;
                    if ((object)elementMatrix == null)
                    {
                        AppException.Raise("must be a scalar or a vector", 2u);
                        return result;
                    }
                    NumVal otherScalar = (object)scalar as NumVal;
                    if ((object)otherScalar != null)
                    {
                        value = ElementScalarVecOpA(elementMatrix, otherScalar);
                    }
                    else
                    {
                        MatVal otherMatrix = (object)scalar as MatVal;
                        if ((object)otherMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a vector", 1u);
                            return result;
                        }
                        value = VecVecOpB(elementMatrix, otherMatrix);
                    }
                }
                result.SetElement(row, col, value);
            }
        }
        return result;
    }

    /// <summary>
    /// Elementwise walk for the Over family; matrix cells may have any shape, so the error text
    /// says "matrix" rather than "vector". Scalar pairs use NumberOverNumber, matrix cells use
    /// MatScalarOpA, and matrix pairs use ArrayOverArray.
    /// </summary>
    internal static MatVal NestedMatScalarOpA(MatVal matrix, NumVal scalar)
    {
        int rows = matrix.Data.m_rows;
        int cols = matrix.Data.m_cols;
        MatVal result = new MatVal(rows, cols);
        for (int col = 0; col < cols; col++)
        {
            for (int row = 0; row < rows; row++)
            {
                object element = matrix.GetElement(row, col);
                object value;
                NumVal elementScalar = element as NumVal;
                if ((object)elementScalar != null)
                {
                    NumVal otherScalar = (object)scalar as NumVal;
                    if ((object)otherScalar != null)
                    {
                        value = NumberOverNumber(elementScalar, otherScalar);
                    }
                    else
                    {
                        MatVal otherMatrix = (object)scalar as MatVal;
                        if ((object)otherMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a matrix", 2u);
                            return result;
                        }
                        // The scalar cell becomes the scalar argument of ScalarMatOpA, with the
                        // other matrix as its matrix argument.
                        value = ScalarMatOpA(otherMatrix, elementScalar);
                    }
                }
                else
                {
                    MatVal elementMatrix = element as MatVal;
                    if ((object)elementMatrix == null)
                    {
                        AppException.Raise("must be a scalar or a matrix", 1u);
                        return result;
                    }
                    NumVal otherScalar = (object)scalar as NumVal;
                    if ((object)otherScalar != null)
                    {
                        value = MatScalarOpA(elementMatrix, otherScalar);
                    }
                    else
                    {
                        MatVal otherMatrix = (object)scalar as MatVal;
                        if ((object)otherMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a matrix", 2u);
                            return result;
                        }
                        value = ArrayOverArray(elementMatrix, otherMatrix);
                    }
                }
                result.SetElement(row, col, value);
            }
        }
        return result;
    }

    /// <summary>
    /// Scalar-on-the-left mirror of NestedMatScalarOpA. Scalar pairs use NumberOverNumberReversed,
    /// and a matrix paired with a scalar cell goes to MatScalarOpB; operand indices are swapped
    /// relative to the non-reversed walker.
    /// </summary>
    internal static MatVal NestedScalarMatOpA(MatVal matrix, NumVal scalar)
    {
        int rows = matrix.Data.m_rows;
        int cols = matrix.Data.m_cols;
        MatVal result = new MatVal(rows, cols);
        for (int col = 0; col < cols; col++)
        {
            for (int row = 0; row < rows; row++)
            {
                object element = matrix.GetElement(row, col);
                object value;
                NumVal elementScalar = element as NumVal;
                if ((object)elementScalar != null)
                {
                    NumVal otherScalar = (object)scalar as NumVal;
                    if ((object)otherScalar != null)
                    {
                        value = NumberOverNumberReversed(elementScalar, otherScalar);
                    }
                    else
                    {
                        MatVal otherMatrix = (object)scalar as MatVal;
                        if ((object)otherMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a matrix", 1u);
                            return result;
                        }
                        value = MatScalarOpB(otherMatrix, elementScalar);
                    }
                }
                else
                {
                    MatVal elementMatrix = element as MatVal;
                    if ((object)elementMatrix == null)
                    {
                        AppException.Raise("must be a scalar or a matrix", 2u);
                        return result;
                    }
                    NumVal otherScalar = (object)scalar as NumVal;
                    if ((object)otherScalar != null)
                    {
                        value = ScalarMatOpA(elementMatrix, otherScalar);
                    }
                    else
                    {
                        MatVal otherMatrix = (object)scalar as MatVal;
                        if ((object)otherMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a matrix", 1u);
                            return result;
                        }
                        value = ArrayOverArray(elementMatrix, otherMatrix);
                    }
                }
                result.SetElement(row, col, value);
            }
        }
        return result;
    }

    /// <summary>
    /// The four array routines cover the real/complex combinations of left and right and are used
    /// only when neither side has object cells. If either side has them, the nested walk handles
    /// both.
    /// </summary>
    internal static MatVal DispatchVecVecOpA(MatVal left, MatVal right)
    {
        if (!left.HasPtrs && !right.HasPtrs)
        {
            return (left.m_iarr == null) ? ((right.m_iarr == null) ? RealArrayTimesRealArray(left, right) : RealArrayTimesComplexArray(left, right)) : ((right.m_iarr == null) ? ComplexArrayTimesRealArray(left, right) : ComplexArrayTimesComplexArray(left, right));
        }
        return NestedVecVecOpA(left, right);
    }

    /// <summary>
    /// Elementwise walk for the Minus family with the scalar on the right. Scalar pairs use
    /// NumberMinusNumber, a scalar cell with a matrix operand uses ScalarMatOpC, matrix cells use
    /// MatScalarOpC, and matrix pairs use MatMatOpC with its equal-shape check.
    /// </summary>
    internal static MatVal NestedMatScalarOpC(MatVal matrix, NumVal scalar)
    {
        int rows = matrix.Data.m_rows;
        int cols = matrix.Data.m_cols;
        MatVal result = new MatVal(rows, cols);
        for (int col = 0; col < cols; col++)
        {
            for (int row = 0; row < rows; row++)
            {
                object element = matrix.GetElement(row, col);
                object value;
                NumVal elementScalar = element as NumVal;
                if ((object)elementScalar != null)
                {
                    NumVal otherScalar = (object)scalar as NumVal;
                    if ((object)otherScalar != null)
                    {
                        value = NumberMinusNumber(elementScalar, otherScalar);
                    }
                    else
                    {
                        MatVal otherMatrix = (object)scalar as MatVal;
                        if ((object)otherMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a matrix", 2u);
                            return result;
                        }
                        value = ScalarMatOpC(otherMatrix, elementScalar);
                    }
                }
                else
                {
                    MatVal elementMatrix = element as MatVal;
                    if ((object)elementMatrix == null)
                    {
                        AppException.Raise("must be a scalar or a matrix", 1u);
                        return result;
                    }
                    NumVal otherScalar = (object)scalar as NumVal;
                    if ((object)otherScalar != null)
                    {
                        value = MatScalarOpC(elementMatrix, otherScalar);
                    }
                    else
                    {
                        MatVal otherMatrix = (object)scalar as MatVal;
                        if ((object)otherMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a matrix", 2u);
                            return result;
                        }
                        value = MatMatOpC(elementMatrix, otherMatrix);
                    }
                }
                result.SetElement(row, col, value);
            }
        }
        return result;
    }

    /// <summary>
    /// Scalar-on-the-left walk for the Minus family. A scalar cell against a matrix goes to
    /// MatScalarOpD, and matrix pairs go to MatMatOpE, whose dispatcher uses the Reversed
    /// subtraction routines; operand indices are swapped relative to NestedMatScalarOpC.
    /// </summary>
    internal static MatVal NestedScalarMatOpC(MatVal matrix, NumVal scalar)
    {
        int rows = matrix.Data.m_rows;
        int cols = matrix.Data.m_cols;
        MatVal result = new MatVal(rows, cols);
        for (int col = 0; col < cols; col++)
        {
            for (int row = 0; row < rows; row++)
            {
                object element = matrix.GetElement(row, col);
                object value;
                NumVal elementScalar = element as NumVal;
                if ((object)elementScalar != null)
                {
                    NumVal otherScalar = (object)scalar as NumVal;
                    if ((object)otherScalar != null)
                    {
                        value = NumberMinusNumberReversed(elementScalar, otherScalar);
                    }
                    else
                    {
                        MatVal otherMatrix = (object)scalar as MatVal;
                        if ((object)otherMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a matrix", 1u);
                            return result;
                        }
                        value = MatScalarOpD(otherMatrix, elementScalar);
                    }
                }
                else
                {
                    MatVal elementMatrix = element as MatVal;
                    if ((object)elementMatrix == null)
                    {
                        AppException.Raise("must be a scalar or a matrix", 2u);
                        return result;
                    }
                    NumVal otherScalar = (object)scalar as NumVal;
                    if ((object)otherScalar != null)
                    {
                        value = ScalarMatOpC(elementMatrix, otherScalar);
                    }
                    else
                    {
                        MatVal otherMatrix = (object)scalar as MatVal;
                        if ((object)otherMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a matrix", 1u);
                            return result;
                        }
                        value = MatMatOpE(elementMatrix, otherMatrix);
                    }
                }
                result.SetElement(row, col, value);
            }
        }
        return result;
    }

    /// <summary>
    /// Chooses one of the four real/complex subtraction routines for two flat arrays, and falls
    /// back to the nested walk when either operand holds object cells.
    /// </summary>
    internal static MatVal DispatchMatMatOpC(MatVal left, MatVal right)
    {
        if (!left.HasPtrs && !right.HasPtrs)
        {
            return (left.m_iarr == null) ? ((right.m_iarr == null) ? RealArrayMinusRealArray(left, right) : RealArrayMinusComplexArray(left, right)) : ((right.m_iarr == null) ? ComplexArrayMinusRealArray(left, right) : ComplexArrayMinusComplexArray(left, right));
        }
        return NestedMatMatOpC(left, right);
    }

    /// <summary>
    /// Computes x times y into res. When y has no imaginary part the cross terms are skipped:
    /// (1+2i)*3 gives 3+6i. The general case follows (a+bi)(c+di) = (ac-bd) + (bc+ad)i, so x = 1+2i
    /// and y = 3+4i give -5+10i.
    /// </summary>
    internal static void ComplexMultiply(ref num_val res, ref num_val x, ref num_val y)
    {
        if (y.ip == 0.0)
        {
            res.ip = x.ip * y.rp;
            res.rp = x.rp * y.rp;
        }
        else
        {
            res.rp = x.rp * y.rp - x.ip * y.ip;
            res.ip = x.ip * y.rp + x.rp * y.ip;
        }
    }

    /// <summary>
    /// Pairs the cells of left and right at the same (row, col) over left's shape, so right must
    /// have at least left's dimensions; VecVecOpA ensures this when it is the caller. Each pair is
    /// routed by whether each cell is a scalar or a matrix.
    /// </summary>
    internal static MatVal NestedVecVecOpA(MatVal left, MatVal right)
    {
        int rows = left.Data.m_rows;
        int cols = left.Data.m_cols;
        MatVal result = new MatVal(rows, cols);
        for (int col = 0; col < cols; col++)
        {
            for (int row = 0; row < rows; row++)
            {
                object rightElement = right.GetElement(row, col);
                object leftElement = left.GetElement(row, col);
                object value;
                NumVal leftScalar = leftElement as NumVal;
                if ((object)leftScalar != null)
                {
                    NumVal rightScalar = rightElement as NumVal;
                    if ((object)rightScalar != null)
                    {
                        value = NumberTimesNumber(leftScalar, rightScalar);
                    }
                    else
                    {
                        MatVal rightMatrix = rightElement as MatVal;
                        if ((object)rightMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a vector", 2u);
                            return result;
                        }
                        // ScalarVecOpA does not check shape, so the single-column rule for the
                        // right cell is applied here.
                        if (rightMatrix.Data.m_cols != 1)
                        {
                            AppException.Raise("must be vector", 2u);
                            return result;
                        }
                        value = ScalarVecOpA(rightMatrix, leftScalar);
                    }
                }
                else
                {
                    MatVal leftMatrix = leftElement as MatVal;
                    if ((object)leftMatrix == null)
                    {
                        AppException.Raise("must be a scalar or a vector", 1u);
                        return result;
                    }
                    NumVal rightScalar = rightElement as NumVal;
                    if ((object)rightScalar != null)
                    {
                        // The same inline vector check is applied to the left cell before
                        // VecScalarOpA, which performs none itself.
                        if (leftMatrix.Data.m_cols != 1)
                        {
                            AppException.Raise("must be vector", 1u);
                            return result;
                        }
                        value = VecScalarOpA(leftMatrix, rightScalar);
                    }
                    else
                    {
                        MatVal rightMatrix = rightElement as MatVal;
                        if ((object)rightMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a vector", 2u);
                            return result;
                        }
                        value = VecVecOpA(leftMatrix, rightMatrix);
                    }
                }
                result.SetElement(row, col, value);
            }
        }
        return result;
    }

    /// <summary>
    /// Subtracts cell by cell over left's shape. MatMatOpC has already ensured that the two shapes
    /// match, and each inner matrix pair goes back through MatMatOpC for its own shape check.
    /// </summary>
    internal static MatVal NestedMatMatOpC(MatVal left, MatVal right)
    {
        int rows = left.Data.m_rows;
        int cols = left.Data.m_cols;
        MatVal result = new MatVal(rows, cols);
        for (int col = 0; col < cols; col++)
        {
            for (int row = 0; row < rows; row++)
            {
                object rightElement = right.GetElement(row, col);
                object leftElement = left.GetElement(row, col);
                object value;
                NumVal leftScalar = leftElement as NumVal;
                if ((object)leftScalar != null)
                {
                    NumVal rightScalar = rightElement as NumVal;
                    if ((object)rightScalar != null)
                    {
                        value = NumberMinusNumber(leftScalar, rightScalar);
                    }
                    else
                    {
                        MatVal rightMatrix = rightElement as MatVal;
                        if ((object)rightMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a matrix", 2u);
                            return result;
                        }
                        value = ScalarMatOpC(rightMatrix, leftScalar);
                    }
                }
                else
                {
                    MatVal leftMatrix = leftElement as MatVal;
                    if ((object)leftMatrix == null)
                    {
                        AppException.Raise("must be a scalar or a matrix", 1u);
                        return result;
                    }
                    NumVal rightScalar = rightElement as NumVal;
                    if ((object)rightScalar != null)
                    {
                        value = MatScalarOpC(leftMatrix, rightScalar);
                    }
                    else
                    {
                        MatVal rightMatrix = rightElement as MatVal;
                        if ((object)rightMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a matrix", 2u);
                            return result;
                        }
                        value = MatMatOpC(leftMatrix, rightMatrix);
                    }
                }
                result.SetElement(row, col, value);
            }
        }
        return result;
    }

    /// <summary>
    /// Reports index 2 rather than 1; the nested B walkers use it for a vector standing on the
    /// right of the operator.
    /// </summary>
    internal static MatVal CheckedVecScalarOpB(MatVal matrix, NumVal scalar)
    {
        if (matrix.Data.m_cols != 1)
        {
            AppException.Raise("must be vector", 2u);
        }
        return VecScalarOpB(matrix, scalar);
    }

    /// <summary>
    /// Applies the same checks as VecVecOpA but dispatches to the Reversed array routines through
    /// DispatchVecVecOpB.
    /// </summary>
    internal static MatVal VecVecOpB(MatVal left, MatVal right)
    {
        if (left.Data.m_cols != 1)
        {
            AppException.Raise("must be vector", 1u);
        }
        if (right.Data.m_cols != 1)
        {
            AppException.Raise("must be vector", 2u);
        }
        if (left.Data.m_rows != right.Data.m_rows)
        {
            AppException.Raise("array size mismatch", uint.MaxValue);
        }
        return DispatchVecVecOpB(left, right);
    }

    /// <summary>
    /// At array level this calls the same Over routines as MatScalarOpA; the two differ only in
    /// their nested path, which here is NestedMatScalarOpB with swapped error indices.
    /// </summary>
    internal static MatVal MatScalarOpB(MatVal matrix, NumVal scalar)
    {
        if (matrix.HasPtrs)
        {
            return NestedMatScalarOpB(matrix, scalar);
        }
        if (matrix.m_iarr != null)
        {
            return ComplexArrayOverScalar(matrix, ref scalar.Data);
        }
        return (scalar.Data.ip != 0.0) ? RealArrayOverComplexScalar(matrix, ref scalar.Data) : RealArrayOverRealScalar(matrix, ref scalar.Data);
    }

    /// <summary>
    /// At array level this matches MatScalarOpC; only the nested walker, NestedMatScalarOpD,
    /// differs.
    /// </summary>
    internal static MatVal MatScalarOpD(MatVal matrix, NumVal scalar)
    {
        if (matrix.HasPtrs)
        {
            return NestedMatScalarOpD(matrix, scalar);
        }
        if (matrix.m_iarr != null)
        {
            return ComplexArrayMinusScalar(matrix, ref scalar.Data);
        }
        return (scalar.Data.ip != 0.0) ? RealArrayMinusComplexScalar(matrix, ref scalar.Data) : RealArrayMinusRealScalar(matrix, ref scalar.Data);
    }

    /// <summary>
    /// Applies the same equal-shape rule as MatMatOpC, but on success goes to DispatchMatMatOpE and
    /// the Reversed subtraction routines.
    /// </summary>
    internal static MatVal MatMatOpE(MatVal left, MatVal right)
    {
        if (left.Data.m_rows == right.Data.m_rows && left.Data.m_cols == right.Data.m_cols)
        {
            return DispatchMatMatOpE(left, right);
        }
        AppException.Raise("array size mismatch", uint.MaxValue);
        return null;
    }

    /// <summary>
    /// Matches VecScalarOpA at array level and differs only in its nested path, NestedVecScalarOpB.
    /// </summary>
    internal static MatVal VecScalarOpB(MatVal matrix, NumVal scalar)
    {
        if (matrix.HasPtrs)
        {
            return NestedVecScalarOpB(matrix, scalar);
        }
        if (matrix.m_iarr != null)
        {
            return ComplexArrayTimesScalar(matrix, ref scalar.Data);
        }
        return (scalar.Data.ip != 0.0) ? RealArrayTimesComplexScalar(matrix, ref scalar.Data) : RealArrayTimesRealScalar(matrix, ref scalar.Data);
    }

    /// <summary>
    /// Selects the Reversed multiplication routines for flat arrays and sends any operand with
    /// object cells to NestedVecVecOpB.
    /// </summary>
    internal static MatVal DispatchVecVecOpB(MatVal left, MatVal right)
    {
        if (!left.HasPtrs && !right.HasPtrs)
        {
            return (left.m_iarr == null) ? ((right.m_iarr == null) ? RealArrayTimesRealArrayReversed(left, right) : RealArrayTimesComplexArrayReversed(left, right)) : ((right.m_iarr == null) ? ComplexArrayTimesRealArrayReversed(left, right) : ComplexArrayTimesComplexArrayReversed(left, right));
        }
        return NestedVecVecOpB(left, right);
    }

    /// <summary>
    /// Follows the same cell routing as NestedMatScalarOpA, but a failing scalar-side operand is
    /// reported as 1 and a failing cell as 2.
    /// </summary>
    internal static MatVal NestedMatScalarOpB(MatVal matrix, NumVal scalar)
    {
        int rows = matrix.Data.m_rows;
        int cols = matrix.Data.m_cols;
        MatVal result = new MatVal(rows, cols);
        for (int col = 0; col < cols; col++)
        {
            for (int row = 0; row < rows; row++)
            {
                object element = matrix.GetElement(row, col);
                object value;
                NumVal elementScalar = element as NumVal;
                if ((object)elementScalar != null)
                {
                    NumVal otherScalar = (object)scalar as NumVal;
                    if ((object)otherScalar != null)
                    {
                        value = NumberOverNumber(elementScalar, otherScalar);
                    }
                    else
                    {
                        MatVal otherMatrix = (object)scalar as MatVal;
                        if ((object)otherMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a matrix", 1u);
                            return result;
                        }
                        value = ScalarMatOpA(otherMatrix, elementScalar);
                    }
                }
                else
                {
                    MatVal elementMatrix = element as MatVal;
                    if ((object)elementMatrix == null)
                    {
                        AppException.Raise("must be a scalar or a matrix", 2u);
                        return result;
                    }
                    NumVal otherScalar = (object)scalar as NumVal;
                    if ((object)otherScalar != null)
                    {
                        value = MatScalarOpB(elementMatrix, otherScalar);
                    }
                    else
                    {
                        MatVal otherMatrix = (object)scalar as MatVal;
                        if ((object)otherMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a matrix", 1u);
                            return result;
                        }
                        value = ArrayOverArray(elementMatrix, otherMatrix);
                    }
                }
                result.SetElement(row, col, value);
            }
        }
        return result;
    }

    /// <summary>
    /// Follows the Minus routing of NestedMatScalarOpC, but sends matrix pairs to MatMatOpD and
    /// recurses through MatScalarOpD, with operand indices swapped.
    /// </summary>
    internal static MatVal NestedMatScalarOpD(MatVal matrix, NumVal scalar)
    {
        int rows = matrix.Data.m_rows;
        int cols = matrix.Data.m_cols;
        MatVal result = new MatVal(rows, cols);
        for (int col = 0; col < cols; col++)
        {
            for (int row = 0; row < rows; row++)
            {
                object element = matrix.GetElement(row, col);
                object value;
                NumVal elementScalar = element as NumVal;
                if ((object)elementScalar != null)
                {
                    NumVal otherScalar = (object)scalar as NumVal;
                    if ((object)otherScalar != null)
                    {
                        value = NumberMinusNumber(elementScalar, otherScalar);
                    }
                    else
                    {
                        MatVal otherMatrix = (object)scalar as MatVal;
                        if ((object)otherMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a matrix", 1u);
                            return result;
                        }
                        value = ScalarMatOpC(otherMatrix, elementScalar);
                    }
                }
                else
                {
                    MatVal elementMatrix = element as MatVal;
                    if ((object)elementMatrix == null)
                    {
                        AppException.Raise("must be a scalar or a matrix", 2u);
                        return result;
                    }
                    NumVal otherScalar = (object)scalar as NumVal;
                    if ((object)otherScalar != null)
                    {
                        value = MatScalarOpD(elementMatrix, otherScalar);
                    }
                    else
                    {
                        MatVal otherMatrix = (object)scalar as MatVal;
                        if ((object)otherMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a matrix", 1u);
                            return result;
                        }
                        value = MatMatOpD(elementMatrix, otherMatrix);
                    }
                }
                result.SetElement(row, col, value);
            }
        }
        return result;
    }

    /// <summary>
    /// Flat operands go to the Reversed subtraction routines chosen by real/complex storage, and
    /// operands with object cells go to NestedMatMatOpE.
    /// </summary>
    internal static MatVal DispatchMatMatOpE(MatVal left, MatVal right)
    {
        if (!left.HasPtrs && !right.HasPtrs)
        {
            return (left.m_iarr == null) ? ((right.m_iarr == null) ? RealArrayMinusRealArrayReversed(left, right) : RealArrayMinusComplexArrayReversed(left, right)) : ((right.m_iarr == null) ? ComplexArrayMinusRealArrayReversed(left, right) : ComplexArrayMinusComplexArrayReversed(left, right));
        }
        return NestedMatMatOpE(left, right);
    }

    /// <summary>
    /// The nested walk behind VecScalarOpB. Matrix cells are checked and handled by
    /// CheckedVecScalarOpB, and matrix pairs by VecVecOpC, so each nested level re-applies the
    /// column-vector rule.
    /// </summary>
    internal static MatVal NestedVecScalarOpB(MatVal matrix, NumVal scalar)
    {
        int rows = matrix.Data.m_rows;
        int cols = matrix.Data.m_cols;
        MatVal result = new MatVal(rows, cols);
        for (int col = 0; col < cols; col++)
        {
            for (int row = 0; row < rows; row++)
            {
                object element = matrix.GetElement(row, col);
                object value;
                NumVal elementScalar = element as NumVal;
                if ((object)elementScalar != null)
                {
                    NumVal otherScalar = (object)scalar as NumVal;
                    if ((object)otherScalar != null)
                    {
                        value = NumberTimesNumber(elementScalar, otherScalar);
                    }
                    else
                    {
                        MatVal otherMatrix = (object)scalar as MatVal;
                        if ((object)otherMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a vector", 1u);
                            return result;
                        }
                        value = ElementScalarVecOpA(otherMatrix, elementScalar);
                    }
                }
                else
                {
                    MatVal elementMatrix = element as MatVal;
                    if ((object)elementMatrix == null)
                    {
                        AppException.Raise("must be a scalar or a vector", 2u);
                        return result;
                    }
                    NumVal otherScalar = (object)scalar as NumVal;
                    if ((object)otherScalar != null)
                    {
                        value = CheckedVecScalarOpB(elementMatrix, otherScalar);
                    }
                    else
                    {
                        MatVal otherMatrix = (object)scalar as MatVal;
                        if ((object)otherMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a vector", 1u);
                            return result;
                        }
                        value = VecVecOpC(elementMatrix, otherMatrix);
                    }
                }
                result.SetElement(row, col, value);
            }
        }
        return result;
    }

    /// <summary>
    /// Pairs left and right cells at the same positions for the Reversed multiplication family.
    /// Scalar pairs use NumberTimesNumberReversed, and matrix pairs recurse through VecVecOpB.
    /// </summary>
    internal static MatVal NestedVecVecOpB(MatVal left, MatVal right)
    {
        int rows = left.Data.m_rows;
        int cols = left.Data.m_cols;
        MatVal result = new MatVal(rows, cols);
        for (int col = 0; col < cols; col++)
        {
            for (int row = 0; row < rows; row++)
            {
                object rightElement = right.GetElement(row, col);
                object leftElement = left.GetElement(row, col);
                object value;
                NumVal leftScalar = leftElement as NumVal;
                if ((object)leftScalar != null)
                {
                    NumVal rightScalar = rightElement as NumVal;
                    if ((object)rightScalar != null)
                    {
                        value = NumberTimesNumberReversed(leftScalar, rightScalar);
                    }
                    else
                    {
                        MatVal rightMatrix = rightElement as MatVal;
                        if ((object)rightMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a vector", 1u);
                            return result;
                        }
                        // The right cell is the vector here and the left scalar cell is the
                        // scalar, so the roles of the two cells swap.
                        value = CheckedVecScalarOpB(rightMatrix, leftScalar);
                    }
                }
                else
                {
                    MatVal leftMatrix = leftElement as MatVal;
                    if ((object)leftMatrix == null)
                    {
                        AppException.Raise("must be a scalar or a vector", 2u);
                        return result;
                    }
                    NumVal rightScalar = rightElement as NumVal;
                    if ((object)rightScalar != null)
                    {
                        value = ElementScalarVecOpA(leftMatrix, rightScalar);
                    }
                    else
                    {
                        MatVal rightMatrix = rightElement as MatVal;
                        if ((object)rightMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a vector", 1u);
                            return result;
                        }
                        value = VecVecOpB(leftMatrix, rightMatrix);
                    }
                }
                result.SetElement(row, col, value);
            }
        }
        return result;
    }

    /// <summary>
    /// Subtracts cell pairs for the Reversed family. Scalar pairs use NumberMinusNumberReversed, a
    /// scalar against a matrix goes to MatScalarOpD, a matrix against a scalar goes to
    /// ScalarMatOpC, and matrix pairs recurse through MatMatOpE.
    /// </summary>
    internal static MatVal NestedMatMatOpE(MatVal left, MatVal right)
    {
        int rows = left.Data.m_rows;
        int cols = left.Data.m_cols;
        MatVal result = new MatVal(rows, cols);
        for (int col = 0; col < cols; col++)
        {
            for (int row = 0; row < rows; row++)
            {
                object rightElement = right.GetElement(row, col);
                object leftElement = left.GetElement(row, col);
                object value;
                NumVal leftScalar = leftElement as NumVal;
                if ((object)leftScalar != null)
                {
                    NumVal rightScalar = rightElement as NumVal;
                    if ((object)rightScalar != null)
                    {
                        value = NumberMinusNumberReversed(leftScalar, rightScalar);
                    }
                    else
                    {
                        MatVal rightMatrix = rightElement as MatVal;
                        if ((object)rightMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a matrix", 1u);
                            return result;
                        }
                        value = MatScalarOpD(rightMatrix, leftScalar);
                    }
                }
                else
                {
                    MatVal leftMatrix = leftElement as MatVal;
                    if ((object)leftMatrix == null)
                    {
                        AppException.Raise("must be a scalar or a matrix", 2u);
                        return result;
                    }
                    NumVal rightScalar = rightElement as NumVal;
                    if ((object)rightScalar != null)
                    {
                        value = ScalarMatOpC(leftMatrix, rightScalar);
                    }
                    else
                    {
                        MatVal rightMatrix = rightElement as MatVal;
                        if ((object)rightMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a matrix", 1u);
                            return result;
                        }
                        value = MatMatOpE(leftMatrix, rightMatrix);
                    }
                }
                result.SetElement(row, col, value);
            }
        }
        return result;
    }

    /// <summary>
    /// Applies the same equal-shape rule as MatMatOpC and, like it, returns null after Raise on a
    /// mismatch.
    /// </summary>
    internal static MatVal MatMatOpD(MatVal left, MatVal right)
    {
        if (left.Data.m_rows == right.Data.m_rows && left.Data.m_cols == right.Data.m_cols)
        {
            return DispatchMatMatOpD(left, right);
        }
        AppException.Raise("array size mismatch", uint.MaxValue);
        return null;
    }

    /// <summary>
    /// Calls the same four subtraction routines as DispatchMatMatOpC for flat arrays; only the
    /// nested fallback, NestedMatMatOpD, differs.
    /// </summary>
    internal static MatVal DispatchMatMatOpD(MatVal left, MatVal right)
    {
        if (!left.HasPtrs && !right.HasPtrs)
        {
            return (left.m_iarr == null) ? ((right.m_iarr == null) ? RealArrayMinusRealArray(left, right) : RealArrayMinusComplexArray(left, right)) : ((right.m_iarr == null) ? ComplexArrayMinusRealArray(left, right) : ComplexArrayMinusComplexArray(left, right));
        }
        return NestedMatMatOpD(left, right);
    }

    /// <summary>
    /// Applies the same checks as VecVecOpA and VecVecOpB, and dispatches through
    /// DispatchVecVecOpC.
    /// </summary>
    internal static MatVal VecVecOpC(MatVal left, MatVal right)
    {
        if (left.Data.m_cols != 1)
        {
            AppException.Raise("must be vector", 1u);
        }
        if (right.Data.m_cols != 1)
        {
            AppException.Raise("must be vector", 2u);
        }
        if (left.Data.m_rows != right.Data.m_rows)
        {
            AppException.Raise("array size mismatch", uint.MaxValue);
        }
        return DispatchVecVecOpC(left, right);
    }

    /// <summary>
    /// Same structure as NestedMatMatOpC, but matrix-scalar cells go to MatScalarOpD and matrix
    /// pairs recurse through MatMatOpD; operand indices are swapped.
    /// </summary>
    internal static MatVal NestedMatMatOpD(MatVal left, MatVal right)
    {
        int rows = left.Data.m_rows;
        int cols = left.Data.m_cols;
        MatVal result = new MatVal(rows, cols);
        for (int col = 0; col < cols; col++)
        {
            for (int row = 0; row < rows; row++)
            {
                object rightElement = right.GetElement(row, col);
                object leftElement = left.GetElement(row, col);
                object value;
                NumVal leftScalar = leftElement as NumVal;
                if ((object)leftScalar != null)
                {
                    NumVal rightScalar = rightElement as NumVal;
                    if ((object)rightScalar != null)
                    {
                        value = NumberMinusNumber(leftScalar, rightScalar);
                    }
                    else
                    {
                        MatVal rightMatrix = rightElement as MatVal;
                        if ((object)rightMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a matrix", 1u);
                            return result;
                        }
                        value = ScalarMatOpC(rightMatrix, leftScalar);
                    }
                }
                else
                {
                    MatVal leftMatrix = leftElement as MatVal;
                    if ((object)leftMatrix == null)
                    {
                        AppException.Raise("must be a scalar or a matrix", 2u);
                        return result;
                    }
                    NumVal rightScalar = rightElement as NumVal;
                    if ((object)rightScalar != null)
                    {
                        value = MatScalarOpD(leftMatrix, rightScalar);
                    }
                    else
                    {
                        MatVal rightMatrix = rightElement as MatVal;
                        if ((object)rightMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a matrix", 1u);
                            return result;
                        }
                        value = MatMatOpD(leftMatrix, rightMatrix);
                    }
                }
                result.SetElement(row, col, value);
            }
        }
        return result;
    }

    /// <summary>
    /// Identical to DispatchVecVecOpA for flat arrays; nested operands go to NestedVecVecOpC.
    /// </summary>
    internal static MatVal DispatchVecVecOpC(MatVal left, MatVal right)
    {
        if (!left.HasPtrs && !right.HasPtrs)
        {
            return (left.m_iarr == null) ? ((right.m_iarr == null) ? RealArrayTimesRealArray(left, right) : RealArrayTimesComplexArray(left, right)) : ((right.m_iarr == null) ? ComplexArrayTimesRealArray(left, right) : ComplexArrayTimesComplexArray(left, right));
        }
        return NestedVecVecOpC(left, right);
    }

    /// <summary>
    /// Pairs cells over left's shape in the same way as NestedVecVecOpA, but a matrix cell paired
    /// with a scalar goes to VecScalarOpB and matrix pairs go to VecVecOpC. Each vector check
    /// reports index 2.
    /// </summary>
    internal static MatVal NestedVecVecOpC(MatVal left, MatVal right)
    {
        int rows = left.Data.m_rows;
        int cols = left.Data.m_cols;
        MatVal result = new MatVal(rows, cols);
        for (int col = 0; col < cols; col++)
        {
            for (int row = 0; row < rows; row++)
            {
                object rightElement = right.GetElement(row, col);
                object leftElement = left.GetElement(row, col);
                object value;
                NumVal leftScalar = leftElement as NumVal;
                if ((object)leftScalar != null)
                {
                    NumVal rightScalar = rightElement as NumVal;
                    if ((object)rightScalar != null)
                    {
                        value = NumberTimesNumber(leftScalar, rightScalar);
                    }
                    else
                    {
                        MatVal rightMatrix = rightElement as MatVal;
                        if ((object)rightMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a vector", 1u);
                            return result;
                        }
                        if (rightMatrix.Data.m_cols != 1)
                        {
                            AppException.Raise("must be vector", 2u);
                            return result;
                        }
                        value = ScalarVecOpA(rightMatrix, leftScalar);
                    }
                }
                else
                {
                    MatVal leftMatrix = leftElement as MatVal;
                    if ((object)leftMatrix == null)
                    {
                        AppException.Raise("must be a scalar or a vector", 2u);
                        return result;
                    }
                    NumVal rightScalar = rightElement as NumVal;
                    if ((object)rightScalar != null)
                    {
                        if (leftMatrix.Data.m_cols != 1)
                        {
                            AppException.Raise("must be vector", 2u);
                            return result;
                        }
                        value = VecScalarOpB(leftMatrix, rightScalar);
                    }
                    else
                    {
                        MatVal rightMatrix = rightElement as MatVal;
                        if ((object)rightMatrix == null)
                        {
                            AppException.Raise("must be a scalar or a vector", 1u);
                            return result;
                        }
                        value = VecVecOpC(leftMatrix, rightMatrix);
                    }
                }
                result.SetElement(row, col, value);
            }
        }
        return result;
    }

    /// <summary>
    /// Forwards to the native allocator; the third argument is ignored.
    /// </summary>
    internal unsafe static void* AllocateFrom(uint size, ImcAllocator* allocator, int unused)
    {
        return AllocatorAlloc(allocator, size);
    }

    /// <summary>
    /// The body does nothing; NewMatrix calls it only when an exception interrupts the filling of a
    /// block it has just claimed.
    /// </summary>
    internal unsafe static void FreeFrom(void* block, ImcAllocator* allocator, int unused)
    {
    }

    /// <summary>
    /// Carves a 24-byte matrix header from the allocator by moving the 32-bit top value at byte
    /// offset 96 down by 24. It then writes six 32-bit fields: the row count, a fixed value, the
    /// row count again, the column count, and the real and imaginary data pointers.
    /// </summary>
    internal unsafe static aMatrix* NewMatrix(ImcAllocator* allocator, uint r, uint cols, double* rv, double* iv)
    {
        int* top = (int*)((byte*)allocator + 96);
        *top -= 24;
        // If the new top has dropped below the limit stored at offset 100, AllocatorGrow is asked
        // for 24 bytes. The block address is then read from the top field afresh, so any change
        // the native grow makes to that field is picked up.
        if ((uint)(*top) < *(uint*)((byte*)allocator + 100))
        {
            AllocatorGrow(allocator, 24u);
        }
        array_val* block = (array_val*)(*top);
        // Both branches of the try set this flag, so the finally clause calls FreeFrom only when
        // an exception leaves the try before the header is complete.
        bool constructed = false;
        array_val* result;
        try
        {
            if (block != null)
            {
                *(int*)block = (int)r;
                *(int*)((byte*)block + 4) = 2146697216;
                *(int*)((byte*)block + 8) = (int)r;
                *(int*)((byte*)block + 12) = (int)cols;
                *(int*)((byte*)block + 16) = (int)rv;
                *(int*)((byte*)block + 20) = (int)iv;
                result = block;
                constructed = true;
            }
            else
            {
                // A null block produces a null matrix pointer instead of a write through address
                // zero.
                result = null;
                constructed = true;
            }
        }
        finally
        {
            if (!constructed)
            {
                FreeFrom(block, allocator, 1);
            }
        }
        return (aMatrix*)result;
    }

    /// <summary>
    /// Squared modulus of a + bi, with no square root taken; (3, 4) gives 25.
    /// </summary>
    internal static double cpxnormsq(double a, double b)
    {
        return a * a + b * b;
    }

    /// <summary>
    /// Advances the 32-bit state twice with the same linear step, seed*214013 + 2531011, and writes
    /// the second state back to *seed. The result is built from 15 bits of each step.
    /// </summary>
    internal unsafe static double get_rand(uint* seed)
    {
        uint first = *seed * 214013u + 2531011u;
        // The & 32767 mask keeps 15 bits after the shift, so the signed shift cannot carry the
        // sign into the result.
        int high = (int)first >> 16 & 32767;
        uint second = first * 214013u + 2531011u;
        *seed = second;
        // The & 65534 mask keeps an even value from 0 to 65534. The sum is therefore at most
        // 32767*65536 + 65534 = 2147483646, and after scaling the result lies in [0, 1).
        return (((int)second >> 15 & 65534) + high * 65536) * 4.656612873077393E-10;
    }

    /// <summary>
    /// Returns v as a string, reporting through AppException.Raise with the caller's message and
    /// parameter index when v is not one; in that case the value returned is null.
    /// </summary>
    internal static string RequireString(object v, uint param, string msg)
    {
        string text = v as string;
        if (text == null)
        {
            AppException.Raise(msg, param);
        }
        return text;
    }

    /// <summary>
    /// Allocates from the allocator held in CurrentAllocatorSlot an 8-byte header of two 32-bit
    /// addresses, plus a storage block of (sz + 1) eight-byte slots. The list argument is not read.
    /// </summary>
    internal unsafe static int** AllocateIndexBuffer(indicesList* list, int sz)
    {
        int** buffer = (int**)AllocatorAlloc((ImcAllocator*)(*(int*)CurrentAllocatorSlot), 8u);
        uint count = (uint)((sz << 1) / 2 + 1);
        uint bytes;
        // The byte count saturates at uint.MaxValue instead of wrapping: 536870911 * 8 =
        // 4294967288 still fits in a uint, but one more slot would overflow it.
        if (count <= 536870911u)
        {
            bytes = count << 3;
        }
        else
        {
            bytes = uint.MaxValue;
        }
        // The header's first word is set to the start of storage and its second to storage + sz*4.
        // For sz = 10 that gives 88 bytes of storage, with the second word 40 bytes in.
        void* storage = AllocatorAlloc((ImcAllocator*)(*(int*)CurrentAllocatorSlot), bytes);
        *(int*)buffer = (int)storage;
        *(int*)((byte*)buffer + 4) = (int)((byte*)storage + sz * 4);
        return buffer;
    }

    /// <summary>
    /// Works in two passes over the block of columns firstCol..lastCol and rows firstRow..lastRow.
    /// The first pass finds the smallest distance between target and the real part of any NumVal
    /// cell that IsComparable accepts; the second calls CollectMatchingIndices with a predicate
    /// built from that distance. Imaginary parts are ignored during the search.
    /// </summary>
    internal unsafe static indicesList* FindNearestIndices(indicesList* list, double target, MatVal matrix, uint firstCol, uint lastCol, uint firstRow, uint lastRow, double option, int flags)
    {
        double nearest = double.MaxValue;
        uint col = firstCol;
        // If firstCol > lastCol, both scans are skipped and nearest stays at double.MaxValue, so
        // the range predicate below is built from target ± double.MaxValue.
        if (firstCol <= lastCol)
        {
            do
            {
                uint row = firstRow;
                if (firstRow <= lastRow)
                {
                    do
                    {
                        NumVal number = matrix.mcd_get_2(row, col) as NumVal;
                        if ((object)number != null)
                        {
                            double value = number.Data.rp;
                            if (IsComparable(value))
                            {
                                double distance = Math.Abs(value - target);
                                if (distance < nearest)
                                {
                                    nearest = distance;
                                    // An exact hit leaves only the inner row loop. The column loop
                                    // keeps going, but nearest can no longer fall below zero, so
                                    // the outcome is unchanged.
                                    if (distance == 0.0)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        row++;
                    }
                    while (row <= lastRow);
                }
                col++;
            }
            while (col <= lastCol);
            // With an exact match the equality predicate is used, keeping only the cells equal to
            // target.
            if (nearest == 0.0)
            {
                CollectMatchingIndices(list, matrix, firstCol, lastCol, firstRow, lastRow, new eq_ignoreIp_pred(target, option), flags);
                return list;
            }
        }
        // Without an exact match the predicate gets the bounds target ± nearest. For cells 3, 7
        // and 9 and a target of 8, nearest is 1 and the bounds are 7 and 9, so equally near values
        // on both sides fall at those bounds.
        CollectMatchingIndices(list, matrix, firstCol, lastCol, firstRow, lastRow, new range_pred(target - nearest, nearest + target, option), flags);
        return list;
    }

    /// <summary>
    /// Drops the imaginary array when every entry is zero, giving a real MatVal, and passes the
    /// table only when it has entries. The row count also serves as the leading dimension.
    /// </summary>
    internal static object NewMatValWithTable(double[] realValues, double[] imagValues, int rows, int cols, Hashtable table)
    {
        // Stored as a double 0 or 1 and used only as a flag; the scan stops at the first nonzero
        // imaginary entry.
        double imaginaryFound = 0.0;
        for (int index = 0; index < imagValues.Length; index++)
        {
            if (imagValues[index] != 0.0)
            {
                imaginaryFound = 1.0;
                break;
            }
        }
        if (table.Count != 0)
        {
            if (imaginaryFound == 0.0)
            {
                return new MatVal(realValues, (double[])null, rows, cols, rows, table);
            }
            return new MatVal(realValues, imagValues, rows, cols, rows, table);
        }
        if (imaginaryFound == 0.0)
        {
            return new MatVal(realValues, (double[])null, rows, cols, rows);
        }
        return new MatVal(realValues, imagValues, rows, cols, rows);
    }

    /// <summary>
    /// Returns false as soon as any argument is a string or a MatVal with object cells. NumVal,
    /// flat MatVal and other objects pass, and an empty array returns true.
    /// </summary>
    internal static bool allNumbers(object[] args)
    {
        for (int index = 0; index < args.Length; index++)
        {
            object arg = args[index];
            MatVal matrix = arg as MatVal;
            if (arg is string)
            {
                return false;
            }
            if ((object)matrix != null && matrix.HasPtrs)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Returns false for any NumVal, for any MatVal without object cells, and for any MatVal whose
    /// pointer list length differs from its real array length. Strings and other objects pass, and
    /// an empty array returns true.
    /// </summary>
    internal static bool allStrings(object[] args)
    {
        for (int index = 0; index < args.Length; index++)
        {
            object arg = args[index];
            MatVal matrix = arg as MatVal;
            if (arg is NumVal)
            {
                return false;
            }
            if ((object)matrix != null)
            {
                if (!matrix.HasPtrs)
                {
                    return false;
                }
                // A mismatch between the m_parr count and the m_rarr length means not every slot
                // has an object entry, so the matrix is not counted as a string matrix.
                if (matrix.m_parr.Count != matrix.m_rarr.Length)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Any matrix whose HasImag reports true is rejected, as is any non-square matrix. Only the
    /// entries above the diagonal are compared, each with its mirror across the diagonal, using
    /// exact equality: [[1,2],[2,5]] passes, while a difference of 1e-16 fails.
    /// </summary>
    internal static bool isSymRealMatrix(MatVal A)
    {
        if (A.HasImag)
        {
            return false;
        }
        if (A.Cols != A.Rows)
        {
            return false;
        }
        for (int row = 0; row < A.Rows; row++)
        {
            for (int col = row + 1; col < A.Rows; col++)
            {
                if (A.get_real(row, col) - A.get_real(col, row) != 0.0)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// A matrix without HasImag returns false, so a real symmetric matrix is recognised only by
    /// isSymRealMatrix. The test requires a square matrix, zero imaginary parts on the diagonal,
    /// equal real parts across the diagonal, and imaginary parts that cancel across it. For
    /// example, [[2, 1+3i], [1-3i, 4]] passes.
    /// </summary>
    internal static bool isHermitianMatrix(MatVal A)
    {
        if (!A.HasImag)
        {
            return false;
        }
        if (A.Cols != A.Rows)
        {
            return false;
        }
        for (int index = 0; index < A.Rows; index++)
        {
            if (A.get_imag(index, index) != 0.0)
            {
                return false;
            }
        }
        for (int row = 0; row < A.Rows; row++)
        {
            for (int col = row + 1; col < A.Rows; col++)
            {
                if (A.get_real(row, col) - A.get_real(col, row) != 0.0)
                {
                    return false;
                }
                // Testing that the sum is zero checks conjugate symmetry: with imaginary parts 3
                // and -3 the sum is 0.
                if (A.get_imag(row, col) + A.get_imag(col, row) != 0.0)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Like NewMatValWithTable without the table: all-zero imaginary data yields a real matrix.
    /// </summary>
    internal static object newMatVal(double[] rarr, double[] iarr, int nrows, int ncols)
    {
        double imaginaryFound = 0.0;
        for (int index = 0; index < iarr.Length; index++)
        {
            if (iarr[index] != 0.0)
            {
                imaginaryFound = 1.0;
                break;
            }
        }
        // A zero row count means "make a column vector": rarr of length 5 becomes 5x1, and the
        // ncols argument is overwritten.
        if (nrows == 0)
        {
            nrows = rarr.Length;
            ncols = 1;
        }
        if (imaginaryFound == 0.0)
        {
            return new MatVal(rarr, (double[])null, nrows, ncols, nrows);
        }
        return new MatVal(rarr, iarr, nrows, ncols, nrows);
    }

    /// <summary>
    /// Copies cols columns from a column-major source with leading dimension arows into a target
    /// with leading dimension rows, reversing the order of the first rows entries in each column.
    /// With rows = 3, a source column a, b, c becomes c, b, a. The walk runs from the last column
    /// to the first; arows must be at least rows.
    /// </summary>
    internal unsafe static void rowReverse(int rows, int arows, int cols, double* source, double* target)
    {
        if (cols <= 0)
        {
            return;
        }
        // Both pointers start one column past the end and step back one column before each copy.
        double* sourceColumn = source + arows * cols;
        double* targetColumn = target + rows * cols;
        do
        {
            cols--;
            sourceColumn -= arows;
            targetColumn -= rows;
            // With rows at zero or below, continue jumps to the while test, so the loop only
            // counts down the columns and copies nothing.
            if (rows <= 0)
            {
                continue;
            }
            // Reads the source column from its last used entry, at offset rows-1, while the target
            // is filled from offset 0 upward.
            double* from = sourceColumn + rows - 1;
            for (int index = 0; index < rows; index++)
            {
                targetColumn[index] = *from;
                from--;
            }
        }
        while (cols > 0);
    }
}
