// Stand-in for Windows' COM runtime (ole32.dll, oleaut32.dll), which Mono on Linux does not have:
// CoInitialize/CoUninitialize and the SAFEARRAY and VARIANT functions the library calls, with Windows'
// semantics (elements are copied in and out, destroying or clearing frees BSTRs, interfaces and arrays).
// BSTRs are Mono's (Marshal.StringToBSTR / FreeBSTR). The SAFEARRAY keeps its VARTYPE just before itself.
using System;
using System.Runtime.InteropServices;

namespace Windows
{
    public static unsafe class Ole32
    {
        public static int InitCount;

        /// <summary>
        /// Counts calls across the whole process, while Windows tracks initialization per thread.
        /// As on Windows, the first call returns S_OK and later calls return S_FALSE.
        /// </summary>
        public static int CoInitialize(void* reserved)
        {
            return InitCount++ == 0 ? 0 : 1;
        }

        public static void CoUninitialize()
        {
            InitCount--;
        }
    }

    public static unsafe class OleAut32
    {
        const ushort VT_VARIANT = 12, VT_BSTR = 8, VT_DISPATCH = 9, VT_UNKNOWN = 13, VT_ARRAY = 0x2000, VT_BYREF = 0x4000;
        const int DISP_E_BADINDEX = unchecked((int)0x8002000B);

        [StructLayout(LayoutKind.Sequential)]
        struct SAFEARRAY
        {
            public ushort cDims, fFeatures;
            public uint cbElements, cLocks;
            public byte* pvData;
            public uint cElements;
            public int lLbound;
        }

        static uint ElementSize(ushort vt)
        {
            switch (vt)
            {
            case 16: case 17: return 1;
            case 2: case 11: case 18: return 2;
            case 3: case 4: case 10: case 19: case 22: case 23: return 4;
            case VT_VARIANT: return 24;
            case 14: return 16;
            default: return 8;
            }
        }

        static void Zero(byte* p, long bytes)
        {
            while (bytes > 0)
                p[--bytes] = 0;
        }

        static int Count(SAFEARRAY* psa)
        {
            int count = 1;
            for (int d = 0; d < psa->cDims; d++)
                count *= (int)(&psa->cElements)[2 * d];
            return count;
        }

        /// <summary>
        /// Windows returns null for a VARTYPE that a SAFEARRAY cannot hold. Here, any VARTYPE not
        /// listed in ElementSize gets 8-byte elements, and creation does not fail.
        /// </summary>
        public static void* SafeArrayCreate(ushort vt, uint cDims, void* rgsabound)
        {
            byte* mem = (byte*)Marshal.AllocHGlobal(8 + sizeof(SAFEARRAY) + 8 * (int)cDims);
            SAFEARRAY* psa = (SAFEARRAY*)(mem + 8);
            *(ushort*)mem = vt;
            psa->cDims = (ushort)cDims;
            psa->cbElements = ElementSize(vt);
            psa->cLocks = 0;
            Buffer.MemoryCopy(rgsabound, &psa->cElements, 8 * cDims, 8 * cDims);
            long bytes = (long)Count(psa) * psa->cbElements;
            psa->pvData = (byte*)Marshal.AllocHGlobal((IntPtr)Math.Max(bytes, 1));
            Zero(psa->pvData, bytes);
            return psa;
        }

        public static uint SafeArrayGetDim(void* psa)
        {
            return ((SAFEARRAY*)psa)->cDims;
        }

        public static int SafeArrayGetVartype(void* psa, ushort* pvt)
        {
            *pvt = *(ushort*)((byte*)psa - 8);
            return 0;
        }

        public static int SafeArrayGetLBound(void* psa, uint nDim, int* plLbound)
        {
            if (nDim < 1 || nDim > ((SAFEARRAY*)psa)->cDims)
                return DISP_E_BADINDEX;
            *plLbound = (&((SAFEARRAY*)psa)->lLbound)[2 * (nDim - 1)];
            return 0;
        }

        public static int SafeArrayGetUBound(void* psa, uint nDim, int* plUbound)
        {
            int hr = SafeArrayGetLBound(psa, nDim, plUbound);
            if (hr == 0)
                *plUbound += (int)(&((SAFEARRAY*)psa)->cElements)[2 * (nDim - 1)] - 1;
            return hr;
        }

        static byte* Element(SAFEARRAY* psa, int* rgIndices)
        {
            long offset = 0, stride = 1;
            for (int d = 0; d < psa->cDims; d++)
            {
                long i = rgIndices[d] - (&psa->lLbound)[2 * d];
                uint count = (&psa->cElements)[2 * d];
                if (i < 0 || i >= count)
                    return null;
                offset += i * stride;
                stride *= count;
            }
            return psa->pvData + offset * psa->cbElements;
        }

