// Stands in for the host program's runtime (namespace Efi): the native-facing structs, which Module1
// only points to, and AllocatorCreate, with which the host makes a call's context in native.dll.
using System.Runtime.InteropServices;

namespace Efi
{
    public struct EfiCallContext
    {
    }

    public struct aMatrix
    {
    }

    public struct aRealMatrix
    {
    }

    public struct aComplex
    {
    }

    public struct Anyval
    {
    }

    public struct ImcAllocator
    {
    }

    public struct array_val
    {
    }

    public struct _MKL_Complex16
    {
    }

    public static class NativeHost
    {
        // A new allocator below 2 GiB; an EfiCallContext is one.
        [DllImport("native.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern unsafe ImcAllocator* AllocatorCreate();
    }
}
