/*
 * Declares the native COM layouts the interop code reads and writes directly: VARTYPE constants,
 * VARIANT, the SAFEARRAY header and bound, the GUID table, and vtable wrappers for IDispatch,
 * ITypeInfo, IEnumVARIANT and IConnectionPoint. Each wrapper method reads a function pointer from
 * a fixed vtable slot and calls it with the interface pointer as the first argument. The 24-byte
 * VARIANT with its value at offset 8 matches the 64-bit layout.
 */
using System;
using System.Runtime.InteropServices;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace VBAEngine.Interop.Unsafe
{
    public static class Constants
    {
        /// <summary>
        /// VT_ARRAY and VT_BYREF are flags combined with a base type; for example, VT_ARRAY |
        /// VT_VARIANT is 0x200C.
        /// </summary>
        public const int VT_EMPTY = 0, VT_NULL = 1, VT_I2 = 2, VT_I4 = 3, VT_R4 = 4, VT_R8 = 5, VT_CY = 6, VT_DATE = 7, VT_BSTR = 8,
            VT_DISPATCH = 9, VT_ERROR = 10, VT_BOOL = 11, VT_VARIANT = 12, VT_UNKNOWN = 13, VT_DECIMAL = 14, VT_I1 = 16, VT_UI1 = 17,
            VT_UI2 = 18, VT_UI4 = 19, VT_I8 = 20, VT_UI8 = 21, VT_INT = 22, VT_UINT = 23, VT_VOID = 24, VT_HRESULT = 25,
            VT_INT_PTR = 37, VT_UINT_PTR = 38, VT_ARRAY = 0x2000, VT_BYREF = 0x4000;
    }

    /// <summary>
    /// vt sits at offset 0, and every value member overlaps at offset 8 after the three reserved
    /// words. A DECIMAL instead spans bytes 0 to 15 and overlaps vt, which is why it is read
    /// through an int pointer.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public unsafe struct tagVARIANT
    {
        [FieldOffset(0)] public short vt;
        [FieldOffset(8)] public byte bVal;
        [FieldOffset(8)] public short iVal;
        [FieldOffset(8)] public short boolVal;
        [FieldOffset(8)] public int lVal;
        [FieldOffset(8)] public int scode;
        [FieldOffset(8)] public long llVal;
        [FieldOffset(8)] public long cyVal;
        [FieldOffset(8)] public float fltVal;
        [FieldOffset(8)] public double dblVal;
        [FieldOffset(8)] public double dateVal;
        [FieldOffset(8)] public nint bstrVal;
        [FieldOffset(8)] public nint safeArrayPointer;
        [FieldOffset(8)] public IDispatch* pdispVal;
        [FieldOffset(8)] public IUnknown* punkVal;
        [FieldOffset(8)] public tagVARIANT* pvarVal;
        [FieldOffset(8)] public void* byref;
    }

    /// <summary>
    /// Exposes only the type tag of a 24-byte VARIANT.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    public struct COM_VARIANT
    {
        public short vt;
    }

    /// <summary>
    /// Holds the SAFEARRAY header fields only; the bounds are read through SafeArrayGetLBound and
    /// SafeArrayGetUBound.
    /// </summary>
    public unsafe struct tagSAFEARRAY
    {
        public ushort cDims;
        public ushort fFeatures;
        public uint cbElements;
        public uint cLocks;
        public void* pvData;
    }

    /// <summary>
    /// Holds an element count and a lower bound: 1 To 2 is cElements 2 and lLbound 1.
    /// </summary>
    public struct tagSAFEARRAYBOUND
    {
        public int cElements;
        public int lLbound;
    }

    /// <summary>
    /// The field order fixes each GUID's index in the string map built from this table.
    /// </summary>
    public struct GuidTable
    {
        public Guid IID_NULL;
        public Guid IID_IUnknown;
        public Guid IID_IDispatch;
        public Guid IID_ITypeInfo;
        public Guid IID_IEnumVARIANT;
    }

    public unsafe struct IUnknown
    {
        public void** lpVtbl;
    }

    public unsafe struct IDispatch
    {
        public void** lpVtbl;

        /// <summary>
        /// Slots 0 to 2 belong to IUnknown, so GetTypeInfo is slot 4, GetIDsOfNames slot 5 and
        /// Invoke slot 6. Taking the address of this gives the interface pointer only when the
        /// struct is reached through a pointer to the COM object.
        /// </summary>
        public int GetTypeInfo(uint iTInfo, uint lcid, ITypeInfo** ppTInfo)
        {
            fixed (IDispatch* p = &this) return ((delegate* unmanaged[Stdcall]<IDispatch*, uint, uint, ITypeInfo**, int>)lpVtbl[4])(p, iTInfo, lcid, ppTInfo);
        }

        public int GetIDsOfNames(Guid* riid, char** names, uint cNames, uint lcid, int* rgDispId)
        {
            fixed (IDispatch* p = &this) return ((delegate* unmanaged[Stdcall]<IDispatch*, Guid*, char**, uint, uint, int*, int>)lpVtbl[5])(p, riid, names, cNames, lcid, rgDispId);
        }

        public int Invoke(int dispId, Guid* riid, uint lcid, ushort wFlags, ComTypes.DISPPARAMS* dp, tagVARIANT* result, ScopedEXCEPINFO* excepInfo, uint* argErr)
        {
            fixed (IDispatch* p = &this) return ((delegate* unmanaged[Stdcall]<IDispatch*, int, Guid*, uint, ushort, ComTypes.DISPPARAMS*, tagVARIANT*, ScopedEXCEPINFO*, uint*, int>)lpVtbl[6])(p, dispId, riid, lcid, wFlags, dp, result, excepInfo, argErr);
        }
    }

    /// <summary>
    /// Slots follow the ITypeInfo vtable order: GetTypeAttr 3, GetFuncDesc 5, GetIDsOfNames 10,
    /// GetDocumentation 12, ReleaseTypeAttr 19, ReleaseFuncDesc 20.
    /// </summary>
    public unsafe struct ITypeInfo
    {
        public void** lpVtbl;

        public int GetTypeAttr(ComTypes.TYPEATTR** ppTypeAttr)
        {
            fixed (ITypeInfo* p = &this) return ((delegate* unmanaged[Stdcall]<ITypeInfo*, ComTypes.TYPEATTR**, int>)lpVtbl[3])(p, ppTypeAttr);
        }

        public int GetFuncDesc(uint index, ComTypes.FUNCDESC** ppFuncDesc)
        {
            fixed (ITypeInfo* p = &this) return ((delegate* unmanaged[Stdcall]<ITypeInfo*, uint, ComTypes.FUNCDESC**, int>)lpVtbl[5])(p, index, ppFuncDesc);
        }

        public int GetIDsOfNames(char** names, uint cNames, int* memIds)
        {
            fixed (ITypeInfo* p = &this) return ((delegate* unmanaged[Stdcall]<ITypeInfo*, char**, uint, int*, int>)lpVtbl[10])(p, names, cNames, memIds);
        }

        public int GetDocumentation(int memid, nint* name, nint* docString, uint* helpContext, nint* helpFile)
        {
            fixed (ITypeInfo* p = &this) return ((delegate* unmanaged[Stdcall]<ITypeInfo*, int, nint*, nint*, uint*, nint*, int>)lpVtbl[12])(p, memid, name, docString, helpContext, helpFile);
        }

        public void ReleaseTypeAttr(ComTypes.TYPEATTR* pTypeAttr)
        {
            fixed (ITypeInfo* p = &this) ((delegate* unmanaged[Stdcall]<ITypeInfo*, ComTypes.TYPEATTR*, void>)lpVtbl[19])(p, pTypeAttr);
        }

        public void ReleaseFuncDesc(ComTypes.FUNCDESC* pFuncDesc)
        {
            fixed (ITypeInfo* p = &this) ((delegate* unmanaged[Stdcall]<ITypeInfo*, ComTypes.FUNCDESC*, void>)lpVtbl[20])(p, pFuncDesc);
        }
    }

    public unsafe struct IEnumVARIANT
    {
        public void** lpVtbl;

        /// <summary>
        /// Next is slot 3 and Reset slot 5; slot 4 is Skip.
        /// </summary>
        public int Next(uint celt, tagVARIANT* rgVar, uint* celtFetched)
        {
            fixed (IEnumVARIANT* p = &this) return ((delegate* unmanaged[Stdcall]<IEnumVARIANT*, uint, tagVARIANT*, uint*, int>)lpVtbl[3])(p, celt, rgVar, celtFetched);
        }

        public int Reset()
        {
            fixed (IEnumVARIANT* p = &this) return ((delegate* unmanaged[Stdcall]<IEnumVARIANT*, int>)lpVtbl[5])(p);
        }
    }

    public unsafe struct IConnectionPoint
    {
        public void** lpVtbl;

        /// <summary>
        /// Advise and Unadvise are slots 5 and 6, after IUnknown's three slots and two getter
        /// slots.
        /// </summary>
        public int Advise(void* sink, uint* cookie)
        {
            fixed (IConnectionPoint* p = &this) return ((delegate* unmanaged[Stdcall]<IConnectionPoint*, void*, uint*, int>)lpVtbl[5])(p, sink, cookie);
        }

        public int Unadvise(uint cookie)
        {
            fixed (IConnectionPoint* p = &this) return ((delegate* unmanaged[Stdcall]<IConnectionPoint*, uint, int>)lpVtbl[6])(p, cookie);
        }
    }

    /// <summary>
    /// The explicit offsets put the vtable pointer at 0, a flag byte at 8 and an IntPtr at 12,
    /// ending at 20 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 20)]
    internal unsafe struct NativeObject
    {
        [FieldOffset(0)] public void** lpVtbl;
        [FieldOffset(8)] public byte enabled;
        [FieldOffset(12)] public IntPtr handle;
    }

    /// <summary>
    /// These structs declare a 20-byte size and no accessible fields, so C# code can only hold or
    /// pass their addresses.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 20)] public struct DotNetDispatch { }
    [StructLayout(LayoutKind.Sequential, Size = 20)] public struct ErrObjectDispatch { }
    [StructLayout(LayoutKind.Sequential, Size = 20)] public struct RuntimeModuleDispatch { }
    [StructLayout(LayoutKind.Sequential, Size = 20)] public struct UserFormEventAdviser { }
    [StructLayout(LayoutKind.Sequential, Size = 20)] public struct ScopedIDispatchImpl { }
    [StructLayout(LayoutKind.Sequential, Size = 20)] public struct ScopedIUnknownImpl { }

    public unsafe struct ScopedITypeInfo
    {
        public ITypeInfo* typeInfo;
    }

    /// <summary>
    /// The fields follow EXCEPINFO order; scode also serves as the slot where the invoke code
    /// stores the call's HRESULT.
    /// </summary>
    public struct ScopedEXCEPINFO
    {
        public ushort wCode;
        public ushort wReserved;
        public nint bstrSource;
        public nint bstrDescription;
        public nint bstrHelpFile;
        public uint dwHelpContext;
        public nint pvReserved;
        public nint pfnDeferredFillIn;
        public int scode;
    }

    /// <summary>
    /// Holds one counted dispatch reference and a type info fetched on demand, both released by
    /// FreeInvoke.
    /// </summary>
    public unsafe struct ScopedIDispatch
    {
        public IDispatch* dispatch;
        public ITypeInfo* typeInfo;
    }

    public unsafe struct ScopedVARIANTArray
    {
        /// <summary>
        /// 64 matches both the bit count of byRefMask and the capacity of namedArgs.
        /// </summary>
        public const int MaxArgs = 64;

        public ComTypes.DISPPARAMS dispParams;
        public int dispId;
        public int memType;
        /// <summary>
        /// propName points into marshal_context memory, and context is a GCHandle to that context,
        /// so both stay valid until FreeInvoke runs.
        /// </summary>
        public char* propName;
        public nint context;
        public ulong byRefMask;
        /// <summary>
        /// dArray is the pooled buffer: MaxArgs argument VARIANTs, then MaxArgs by-reference
        /// temporaries.
        /// </summary>
        public byte* dArray;
        public fixed int namedArgs[MaxArgs];
    }
}