        static void CopyElement(ushort vt, byte* dst, byte* src, uint size)
        {
            if (vt == VT_VARIANT)
                VariantCopy(dst, src);
            else if (vt == VT_BSTR)
                *(IntPtr*)dst = *(IntPtr*)src == IntPtr.Zero ? IntPtr.Zero : Marshal.StringToBSTR(Marshal.PtrToStringBSTR(*(IntPtr*)src));
            else
            {
                Buffer.MemoryCopy(src, dst, size, size);
                if ((vt == VT_DISPATCH || vt == VT_UNKNOWN) && *(IntPtr*)dst != IntPtr.Zero)
                    Marshal.AddRef(*(IntPtr*)dst);
            }
        }

        static void ClearElement(ushort vt, byte* p)
        {
            IntPtr value = *(IntPtr*)p;
            if (vt == VT_VARIANT)
                VariantClear(p);
            else if (vt == VT_BSTR || vt == VT_DISPATCH || vt == VT_UNKNOWN)
            {
                *(IntPtr*)p = IntPtr.Zero;
                if (value != IntPtr.Zero && vt == VT_BSTR)
                    Marshal.FreeBSTR(value);
                else if (value != IntPtr.Zero)
                    Marshal.Release(value);
            }
        }

        public static int SafeArrayPutElement(void* psa, int* rgIndices, void* pv)
        {
            ushort vt;
            byte* p = Element((SAFEARRAY*)psa, rgIndices);
            if (p == null)
                return DISP_E_BADINDEX;
            SafeArrayGetVartype(psa, &vt);
            if (vt != VT_VARIANT)
                ClearElement(vt, p);
            CopyElement(vt, p, vt == VT_BSTR || vt == VT_DISPATCH || vt == VT_UNKNOWN ? (byte*)&pv : (byte*)pv, ((SAFEARRAY*)psa)->cbElements);
            return 0;
        }

        public static int SafeArrayGetElement(void* psa, int* rgIndices, void* pv)
        {
            ushort vt;
            byte* p = Element((SAFEARRAY*)psa, rgIndices);
            if (p == null)
                return DISP_E_BADINDEX;
            SafeArrayGetVartype(psa, &vt);
            CopyElement(vt, (byte*)pv, p, ((SAFEARRAY*)psa)->cbElements);
            return 0;
        }

        /// <summary>
        /// The lock count is ignored: Windows refuses to destroy a locked array with
        /// DISP_E_ARRAYISLOCKED, but this code frees it anyway.
        /// </summary>
        public static int SafeArrayDestroy(void* psa)
        {
            ushort vt;
            if (psa == null)
                return 0;
            SafeArrayGetVartype(psa, &vt);
            SAFEARRAY* sa = (SAFEARRAY*)psa;
            for (int i = Count(sa) - 1; i >= 0; i--)
                ClearElement(vt, sa->pvData + i * sa->cbElements);
            Marshal.FreeHGlobal((IntPtr)sa->pvData);
            Marshal.FreeHGlobal((IntPtr)((byte*)psa - 8));
            return 0;
        }

        public static void* SafeArrayCopy(void* psa)
        {
            ushort vt;
            SafeArrayGetVartype(psa, &vt);
            SAFEARRAY* sa = (SAFEARRAY*)psa;
            SAFEARRAY* copy = (SAFEARRAY*)SafeArrayCreate(vt, sa->cDims, &sa->cElements);
            for (int i = 0; i < Count(sa); i++)
                CopyElement(vt, copy->pvData + i * sa->cbElements, sa->pvData + i * sa->cbElements, sa->cbElements);
            return copy;
        }

        /// <summary>
        /// Success is reported for every VARTYPE, whereas Windows returns DISP_E_BADVARTYPE for a
        /// type it does not recognize.
        /// </summary>
        public static int VariantClear(void* pvarg)
        {
            ushort vt = *(ushort*)pvarg;
            byte* value = (byte*)pvarg + 8;
            if ((vt & VT_BYREF) == 0)
            {
                if ((vt & VT_ARRAY) != 0)
                    SafeArrayDestroy(*(void**)value);
                else if (vt == VT_BSTR || vt == VT_DISPATCH || vt == VT_UNKNOWN)
                    ClearElement(vt, value);
            }
            Zero((byte*)pvarg, 24);
            return 0;
        }

        public static int VariantCopy(void* pvargDest, void* pvargSrc)
        {
            ushort vt = *(ushort*)pvargSrc;
            byte* value = (byte*)pvargDest + 8;
            VariantClear(pvargDest);
            Buffer.MemoryCopy(pvargSrc, pvargDest, 24, 24);
            if ((vt & VT_BYREF) == 0)
            {
                if ((vt & VT_ARRAY) != 0 && *(void**)value != null)
                    *(void**)value = SafeArrayCopy(*(void**)value);
                else if (vt == VT_BSTR || vt == VT_DISPATCH || vt == VT_UNKNOWN)
                    CopyElement(vt, value, (byte*)pvargSrc + 8, 8);
            }
            return 0;
        }
    }
}
